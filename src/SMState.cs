/*
 * Base for the machine's states. Each state holds its brain data, shortcuts to the agent's shared
 * data and step tracker, and its outgoing transitions ranked by the subclass's transitionOrder.
 * Each step the machine calls PreCheckAndTriggerTransitionIfNecessary and then
 * CheckAndTriggerTransitionIfNecessary, where the first passing transition is taken. Entering a
 * state moves goal data over from the state that was left.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class SMState
{
    protected string name;
    internal SMMachine stateMachine;
    internal BugCrawlerAgent agent;
    internal BugCrawlerAgentPerBrainData brainData;
    internal BugCrawlerAgentSharedReferences data;
    internal LifecycleTracker stepTracker;

    public float activatedTime;
    /// <summary>
    /// Subclass constructors must set this before AddTransitions is called, since it reads its
    /// Length.
    /// </summary>
    protected string[] transitionOrder;
    public List<SMTransition> outgoingTransitions = new List<SMTransition>();

    /// <summary>
    /// Step-tracker frames written by SMMachine.DoTransition; both stay -1 until the first switch.
    /// </summary>
    public int frameLastTransitionedFrom = -1;
    public int frameTransitionedTo = -1;
    public SMState(SMMachine machine, string nm, BugCrawlerAgentPerBrainData brainData, BugCrawlerAgent ag)
    {
        stateMachine = machine;
        name = nm;
        this.brainData = brainData;
        agent = ag;
        data = ag.data;
        this.stepTracker = ag.stepTracker;
    }

    public virtual string GetName()
    {
        return name;
    }

    public virtual void InitAndValidate()
    {
        for (int i = 0; i < outgoingTransitions.Count; i++)
        {
            for (int j = 0; j < outgoingTransitions.Count; j++)
            {
            }
        }
    }

    public virtual BugCrawlerAgentPerBrainData GetBrain()
    {
        return brainData;
    }

    public void AddTransitions(params SMTransition[] ts)
    {
        // Rebuilds the list. For each name in transitionOrder, the first transition in ts that
        // Matches this state's name and that entry is appended, so the list follows
        // transitionOrder, not ts. For example, with an order of tumbling, idle, jump and ts
        // holding a jump match then a tumbling match, the list becomes tumbling, jump. A name with
        // no match adds nothing.
        outgoingTransitions.Clear();
        for (int nm = 0; nm < transitionOrder.Length; nm++)
        for (int i = 0; i < ts.Length; i++)
            if (ts[i].Matches(name, transitionOrder[nm]))
            {
                outgoingTransitions.Add(ts[i]);
                break;
            }
    }

    public SMTransition GetTransitionToState(string nm)
    {
        for (int i = 0; i < outgoingTransitions.Count; i++)
        {
            // Matches on the name of the transition's b end and returns the first match, or null
            // if none matches.
            if (outgoingTransitions[i].b.name.Equals(nm)) return outgoingTransitions[i];
        }

        return null;
    }

    public virtual void PreCheckAndTriggerTransitionIfNecessary()
    {
        
    }

    public virtual bool CheckAndTriggerTransitionIfNecessary()
    {
        // No transition is checked on step-tracker frames 0 and 1.
        if (stepTracker.frameCounter <= 1) return false;
        string reason;
        for (int j = 0; j < outgoingTransitions.Count; j++)
            if (outgoingTransitions[j].CheckTransition(stateMachine, this, out reason))
            {
                // Once one transition passes, the later ones in the list are not tested.
                outgoingTransitions[j].DoTransition(stateMachine, this, reason);
                return true;
            }

        reason = "";
        return false;
    }

    public virtual void OnAgentAction()
    {
    }

    public virtual void OnTransitionedToMe(SMTransition t)
    {
        // Records the Time.fixedTime at which this state was entered.
        activatedTime = Time.fixedTime;
        var origBrain = t.GetOtherState(this).GetBrain();
        BugAgentGoals.GoalData origData = origBrain.goalData;
        var newBrain = this.GetBrain();
        BugAgentGoals.GoalData newData = newBrain.goalData;
        // Goals move from the state left to this one, then the old state's goals are cleared so
        // only the active brain holds them.
        origData.CopyTo(newData);
        origData.Reset();
    }

    public virtual void OnTransitionedAwayFromMe(SMTransition t)
    {
    }

    public void StepTime(float dt)
    {
    }
}
