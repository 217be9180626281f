/*
 * Runs an ML-Agents agent that drives a BugCrawlerAgent's ragdoll with one of several per-brain
 * configurations until the chosen start clip's goal completes or a timeout passes.
 * InitAfterRewarder must run first: it resolves the crawler, finds a jump brain, builds and wires
 * each brain's observation collector and goals, and creates the plan mixer. OnChooseRandomClip
 * selects the episode's brain, copies goal data into it and calls DoReset. Each step,
 * CollectObservations updates pose data and checks HasCompleted, and AgentAction turns network
 * output into joint targets that the plan mixer applies.
 */
using System.Collections.Generic;
using UnityEngine;
using MLAgents;
using System;

public class WaitToStartAgent : Agent, IAgentBrainProvider
{
    /// <summary>
    /// Latched: once true it stays true until DoReset sees a start config.
    /// </summary>
    public bool hasCompleted;
    /// <summary>
    /// DoReset sets this to -1, and CollectObservations stamps the first frame on which completion
    /// is seen.
    /// </summary>
    public int frameStampHasCompleted;
    public LifecycleTracker stepTracker;
    public BugCrawlerAgentPerBrainData currentBrainData;
    public BugCrawlerAgentPerBrainData[] allBrains;
    public BugCrawlerAgent bugAgent;

    /// <summary>
    /// Seconds of Time.time after the last DoReset before HasCompleted forces completion.
    /// </summary>
    public float timeOut = 5;
    float timeReset;
    /// <summary>
    /// Null means no start clip, which makes the agent count as complete at once.
    /// </summary>
    BrainConfigurationSO startBrainConfig;
    Academy academy;
    /// <summary>
    /// HasCompleted returns false until the crawler's steps since agent reset reach this count,
    /// unless it is already complete or has no start config.
    /// </summary>
    public int minNumStepsBeforeIsComplete;

    public bool usePlanMixerComplex;
    public HumanoidMecanimRigCharacterAnimationController animatorController;


