/*
 * Extends the phase-0 get-up reward with a multi-condition standing test and a reward mix that
 * favours a held pose. IsStanding checks the imitation score saved by the previous CalcReward
 * call, together with tilt, speed, ground contact and foot-position measurements.
 * ChooseBestClipToImitateAndPose picks an end-pose clip from a walk blend tree, poses it and
 * returns its index in the rewarder's clip list. CalcReward splits reward between standing, the
 * walk value estimate, imitation and cycle time, or applies a small penalty. lastEndPoseReward
 * links these calls and is zeroed on reset.
 */
using UnityEngine;

public class RewardStrategyGetupPhase1 : RewardStrategyGetupPhase0
{
    /// <summary>
    /// Key under which CalcReward records the standing bonus term in the reward data.
    /// </summary>
    public const string SUB_IS_STANDING = "isStanding";
    /// <summary>
    /// Key for the penalty term CalcReward writes; its value is non-zero only while not standing.
    /// </summary>
    public const string SUB_PUNISH_FOR_NOT_STANDING = "punishForNotStanding";   

    [Header("Debugging")]

    public bool db_isStanding;
    public float db_poseReward;
    public float db_velo;
    public float db_torsoUpAngle;
    public float db_distOverFootbox;
    public float db_legExtension;

    public bool doIsStandingStrict;
    /// <summary>
    /// Imitation aggregate saved at the end of the last CalcReward call. IsStanding compares it
    /// with poseRewardThreshold, so the pose test lags one step behind the current pose.
    /// </summary>
    float lastEndPoseReward;
    /// <summary>
    /// Upper bound on the magnitude of the ground-relative centre-of-mass velocity for a pose to
    /// count as standing.
    /// </summary>
    public float standingVelocityThreshold = 1f;
    /// <summary>
    /// Maximum angle in degrees allowed between the torso up axis and the apparent gravity up
    /// vector.
    /// </summary>
    public float torsoUp2UpThreshold_deg = 30f;
    public float poseRewardThreshold = 0.4f;
    public float minElapsedTime = 0.2f; // we must have been mirroring for at least some time before declaring convergence.

    // more liberal with this one now, since we're adding an initial phase of going to the goal.
    // We have the goal phase as the primary vector for adjusting the distOverFootbox - this phase should be secondary and more about
    // the humanlike-ness of the pose.
    // We should very softly "punish" bad distOverFootbox here, then more strongly require it as we go to the next phase
    // where we redo strategy scripted get up with the goal aware bug walk.
    public float standingDistOverFootboxThreshold01 = 1.5f; 

    /// <summary>
    /// Leg extension must exceed this value, and distance over the footbox must stay below
    /// standingDistOverFootboxThreshold01, for the foot-position requirement to hold.
    /// </summary>
    public float standindLegExtensionThreshold01 = 0.75f;


    /// <summary>
    /// Turns off the bad-pose early termination, which must be present on the rewarder, and the
    /// get-up script's termination when that component exists.
    /// </summary>
    public override void OnSetCiriculumLevel(int stageIdx)
    {
        base.OnSetCiriculumLevel(stageIdx);
        rewarder.GetComponent<CustomEarlyTerminateIfBadPose>().disableMe = true;

        // we no longer allow early termination when you just fall over after stand for X seconds.
        var customGetupScript = rewarder.GetComponent<CustomGetupScript>();
        if (customGetupScript != null)
        {
            customGetupScript.disableMe = true;
        }
    }

