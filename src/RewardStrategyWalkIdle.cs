/*
 * Rewards an agent for holding a reference pose while keeping its centre of mass over its feet.
 * Each step, HuntForBestPose picks the clip and cycle time that best match the rig and writes that
 * time back to the rewarder. The clip is then posed at that time, and the reward is the clip's
 * imitation score times exp(-2 * dist / rad) for the centre of mass over the foot box. The episode
 * ends when dist exceeds rad, and init must run first to build the HuntForBestPose.
 */
using UnityEngine;

public class RewardStrategyWalkIdle : RewardStrategy
{
    /// <summary>
    /// Both values are passed to the HuntForBestPose constructor in init, so changing them
    /// afterwards does not reach it.
    /// </summary>
    public float huntForBestPoseDuration = 0.1f;
    public float huntForBestPoseIncrement = 0.05f;
    public override void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs)
    {
    }

    BugCrawlerAgent agent;
    /// <summary>
    /// The cast in init requires the rewarder to be a RewarderGeneral; otherwise it throws.
    /// </summary>
    RewarderGeneral rewarderGetup;

    public HuntForBestPose huntForBestPose;

    public override void init(RewarderSimpleComponent rrr)
    {
        base.init(rrr);
        this.agent = rrr.agent;

        rewarder = rrr;
        rewarderGetup = (RewarderGeneral)rrr;
        huntForBestPose = new HuntForBestPose(rrr, huntForBestPoseDuration, huntForBestPoseIncrement);

    }

    public override void OnSetCiriculumLevel(int stageIdx)
    {
        base.OnSetCiriculumLevel(stageIdx);

    }


    /// <summary>
    /// The hunt writes the chosen time straight into rewarder.cycleNormalizedTime, then the clip is
    /// posed again at that time to fill its reward data. The index is found by reference comparison
    /// and is -1 if the clip is not in the list.
    /// </summary>
    private int ChooseBestClipToImitateAndCalcReward(out float dist, out float rad)
    {
        RewarderSimpleComponent.SrcReferenceClip[] sourcReferenceClips = rewarder.sourcReferenceClips;
        RewarderSimpleComponent.SrcReferenceClip maxClip;
        int frameCounter = rewarder.agent.stepTracker.frameCounter;

        this.huntForBestPose.ChooseBestClipToImitateAndCalcReward(
                                                        sourcReferenceClips,
                                                        rewarder.cycleNormalizedTime,
                                                        rewarder.agent.data.bugController.hips.transform,
                                                        rewarder.agent.currentBrainData.goals.GetReferenceHeading_wld_2D(),
                                                        -rewarder.agent.currentBrainData.GetBaseFrame(frameCounter).GetApparentGravityUpWld(frameCounter),
                                                        (int)rewarder.agent.currentBrainData.brainConfig.groundLayers,
                                                        this.stepTracker.frameCounter,
                                                        out maxClip, out rewarder.cycleNormalizedTime);


        _CalcRewardAtTime(maxClip, rewarder.cycleNormalizedTime, out rad, out dist);

        int maxRewardClipIdx = -1;
        for (int idx = 0; idx < rewarder.sourcReferenceClips.Length; idx++)
        {
            if (rewarder.sourcReferenceClips[idx] == maxClip)
            {
                maxRewardClipIdx = idx;
                break;
            }
        }

        return maxRewardClipIdx;
    }
    public override void CalculateAndApplyRewardToAgent()
    {
        // Given the out order, maxDist is the centre-of-mass distance and minSizeFootBox is the
        // foot-box radius. Termination happens once dist / rad exceeds 1, where the goal factor
        // has dropped below exp(-2) ≈ 0.14.
        int maxRewardClipIdx = ChooseBestClipToImitateAndCalcReward(out float maxDist, out float minSizeFootBox);
        rewarder.maxRewardClipIdx = maxRewardClipIdx;
        RewarderSimpleComponent.SrcReferenceClip maxClip = rewarder.sourcReferenceClips[rewarder.maxRewardClipIdx];
        rewarder.db.MaxRewardClipName = maxClip.clip.name;

        // The reward added is the totalReward that _CalcRewardAtTime just wrote.
        agent.AddReward(maxClip.clip.rewardData.totalReward);
        rewarder.db.PostCalcReward(maxClip.clip);
        rewarder.dbg_maxRewardData = ReferenceAnimatorSampler.RewardData.DeepClone(maxClip.clip.rewardData);
        if(maxDist > minSizeFootBox)
        {
            rewarder.agent.DoneWithReason("Done because COM is outside foot box.");
        }
    }

    /// <summary>
    /// Debug values written by _CalcRewardAtTime; the two positions are in the base frame and are
    /// converted back to world space when drawn.
    /// </summary>
    public float db_rad, db_dist, db_goalRaw, db_goalTotal;
    public Vector3 db_FootCenterBaseFrm, db_COMPosBaseFrm;
    public override  void DoDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube(rewarder.agent.currentBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(db_FootCenterBaseFrm, this.stepTracker.frameCounter), Vector3.one * 0.1f);
        Gizmos.color = Color.blue;
        Gizmos.DrawWireCube(rewarder.agent.currentBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(db_COMPosBaseFrm, this.stepTracker.frameCounter), Vector3.one * 0.11f);
    }
    /// <summary>
    /// goal = exp(-2 * dist / rad): dist 0 gives 1, half the radius about 0.37, the full radius
    /// about 0.14, and the total is imitationAgregate * goal. The centre of mass comes from the
    /// reference-model compare object and is also stored in base-frame coordinates for the gizmos.
    /// </summary>
    public float _CalcRewardAtTime(RewarderSimpleComponent.SrcReferenceClip maxClip, float cycleTimeIdx,                                    out float rad, out float dist)
    {
        int frameCounter = agent.stepTracker.frameCounter;
        maxClip.PoseRefClipAndCalcImitationReward(rewarder.rewardConstants.GetConstSet(),
                                                        cycleTimeIdx,
                                                        agent.data.bugController.hips.transform,
                                                        agent.currentBrainData.goals.GetReferenceHeading_wld_2D(),
                                                        - agent.currentBrainData.GetBaseFrame(frameCounter).GetApparentGravityUpWld(frameCounter), (int)agent.currentBrainData.brainConfig.groundLayers, this.stepTracker.frameCounter, true);

        MapMultiBodyBaseToRefModel multBody = agent.data.referenceModelCompare;
        float goalAggregate;
        BugController phyRig = agent.data.bugController;
        Vector3 worldCenterOfMass = multBody.GetCenterOfMassPos_wldFrm(this.stepTracker.frameCounter);

        db_COMPosBaseFrm = agent.currentBrainData.baseFrm.TrnsWldPoint2BaseFrmPoint(worldCenterOfMass, this.stepTracker.frameCounter);

        dist = phyRig.DistCOMOverFootBox(agent.currentBrainData.baseFrm, worldCenterOfMass, out db_FootCenterBaseFrm, out rad, this.stepTracker.frameCounter);
        float distOverRadius = dist / rad;

        goalAggregate = Mathf.Exp(-2f * distOverRadius);
        db_dist = dist;
        db_rad = rad;
        db_goalRaw = distOverRadius;
        db_goalTotal = goalAggregate;

        maxClip.clip.rewardData.goalAggregate = goalAggregate;
        maxClip.clip.rewardData.totalReward = maxClip.clip.rewardData.imitationAgregate * maxClip.clip.rewardData.goalAggregate;

        return maxClip.clip.rewardData.totalReward;
    }

}