    /// <summary>
    /// Asserts an animator controller when the complex mixer is selected and validates every brain
    /// against the crawler's data.
    /// </summary>
    public void Validate()
    {
        bugAgent = GetComponent<BugCrawlerAgent>();

        if (usePlanMixerComplex)
        { 
            Debug.Assert(animatorController != null);
        }

        foreach(var v in allBrains)
        {
            v.Validate(bugAgent.data);
        }

        var metas = GetComponentInParent<TrainingPrefabRoot>().GetComponentsInChildren<RewarderWalkMetaStartBrainClip>();
        foreach(var m in metas)
        {
            foreach(var b in allBrains)
            {
                if(b.brainConfig == m.startBrainConfig)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// InitAfterRewarder and DoReset later overwrite this on-demand flag.
    /// </summary>
    public override void InitializeAgent()
    {
        base.InitializeAgent();
        bugAgent = GetComponent<BugCrawlerAgent>();
        this.agentParameters.onDemandDecision = false;
    }

    public void InitAfterRewarder()
    {
        // We ran into problem where the agent was not referenced at awake, for some reason
        // make sure to not reference agent until after you call this.
        bugAgent = GetComponent<BugCrawlerAgent>();
        this.agentParameters.onDemandDecision = true;

        academy = GameObject.FindObjectOfType<Academy>();
        // The last brain with the jump state type wins; the crawler's brains are searched only
        // when this agent has none, and the result may stay null.
        BugCrawlerAgentPerBrainData jumperBrain = null;
        for(int i = 0; i < allBrains.Length; i++)
        {
            if(allBrains[i].brainConfig.stateType == BrainConfigurationSO.BrainStateType.jump)
            {
                jumperBrain = allBrains[i];
            }
        }
        if(jumperBrain == null)
        {
            for(int i = 0; i < bugAgent.allBrains.Length; i++)
            {
                if(bugAgent.allBrains[i].brainConfig.stateType == BrainConfigurationSO.BrainStateType.jump)
                {
                    jumperBrain = bugAgent.allBrains[i];
                }
            }
        }


        foreach (var b in allBrains)
        {
            var observations = b.brainConfig.observationsCollector.CreateObservationsCollector();

            var goalType = b.brainConfig.goalUpdater.GetGoalControllerType(false);

            // A brain absent from the broadcast hub counts as controlled; a listed brain takes the
            // hub's IsControlled value, and Init receives the inverse.
            bool isControlled = true;
            for(int j = 0; j < academy.broadcastHub.broadcastingBrains.Count; j++)
            {
                if(academy.broadcastHub.broadcastingBrains[j] == b.brainConfig.brain)
                {
                    isControlled = academy.broadcastHub.IsControlled(academy.broadcastHub.broadcastingBrains[j]);
                }
            }

            Debug.LogError("TODO Not sure if this is correct, different brains could have different number of actions in action vector");
            // Every brain is given the action-vector size of the crawler's controller.
            int numVectors = bugAgent.data.bugController.GetNumInActionVector();
            // The brain is initialised with the new collector first; the collector is then
            // initialised with the brain, and wiring the goal controller to it requires the
            // collector to be an ObservationCollectorSOImpl.
            b.Init(observations, bugAgent.data, this.stepTracker, numVectors, jumperBrain, goalType, !isControlled);

            observations.Init(b, bugAgent.data, stepTracker, this);
            b.goals.goalController.WireUpObserver((ObservationCollectorSOImpl)observations);
        }

        // The first brain is the default until OnChooseRandomClip picks one; an empty allBrains
        // throws IndexOutOfRangeException here.
        currentBrainData = allBrains[0];

        // Must follow the bugAgent lookup above, because the factory reads bugAgent.data.
        motionComposer = CreateGPlanMixerFactory();
    }

    // if you want to use another plan mixer, just override this function
    public virtual GPlanMixer CreateGPlanMixerFactory()
    {
        // The complex humanoid mixer needs animatorController, which Validate asserts; otherwise
        // the simple mixer is used.
        if (usePlanMixerComplex)
        {
            return new GPlanMixerHumanoidComplex(animatorController, this, bugAgent.data, stepTracker);
        }
        return new GPlanMixerSimple(this, bugAgent.data, stepTracker);
    }



    
	[Header("Gizmos")]
    public bool db_DoDrawGizmos;
    protected GPlanMixer motionComposer;
    public string[] db_actionLog;
    public void SetActionLog(string[] log)
    {
        this.db_actionLog = log;
    }


    MLAgents.Brain brainStartedCollectObsWith;
    /// <summary>
    /// The frame argument is ignored; the brain chosen by OnChooseRandomClip is returned.
    /// </summary>
    public BugCrawlerAgentPerBrainData GetCurrentBrainData(int frm)
    {
        return currentBrainData;
    }
    public BugCrawlerAgentPerBrainData[] GetAllBrains()
    {
        return allBrains;
    }

    public bool shouldAutoApplyBrainOutputToPhysicsRig()
    {
        return true;
    }
    /// <summary>
    /// Uses the active brain's ragdoll settings, its first joint set and the current step count.
    /// </summary>
    public void ApplyTargetRotsAndStrengthsToJoints()
    {
        bugAgent.data.bugController.ApplyTargetRotsAndStrengthsToJoints(currentBrainData.brainConfig.poweredRagdollProfiles.articulatedBodySettings, currentBrainData.brainConfig.poweredRagdollProfiles.jointSets[0], this.stepTracker.frameCounter);
    }

    /// <summary>
    /// A null meta clears the start config so that DoReset marks the agent complete. Otherwise the
    /// last brain whose config matches meta's start config becomes active, and a match is required
    /// because the following lines dereference it.
    /// </summary>
    public void OnChooseRandomClip(RewarderWalkMetaStartBrainClip meta, BugAgentGoals.GoalData otherBrainGoalData)
    {
        if(meta == null)
        {
            this.startBrainConfig = null;
        }
        else
        {
            this.startBrainConfig = null;
            BugCrawlerAgentPerBrainData activeBrain = null;
            foreach (var v in allBrains)
            {
                if (meta.startBrainConfig == v.brainConfig)
                {
                    this.startBrainConfig = meta.startBrainConfig;
                    activeBrain = v;
                }
            }
            currentBrainData = activeBrain;
            GiveBrain(currentBrainData.brainConfig.brain);

            // Both the live goal and the episode-initial goal start from the other brain's goal
            // data.
            otherBrainGoalData.CopyTo(currentBrainData.goalData);
            otherBrainGoalData.CopyTo(currentBrainData.goalDataInitialForEphisode);

            // The cast requires a jump brain's goal controller to be a
            // GoalControllerJumpInference.
            if(startBrainConfig.stateName.Equals("jump"))
            {
                (currentBrainData.goals.goalController as GoalControllerJumpInference).SetGoalBaseFrameDataInitial();
            }

            // Getup clips zero the desired speed in both goal copies.
            if(startBrainConfig.stateName.Equals("getup"))
            {
                this.currentBrainData.goalData.SetDesiredSpeed_FOR_REWARDER_ONLY_wld(0);
                this.currentBrainData.goalDataInitialForEphisode.SetDesiredSpeed_FOR_REWARDER_ONLY_wld(0);
            }
        }

        // Runs in both branches, so the completion state always follows the new start config.
        DoReset();
    }

    /// <summary>
    /// Checks in order: no start config or already complete gives true; fewer than
    /// minNumStepsBeforeIsComplete steps gives false; otherwise goal completion or timeout latches
    /// hasCompleted. Example: with a minimum of 10 steps and timeOut 5, at step 12 with the goal
    /// unfinished and 6 seconds since DoReset, 6 &gt; 5 makes it latch true.
    /// </summary>
    public bool HasCompleted()
    {
        if(startBrainConfig == null)
        {
            return true;
        }
        if(hasCompleted)
        {
            return true;
        }


        

        if(bugAgent.stepTracker.stepsSinceAgentReset >= minNumStepsBeforeIsComplete)
        {
            bool isComplete = currentBrainData.goals.goalController.IsCompleted();
            if(isComplete && !hasCompleted)
            {
                // Plans are force-deactivated only on the step where the goal first reports
                // completion, not when the timeout causes it.
                motionComposer.ForceDeactivateAllPlans();
            }

            hasCompleted = hasCompleted || isComplete;
            if(!hasCompleted)
            {
                if(Time.time - timeReset > timeOut)
                {
                    hasCompleted = true;
                }
            }

            return hasCompleted;
        }
        
        return false;
    }








    public override void SetStatus(int academyStepCounter)
    {
        base.SetStatus(academyStepCounter);
        // The step tracker advances with the academy's step count after the base status update.
        stepTracker.Step(academy.GetStepCount());
    }
    

    public override void CollectObservations()
    {
        if(brain != currentBrainData.brainConfig.brain)
        {
            Debug.Break();
            Debug.LogError("WaitToStartAgent agentBrain != currentBrainDataBrain. This should never happen. " + bugAgent.TrainingPrefabName() + "  " + bugAgent.stepTracker.stepsSinceStartConditionsReset + "  " + bugAgent.stepTracker.stepsSinceAgentReset);
        }
        this.brainStartedCollectObsWith = currentBrainData.brainConfig.brain;

        // World-space reference data is computed first because GrabPose reads this frame's
        // effector rotations and distances from it.
        this.bugAgent.data.referenceModelCompare.CalculateWorldSpaceData(stepTracker.frameCounter);
        this.bugAgent.data.poseDurationCalculator.GrabPose(stepTracker.frameCounter, bugAgent.data.referenceModelCompare.GetEffectorRot_PelvisFrm(stepTracker.frameCounter), bugAgent.data.referenceModelCompare.GetEffectorDistFromPelvisPivot(stepTracker.frameCounter));
        bugAgent.data.poseDurationCalculator.CalcHowLongWeHaveBeenHoldingPose(null, bugAgent.data.referenceModelCompare.effectors, stepTracker.frameCounter);

        // Gravity and base frames are updated before the collector gathers observations.
        this.currentBrainData.goals.PreCollectObservations_UpdateApparentGravityFrameAndBaseFrame();
        this.currentBrainData.observationCollector.PreMyCollectObservations();
        this.currentBrainData.observationCollector.MyCollectObservations();


        // Completion is evaluated after observations are gathered; once complete, decisions become
        // on demand and the completion frame is stamped only the first time.
        hasCompleted = HasCompleted();
        if (hasCompleted)
        {
            this.agentParameters.onDemandDecision = true;
            if(frameStampHasCompleted == -1)
            {
                frameStampHasCompleted = stepTracker.frameCounter;
            }
        }
    }


    public override void AgentAction(float[] vectorAction, string textAction)
    {
        base.AgentAction(vectorAction, textAction);
        // Returns without acting on frames at or before the stamped completion frame.
        if(frameStampHasCompleted >= stepTracker.frameCounter)
        {
            return;
        }

        this.currentBrainData.SetValueEstimate(GetValueEstimate(), stepTracker.frameCounter);

        this.bugAgent.data.jdController.GetCurrentJointForces();

        // Network output becomes the active brain's joint target rotations, strengths and angular
        // velocities; extra action vectors then consume the same vector.
        bugAgent.data.bugController.ConvertNNOutputVectorToJointTargetAnglesV2(currentBrainData.brainConfig.poweredRagdollProfiles.articulatedBodySettings, currentBrainData.brainConfig.poweredRagdollProfiles.jointSets[0], vectorAction, 
            1,
            currentBrainData.jointTargetRotations, currentBrainData.jointStrength, currentBrainData.jointTargetAngVelos, stepTracker.frameCounter);

        foreach(var v in currentBrainData.extraActionVectors)
        {
            v.ConsumeAction(vectorAction, stepTracker.frameCounter);
        }


        // The plan mixer composes motion from the targets just written, then applies them to the
        // joints.
        motionComposer.ComposeMotion();
        motionComposer.ApplyTargetRotsAndStrengthsToJoints();
    }




    public override void AgentReset()
    {
        base.AgentReset();
        DoReset();
    }


    public void TriggerAgentReset()
    {
        // Done ends the ML-Agents episode, and DoReset immediately rearms the completion state.
        Done();
        DoReset();
    }


    /// <summary>
    /// Does nothing without a start config; otherwise it resets the step tracker, base frame and
    /// goals between the collector's pre and post reset hooks.
    /// </summary>
    public void OtherAgentReset()
    {
        if (startBrainConfig != null)
        {
            this.currentBrainData.observationCollector.PreOnAgentReset();

            stepTracker.Reset_AgentReset();
            currentBrainData.ResetBaseFrame();
            currentBrainData.goals.OnAgentReset();
            this.currentBrainData.observationCollector.PostOnAgentReset(bugAgent.currentBrainData.rewardComponent);
        }
    }


    /// <summary>
    /// With a start config, completion is cleared and automatic decisions are used; with none, the
    /// agent is complete at once and decisions become on demand.
    /// </summary>
    private void DoReset()
    {
        frameStampHasCompleted = -1;
        if(startBrainConfig == null)
        {
            hasCompleted = true;
            this.agentParameters.onDemandDecision = true;
        }
        else
        {
            hasCompleted = false;
            this.agentParameters.onDemandDecision = false;
        }

        // Restarts the timeout clock that HasCompleted measures against.
        timeReset = Time.time;
    }







    [ContextMenu("Dump Observations Log")]
    public void DumpObservationsLog()
    {
        // Logs the active brain's state, brain, collector, goal controller and observation
        // settings, then dumps the collector's logger.
        Debug.Log(this.currentBrainData.stateName + "\n" + "Brain: " + this.currentBrainData.brainConfig.brain.name + "\n" + "ObsClass: " + this.currentBrainData.observationCollector + "\n" + "GoalsClass: " + this.currentBrainData.goals.goalController + "\n" +
            "ObsData: " + this.currentBrainData.brainConfig.observationsCollector.observationsData + "\n" +
            "ObsGoals: " + this.currentBrainData.brainConfig.observationsCollector.observationsGoals + "\n" + "ObsPerBodyPart: " + this.currentBrainData.brainConfig.observationsCollector.observationsPerBodyPart + "\n" +
            "ObsObsWorld: " + this.currentBrainData.brainConfig.observationsCollector.observationsWorld + "\n");
        this.currentBrainData.observationCollector.GetLogger().DumpLog();
    }
    private void OnDrawGizmos()
    {
        // Plan mixer gizmos are drawn only when db_DoDrawGizmos is on.
        if (db_DoDrawGizmos)
        {
            // these might be null at start up
            if (motionComposer != null)
            {
                motionComposer.OnDrawGizmos();
            }
        }
    }
}
