/*
 * Derived rewarder that hands start-pose choice, goal-clip choice, reward calculation, reset hooks
 * and gizmo drawing to a RewardStrategy taken from a stage in config.ciriculumStages. Init picks
 * the strategy, runs the base init, creates the rig-ready waiter, initialises the strategy with
 * this rewarder, then builds twinnedClips. SetCiriculumLevel swaps strategies when the base
 * reports a stage, calling the old strategy's exit hook before the new one's set hook. No reward
 * is computed while waitForRigReady reports waiting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RewarderGeneral : RewarderSimpleComponent
{
    /// <summary>
    /// Parallel to sourcReferenceClips: entry i is the source clip named as twin by clip i's
    /// RewarderGetupMetaReversedClips, or null when clip i has none.
    /// </summary>
    [NonSerialized] public SrcReferenceClip[] twinnedClips;

    public RewardStrategy rewardStrategy;

    public override void Validate()
    {
        base.Validate();
    }

    public override void Init(BugCrawlerAgent ag)
    {
        rewardStrategy = config.ciriculumStages[ag.ciriculumLearningPhase].rewardStrategy;
        // A FORCE_CIRICULUM_IDX other than -1 overrides the agent's phase, but the phase lookup
        // above still runs first, so the agent's phase must also index a valid stage.
        if(FORCE_CIRICULUM_IDX != -1)
        {
            rewardStrategy = config.ciriculumStages[FORCE_CIRICULUM_IDX].rewardStrategy;
        }
        Debug.Log("Created Reward Strategy " + rewardStrategy);

        base.Init(ag);

        agentData = ag.data;
        physicsRig = agentData.referenceModelCompare;

        // Exists before rewardStrategy.init runs; subclasses such as RewarderGetup replace it
        // after base.Init returns.
        waitForRigReady = new WaitForRigReady();

        rewardStrategy.init(this);

        // load up time-twins
        Dictionary<ReferenceAnimatorSampler, SrcReferenceClip> clipMap = new Dictionary<ReferenceAnimatorSampler, SrcReferenceClip>();
        // Dictionary.Add throws if two source clips share the same sampler.
        for (int i = 0; i < sourcReferenceClips.Length; i++)
        {
            clipMap.Add(sourcReferenceClips[i].clip, sourcReferenceClips[i]);
        }
        twinnedClips = new SrcReferenceClip[sourcReferenceClips.Length];
        for (int i = 0; i < twinnedClips.Length; i++)
        {
            RewarderGetupMetaReversedClips getupMetaData = sourcReferenceClips[i].clip.GetComponent<RewarderGetupMetaReversedClips>();
            if(getupMetaData != null)
            {
                // Throws KeyNotFoundException if the twin sampler is not itself among
                // sourcReferenceClips.
                twinnedClips[i] = clipMap[getupMetaData.twin];
            }
            else
            {
                twinnedClips[i] = null;
            }
        }
    }

    public override int SetCiriculumLevel(int phase, int step)
    {
        int ret = base.SetCiriculumLevel(phase, step);
        // Here -1 leaves the current strategy in place; any other value indexes
        // config.ciriculumStages.
        if(ret != -1)
        {
            // The null check covers a call made before Init has set a strategy.
            if(rewardStrategy != null)
            {
                rewardStrategy.OnExitRewardStrategy();
            }
            rewardStrategy = config.ciriculumStages[ret].rewardStrategy;
            rewardStrategy.OnSetCiriculumLevel(ret);
        }
		return ret;
    }

	public override void OnWaitForRigReadyStoppedWaiting()
	{
		base.OnWaitForRigReadyStoppedWaiting();
		rewardStrategy.OnWaitForRigReadyStoppedWaiting();
	}

    public override void ChooseRandomClipForStartPosePart1_ChooseClip()
    {
        rewardStrategy.ChooseRandomClipForStartPosePart1_Choose();
    }

    public override void ChooseRandomClipForStartPosePart2_Pose(Quaternion baseFrameRot_wld)
    {
        rewardStrategy.ChooseRandomClipForStartPosePart2_Pose(baseFrameRot_wld);
    }

    protected override int ChooseRandomGoalClip(Quaternion baseFrameRotation_wld, out float angularVelocity, out float deltaHeading_deg, out Vector3 velRefRig_BaseFrm, out float groundSpeed)
    {
        return rewardStrategy.ChooseRandomGoalClip(baseFrameRotation_wld, out angularVelocity, out deltaHeading_deg, out velRefRig_BaseFrm, out groundSpeed);
    }

    public override void CalculateAndApplyRewardToAgent()
    {
        // While the rig is not ready, neither the debug value estimates nor the strategy's reward
        // are updated this step.
        if (waitForRigReady.isWaitForRigReady)
        {
            return;
        }


        db.db_ValueEstimate = agent.GetValueEstimate();
        // A stored minimum of exactly 0 counts as unset, so the next estimate replaces it; e.g.
        // first estimate 0.4 becomes the minimum.
        db.db_ValueEstMin = db.db_ValueEstMin == 0f ? db.db_ValueEstimate : Mathf.Min(db.db_ValueEstimate, db.db_ValueEstMin);
        db.db_ValueEstMax = Mathf.Max(db.db_ValueEstimate, db.db_ValueEstMax);

        rewardStrategy.CalculateAndApplyRewardToAgent();
    }

    public override void PreOnAgentReset()
    {
        base.PreOnAgentReset();
        // The debug record snapshots its per-episode values, using the step count since the last
        // reset, before the strategy resets.
        db.PreOnAgentReset(agentData, agent.stepTracker.stepsSinceAgentReset);
        rewardStrategy.onAgentReset();
    }

    public override void PostOnAgentReset()
    {
        base.PostOnAgentReset();

        rewardStrategy.PostOnAgentReset();
    }



    public bool CheckIfRigIsSettled()
    {
        // Settled means at least two entries in bodyPartsList touch the ground: two feet down (2)
        // returns true, one foot (1) returns false.
        int nTouching = 0;
        for (int i = 0; i < agent.data.jdController.bodyPartsList.Count; i++)
        {
            if (agent.data.jdController.bodyPartsList[i].groundContact.touchingGround)
            {
                nTouching++;
            }
        }
        if (nTouching >= 2)
        {
            return true;
        }
        return false;
    }

    public static float CalcCycleNormalizedTimeDeltaReward(float animCycleNormalizedTime01, float modelExtimatedCycleNormalizedTime01)
    {
        // Treats both times as phases on a cycle: 0.95 and 0.05 map to 342° and 18°, DeltaAngle
        // gives 36°, so dtof = 0.1 and the reward is exp(-1) ≈ 0.37; equal times give 1, and half
        // a cycle apart gives exp(-5) ≈ 0.0067.
        float dtof = Mathf.Abs(Mathf.DeltaAngle(animCycleNormalizedTime01 * 360f, modelExtimatedCycleNormalizedTime01 * 360f)) / 360f;
        return Mathf.Exp(-10f * dtof);
    }

    public override void DoDrawGizmos()
    {
        rewardStrategy.DoDrawGizmos();
    }
}
