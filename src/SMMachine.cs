/*
 * Runs a state machine for a bug crawler agent. It keeps the states, the registered transitions
 * and the current state, and on each step asks the current state to check its outgoing
 * transitions. When one fires, DoTransition logs it, notifies the state left and the state
 * entered, and hands the agent the new state's brain. It then tells every registered transition
 * about the switch before calling the optional callback. currentState stays null until
 * InitAndValidate sets it, and the per-step methods dereference it.
 */
using System;
using System.Collections.Generic;
using CircularBuffer;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class SMMachine
{
    public delegate void OnDoTransition(SMTransition t, SMState fromState, SMState toState);

    public OnDoTransition onDoTransition;
    public SMState currentState;

    private bool _initialized;

    private BugCrawlerAgentInferenceOnly agent;
    public List<SMState> states = new List<SMState>();
    public List<SMTransition> transitions = new List<SMTransition>();

    private int frameCountOfLastTransition = -1000;

    /// <summary>
    /// Keeps at most 100 log lines. PushFront puts the newest at the front, and once the buffer is
    /// full the oldest at the back is dropped.
    /// </summary>
    public CircularBuffer<string> transitionLog = new CircularBuffer<string>(100);

    public SMMachine(BugCrawlerAgentInferenceOnly aa)
    {
        agent = aa;
    }

    public void InitAndValidate(SMState startState)
    {
        _initialized = true;
        currentState = startState;

        for (int i = 0; i < states.Count; i++)
        {
            states[i].InitAndValidate();

            List<SMTransition> outs = states[i].outgoingTransitions;
            for (int j = 0; j < outs.Count; j++)
            {
            }
        }

        transitionLog.PushFront(string.Format("Frm {0} Initialized StateMachine start state {1}", Time.frameCount,
            currentState.GetName()));
    }

    public void AddState(SMState state)
    {
        states.Add(state);
    }

    public void AddTransition(SMTransition trans)
    {
        // The same transition is registered only once, so it is told about each switch only once.
        if (!transitions.Contains(trans))
            transitions.Add(trans);
    }

    public void DoTransition(SMTransition t, SMState fromState, string reason)
    {
        SMState otherState = t.GetOtherState(fromState);
        string logMessage = string.Format("Frm {0} Transitioning from {1} to {2} because {3}", agent.stepTracker.frameCounter,
            fromState.GetName(), otherState.GetName(), reason);
        transitionLog.PushFront(logMessage);
        // The old state is told it is being left before currentState changes. The new state's
        // OnTransitionedToMe then moves goal data out of the old state's brain.
        fromState.OnTransitionedAwayFromMe(t);
        fromState.frameLastTransitionedFrom = agent.stepTracker.frameCounter;
        currentState = otherState;

        otherState.OnTransitionedToMe(t);
        otherState.frameTransitionedTo = agent.stepTracker.frameCounter;
       
        BugCrawlerAgentPerBrainData otherBrain = otherState.GetBrain();
        Debug.Log("State trainition Giving Brain " + otherBrain.brainConfig.brain + "  " + logMessage);
        agent.SetBrains(otherBrain);
        frameCountOfLastTransition = agent.stepTracker.frameCounter;

        // All registered transitions are told about the switch, not just those leaving fromState.
        for (int i = 0; i < transitions.Count; i++)
        {
           transitions[i].OnTransitionedToState(otherState, fromState);
        }

        if (onDoTransition != null)
            onDoTransition(t, fromState, otherState);
    }

    public void StepTime(float deltaTime)
    {
        currentState.StepTime(deltaTime);
    }

    public void PreCollectObservations()
    {
        currentState.PreCheckAndTriggerTransitionIfNecessary();
        // If a transition fired, apparent gravity and the base frame are recomputed once for the
        // newly set brain.
        if (currentState.CheckAndTriggerTransitionIfNecessary())
        {
            //recalc after transitions only once
            agent.PreCollectObservations_UpdateApparentGravityFrameAndBaseFrameForCurrentBrain();
            
        }
        // Runs whether or not a transition fired, on whichever state is current after the check.
        StepTime(Time.fixedDeltaTime);
    }

    public void OnAgentAction()
    {
        currentState.OnAgentAction();
    }
}
