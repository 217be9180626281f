/*
 * Runs as a second ML-Agents agent on the same object as a BugCrawlerAgent, requesting decisions
 * only on demand and sharing that agent's body data and step tracker. InitAfterRewarder must run
 * before observations are collected. It builds the brain config, the observation collector and a
 * transition-to-walk goal controller that copies the bug's own brain data. Each observation pass
 * refreshes reference-model and pose-hold data for the bug's current frame before the collector
 * runs. Each action stores a value estimate for that frame, or zero when no request was made
 * within the last few frames.
 */
using MLAgents;
using UnityEngine;

public class EndTransitionAgent : Agent {
    /// <summary>
    /// Counts AgentAction calls since the last AgentReset.
    /// </summary>
    public int                              bugStepThatIMadeDecision = 0;
    public int numResets = 0;

    public BugCrawlerAgentPerBrainData      currentBrainData;
    protected bool                          isNewDecisionStep       = false;
    protected int                           currentDecisionStep;

    /// <summary>
    /// Bug frame of the most recent DoRequest; HasEstimate and AgentAction compare it with the
    /// current frame.
    /// </summary>
    public int lastBugStep = 0;

    public BugCrawlerAgent     bugAgent;

    [ContextMenu("doRequest")]
    public void DoRequest() {
        RequestDecision();
        lastBugStep = bugAgent.stepTracker.frameCounter;
    }

    public override void InitializeAgent()
    {
        base.InitializeAgent();
        bugAgent = GetComponent<BugCrawlerAgent>();
        agentParameters.onDemandDecision = true;
    }

    public void InitAfterRewarder()
    {
        bugAgent = GetComponent<BugCrawlerAgent>();
        agentParameters.onDemandDecision = true;

        int vectorActionSize = bugAgent.data.bugController.GetNumInActionVector();
        currentBrainData.brainConfig.Init(bugAgent);

        // Defaults to true when no Academy exists or the brain is not in the broadcast list; only
        // a matching broadcasting brain can change it.
        bool isExternallyControlled = true;
        Brain brain = currentBrainData.brainConfig.brain;

        Academy academy = (Academy)FindObjectOfType(typeof(Academy));
        if (academy != null)
        {
            for (int i = 0; i < academy.broadcastHub.broadcastingBrains.Count; i++)
            {
                if (academy.broadcastHub.broadcastingBrains[i] == brain) {
                    isExternallyControlled = academy.broadcastHub.IsControlled(academy.broadcastHub.broadcastingBrains[i]);
                }
            }
        }

        IObservationCollector observationCollector = currentBrainData.brainConfig.observationsCollector.CreateObservationsCollector();
        observationCollector.Init(currentBrainData, bugAgent.data, bugAgent.stepTracker, this);

        // Receives !isExternallyControlled, so the flag is true only when a matching broadcasting
        // brain reports no external control.
        currentBrainData.Init(observationCollector, bugAgent.data, bugAgent.stepTracker, vectorActionSize,
            null, BugAgentGoals.GoalControllerType.GoalControllerTransitionToWalk, !isExternallyControlled);

        // The cast requires the collector to be an ObservationCollectorSOImpl; any other type
        // throws InvalidCastException.
        currentBrainData.goals.goalController.WireUpObserver((ObservationCollectorSOImpl)observationCollector);

        
        ((GoalControllerTransitionToWalk)currentBrainData.goals.goalController).SetBrainWeAreCopying(bugAgent.currentBrainData);
    }

    public override void SetStatus(int academyStepCounter)
    {
        base.SetStatus(academyStepCounter);

        // Advances the bug's step tracker with the academy step count on every status update,
        // keeping frameCounter current for the observation and action code.
        bugAgent.stepTracker.Step(bugAgent.academy.GetStepCount());
    }


    public override void CollectObservations()
    {
        // Computed first so the getters passed to GrabPose below read this frame's values.
        bugAgent.data.referenceModelCompare.CalculateWorldSpaceData(bugAgent.stepTracker.frameCounter);
        bugAgent.data.poseDurationCalculator.GrabPose(
            bugAgent.stepTracker.frameCounter,
            bugAgent.data.referenceModelCompare.GetEffectorRot_PelvisFrm(bugAgent.stepTracker.frameCounter),
            bugAgent.data.referenceModelCompare.GetEffectorDistFromPelvisPivot(bugAgent.stepTracker.frameCounter)
        );
        bugAgent.data.poseDurationCalculator.CalcHowLongWeHaveBeenHoldingPose(null, bugAgent.data.referenceModelCompare.effectors, bugAgent.stepTracker.frameCounter);

        // Base frame and apparent gravity are updated before the collector's pre-pass and main
        // pass, so both see the current frame.
        currentBrainData.goals.PreCollectObservations_UpdateApparentGravityFrameAndBaseFrame();

        currentBrainData.observationCollector.PreMyCollectObservations();

        currentBrainData.observationCollector.MyCollectObservations();
    }

    public bool HasEstimate(int frm) {
        // True when the last request is fewer than 3 frames away in either direction, e.g. a
        // request at 100 gives true at frame 102 and false at frame 103.
        if (Mathf.Abs(lastBugStep - bugAgent.stepTracker.frameCounter) < 3) {
            return true;
        }


        return false;
    }

    public float GetMostRecentValueEstimate(int frm) {
        if (Mathf.Abs(lastBugStep - bugAgent.stepTracker.frameCounter) < 3) {
            return currentBrainData.GetValueEstimate(bugAgent.stepTracker.frameCounter);
        } else {

            if (Application.isEditor) {
                Debug.LogError("Requesting value estimate when we didn't calculate one. Not too serious but it shouldn't happen. " + bugAgent.TrainingPrefabName() + "  " + bugAgent.stepTracker.frameCounter);
            }

            // Requesting value estimate when we didn't calculate one. Not too serious but it shouldn't happen.
            return 0.0f;
        }
    }

    public override void AgentAction(float[] vectorAction, string textAction)
    {
        base.AgentAction(vectorAction, textAction);

        // The base-class estimate is kept only when the request was recent; otherwise 0 is stored
        // for this frame.
        float eval = GetValueEstimate();
        
        if (Mathf.Abs(lastBugStep - bugAgent.stepTracker.frameCounter) < 3) {
            // In the exact same frame.
            currentBrainData.SetValueEstimate(eval, bugAgent.stepTracker.frameCounter);
        } else {
            currentBrainData.SetValueEstimate(0.0f, bugAgent.stepTracker.frameCounter);
        }

        bugStepThatIMadeDecision += 1;
    }
    
    public override void AgentReset()
    {
        base.AgentReset();
        bugStepThatIMadeDecision = 0;
    }


}
