/*
 * Abstract base for reward strategies that are attached to a rewarder. init must run first,
 * because it stores the rewarder and the agent's step tracker that the other members read. Picking
 * a start pose is split into two steps: Part1 chooses a clip from the current curriculum stage,
 * and Part2 then samples its pose. Both steps find the stage through the agent's
 * ciriculumLearningPhase.
 */
using UnityEngine;

public abstract class RewardStrategy : MonoBehaviour
{
    [System.NonSerialized]
    public RewarderSimpleComponent rewarder;
    [System.NonSerialized]
    public LifecycleTracker stepTracker;

    /// <summary>
    /// init sets _initialized and OnSetCiriculumLevel sets _ciriculumSet; nothing in this class
    /// clears either flag.
    /// </summary>
    protected bool _initialized = false;
    protected bool _ciriculumSet = false;

	public abstract void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs);

	public virtual void init(RewarderSimpleComponent rrr)
	{
		Debug.Log("Initializing Reward Strategy " + this);

        _initialized = true;
        rewarder = rrr;
        stepTracker = rrr.agent.stepTracker;
    }

    public virtual void CalculateAndApplyRewardToAgent()
    {

    }

    public virtual void onAgentReset()
    {
    }

    /// <summary>
    /// An override that skips the base call leaves _ciriculumSet false.
    /// </summary>
    public virtual void OnSetCiriculumLevel(int stageIdx)
    {
        _ciriculumSet = true;
    }

    public virtual void OnWaitForRigReadyStoppedWaiting()
	{
	}

    public virtual void ChooseRandomClipForStartPosePart1_Choose()
    {
        var stage = rewarder.config.ciriculumStages[rewarder.agent.ciriculumLearningPhase];

        int frm = rewarder.agent.stepTracker.frameCounter;
        //The Lifecycle manager must have already updated the frame counter.... we have not yet advanced physics so it's not the NEXT physics stage
        //Was already CollectAndCalculateFeatures

        //We pck the clip to sample 
        //Because of random starttimes, we need to make a bunch of numbers here.
        rewarder.randomStartPoseChooser.SampleRandomPart1_Choosing(stage.rewardConfigSourceRefClips.sourcReferenceClips, stage.rewardConfigStartPoseClips.startClips, frm);
    }

    public virtual void ChooseRandomClipForStartPosePart2_Pose(Quaternion baseFrameRot_wld)
    {
        var stage = rewarder.config.ciriculumStages[rewarder.agent.ciriculumLearningPhase];
        int frm = rewarder.agent.stepTracker.frameCounter;

        // Must follow Part1, because the chooser reuses the clip index that Part1 stored. The
        // stage arrays must match the ones Part1 saw, or that index may point at a different clip.
        rewarder.randomStartPoseChooser.SampleRandomPart2_Sampling(stage.rewardConfigSourceRefClips.sourcReferenceClips, stage.rewardConfigStartPoseClips.startClips, baseFrameRot_wld, frm);
    }

    public virtual int ChooseRandomGoalClip(Quaternion baseFrameRotation_wld, out float angularVelocity, out float deltaHeading_deg, out Vector3 velRefRig_BaseFrm, out float groundSpeed)
    {
        return rewarder.randomGoalPoseChooser.ChooseRandomGoalClip(baseFrameRotation_wld, stepTracker.frameCounter, out angularVelocity, out deltaHeading_deg, out velRefRig_BaseFrm, out groundSpeed);
    }

    public virtual void OnExitRewardStrategy()
    {
    }

    public virtual void PostOnAgentReset()
	{
	}

    public virtual void DoDrawGizmos()
	{

	}
}