    /// <summary>
    /// Standing requires every condition at once. With the defaults, a pose reward of 0.5,
    /// distOverFootbox 1.2, leg extension 0.8, speed 0.6, tilt 20 degrees and 0.3 s of cycle time
    /// give true, while a tilt of 31 degrees alone makes the result false.
    /// </summary>
    protected override bool IsStanding()
    {
        var torsoUp = rewarder.agent.data.bugController.GetBodyTorsoUp();
        int frm = stepTracker.frameCounter;
        var distOverFootbox = rewarder.agent.currentBrainData.observationCollector.GetIsStandingCalculator().GetDistOverFootBox(frm);
        var legExtension = rewarder.agent.currentBrainData.observationCollector.GetIsStandingCalculator().GetLegExtension(frm);
        var upNess = rewarder.agent.currentBrainData.GetBaseFrame(frm).GetApparentGravityUpWld(frm);

        bool legExtentionRequirement;
            // Both foot-position bounds are combined into one requirement before the main test.
            legExtentionRequirement = (distOverFootbox < standingDistOverFootboxThreshold01 && legExtension > standindLegExtensionThreshold01);


        bool isStanding = (lastEndPoseReward > poseRewardThreshold) && !agent.data.referenceModelCompare.touchingGroundAboveLegs
            && legExtentionRequirement
            && (agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter).magnitude < standingVelocityThreshold)
            && (Vector3.Angle(torsoUp, upNess) < torsoUp2UpThreshold_deg)
            && rewarder.cycleElapsedTime >= minElapsedTime;

        // timeStandingElapsed is calculated in the base class
        if (isStanding && numFramesStanding == 0)
        {
            // When standing is detected while numFramesStanding is still zero, the standing timer
            // restarts from zero.
            this.timeStandingElapsed = 0f;
        }

        // DEbugging

        this.db_isStanding = isStanding;
        // Debug copies only; speed and angle are recomputed here for display.
        this.db_poseReward = lastEndPoseReward;
        this.db_distOverFootbox = distOverFootbox;
        this.db_legExtension = legExtension;
        this.db_velo = agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter).magnitude;
        this.db_torsoUpAngle = Vector3.Angle(torsoUp, upNess);

        return isStanding;
    }

    /// <summary>
    /// Chooses an end-pose clip, finds the best time within it and poses it so its imitation data
    /// is filled in. Returns the clip's index in rewarder.sourcReferenceClips, or -1 when the clip
    /// is not in that array.
    /// </summary>
    protected override int ChooseBestClipToImitateAndPose(bool isStanding)
    {
        
        float velocityMagnitude = agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter).magnitude;
        RewarderSimpleComponent.SrcReferenceClip endClip = null;
     
       
            var hips = agent.data.bugController.GetBodyForward_wld();
        
            // The walk/run blend-tree chooser is reused over endPoseClips, keyed on the current
            // ground-relative speed; the returned rc must index that array.
            int rc = RewardStrategyWalk.ChooseBestClipToImitate_WalkRun_BlendTree(hips, endPoseClips, hips, velocityMagnitude, Vector3.forward, 0, this.blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity, this.endPoseBlendShapeMin, this.endPoseBlendShapeMax);

            this.selectedEndPoseClip = endPoseClips[rc];
        int frm = rewarder.agent.stepTracker.frameCounter;
        endClip = selectedEndPoseClip;
            
        
         
            // The poser is given a single-clip array, so it only searches for the best normalized
            // time within that clip and writes it to selectedEndPoseCycleNormalizedTime. The up
            // direction passed in is the negated apparent gravity up.
            endClipPoser.ChooseBestClipToImitateAndCalcReward(new RewarderSimpleComponent.SrcReferenceClip[] { endClip }, 0f, rewarder.agent.data.bugController.hips.transform, rewarder.agent.currentBrainData.goals.GetReferenceHeading_wld_2D(), -rewarder.agent.currentBrainData.GetBaseFrame(frm).GetApparentGravityUpWld(frm), (int)rewarder.agent.currentBrainData.brainConfig.groundLayers, stepTracker.frameCounter, out endClip, out this.selectedEndPoseCycleNormalizedTime);


        float endPoseCycleNormalizedTime = this.selectedEndPoseCycleNormalizedTime;

        // Poses the reference at that time and fills the clip's reward data with the imitation
        // score.
        endClip.PoseRefClipAndCalcImitationReward(rewarder.rewardConstants.GetConstSet(), endPoseCycleNormalizedTime, agent.data.bugController.hips.transform, agent.currentBrainData.goals.GetReferenceHeading_wld_2D(), -rewarder.agent.currentBrainData.GetBaseFrame(frm).GetApparentGravityUpWld(frm), (int)agent.currentBrainData.brainConfig.groundLayers, stepTracker.frameCounter);

        int rcClipIdx = -1;
        {
            // Linear search by reference equality; a clip outside the rewarder's array leaves the
            // result at -1.
            for (int i = 0; i < this.rewarder.sourcReferenceClips.Length; ++i)
            {
                if (this.rewarder.sourcReferenceClips[i] == endClip)
                {
                    rcClipIdx = i;
                    break;
                }
            }
        }

        return rcClipIdx;
    }

    /// <summary>
    /// While standing, the step reward is split over five terms whose weights sum to 1.0: standing
    /// bonus 0.35 at value 1, walk value estimate 0.35, imitation 0.20, cycle-time reward 0.10, and
    /// the not-standing penalty at weight 0. Otherwise only the penalty is written, at weight 1
    /// with value -0.1.
    /// </summary>
    protected override void CalcReward(bool isStanding, float distOverFootbox01, RewarderGetupExtraData getupExtraData, ReferenceAnimatorSampler.RewardData rd)
    {
        // imitation
        float cycleNormalizedTimeReward01 = CalcCycleNormalizedTimeReward01(isStanding);
        
       

        
        // Weights pair with keys by position in the SetWeightValue calls below: wgtEarlyTerm goes
        // with SUB_IS_STANDING and wgtIsStanding goes with SUB_IMMITATION.
        float wgtEarlyTerm, wgtSubEranlyTerm, wgtIsStanding, wgtValueEst, wgtCycle;
        float val_sub_ets, val_is_stand, val_wval;

        float walkValueEst; 
        
        float imitationReward;

        
        if (isStanding)
        {
            wgtIsStanding = 0.20f;
            wgtSubEranlyTerm = 0f;
            wgtValueEst = 0.35f;
            wgtEarlyTerm = 0.35f;
            wgtCycle = 0.10f;



            // Once standing has been counted for at least one frame, the walk brain's value
            // estimate is used; on the first standing frame it counts as a full 1.
            if (numFramesStanding > 0)
            {
                float rawvalueEstimate = walkValueEstimateBrain.GetMostRecentValueEstimate(stepTracker.frameCounter);

                // Normalizes to 0..1 by maxWalkValueEstimate and zeroes anything under 0.20. A raw
                // 3 with a maximum of 10 gives 0.3, while a raw 1.5 gives 0.15 and then 0.
                rawvalueEstimate = Mathf.Clamp(rawvalueEstimate / this.maxWalkValueEstimate, 0f, 1f);
                if (rawvalueEstimate < 0.20f)
                {
                    rawvalueEstimate = 0f;
                }
                walkValueEst = rawvalueEstimate;
            }
            else
            {
                walkValueEst = 1f;
            }

            imitationReward = rd.imitationAgregate;

            val_is_stand = 1f;
            val_wval = walkValueEst;
            val_sub_ets = 0f;

            rd.SetWeightValue(SUB_IS_STANDING, wgtEarlyTerm, val_is_stand);
            rd.SetWeightValue(SUB_PUNISH_FOR_NOT_STANDING, wgtSubEranlyTerm, val_sub_ets);
            rd.SetWeightValue(SUB_WALK_VALUE_EST, wgtValueEst, val_wval);
            rd.SetWeightValue(SUB_IMMITATION, wgtIsStanding, imitationReward);
            rd.SetWeightValue(SUB_CYCLE_NORMALIZED_TIME, wgtCycle, cycleNormalizedTimeReward01);
        }
        else
        {
            wgtSubEranlyTerm = 1f;


            // A small constant penalty for each step spent not standing.
            val_sub_ets = -0.1f;

            rd.SetWeightValue(SUB_PUNISH_FOR_NOT_STANDING, wgtSubEranlyTerm, val_sub_ets);
        }


        
        // Saved after either branch for the next IsStanding pose check.
        lastEndPoseReward = rd.imitationAgregate;

    }

    public override void onAgentReset()
    {
        base.onAgentReset();
        // With the default threshold, the zeroed value makes the next standing test fail until
        // CalcReward runs again.
        lastEndPoseReward = 0f;
    }

}
