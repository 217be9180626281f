/*
 * Computes the per-step walking reward for a bug crawler agent that imitates reference animation
 * clips while following a goal speed and heading. Each step, CalculateAndApplyRewardToAgent
 * slope-adjusts the goal speed and picks a clip to imitate: either the goal chooser's clip or the
 * clip nearest the goal in a normalized three-axis blend-tree space. It poses that clip for its
 * imitation score, then combines imitation, facing, velocity, assist-force usage and a cycle-time
 * term into one weighted total for the agent. init must run first to cache the agent, the start
 * helper and the cycle-time action vector. The blend-tree bounds and the force and torque vectors
 * come only from OnSetCiriculumLevel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RewardStrategyWalk : RewardStrategy
{
    /// <summary>
    /// Walks every curriculum stage of rs, not only cs, converting each reference clip's blend X
    /// into a heading delta. It then asks the start helper to validate itself and collects the
    /// brain configurations named by start clips in cs that carry a RewarderWalkMetaStartBrainClip
    /// component.
    /// </summary>
    public override void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs)
    {
        for (int i = 0; i < rs.config.ciriculumStages.Length; i++)
        {
            RewardConfigSourceRefClips rcs = rs.config.ciriculumStages[i].rewardConfigSourceRefClips;
            for (int idxCLips = 0; idxCLips < rcs.sourcReferenceClips.Length; idxCLips++)
            {
                RewarderSimpleComponent.SrcReferenceClip clip = rcs.sourcReferenceClips[idxCLips];

                float deltaHeadingForClip = Mathf.Abs(ConvertBlendTreeScoreNotNormalized_To_HeadingDeltaAngle_deg(clip.rewarderBlendTreeX, blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity));
            }
        }


        // Should validate that there is a startClip for each brain
        this.waitToStartAgent.Validate();
        RandomStartPoseChooser.StartClip[] startPossClips = cs.rewardConfigStartPoseClips.startClips;

        HashSet<BrainConfigurationSO> startCLipsBrainConfigs = new HashSet<BrainConfigurationSO>();
        for (int idx = 0; idx < startPossClips.Length; idx++)
        {
            if (startPossClips[idx].clip.GetComponent<RewarderWalkMetaStartBrainClip>() != null)
            {
                RewarderWalkMetaStartBrainClip r = startPossClips[idx].clip.GetComponent<RewarderWalkMetaStartBrainClip>();
                startCLipsBrainConfigs.Add(r.startBrainConfig);
            }

        }
        // The brain comparison is made only when the stage has start clips; SetEquals compares the
        // agent's brain configurations with the start clips' set, ignoring order and duplicates.
        if (startPossClips.Length != 0)
        {
            HashSet<BrainConfigurationSO> agentBrainConfigs = new HashSet<BrainConfigurationSO>();
            foreach (BugCrawlerAgentPerBrainData br in this.waitToStartAgent.allBrains)
            {
                agentBrainConfigs.Add(br.brainConfig);
            }

            bool shouldBeEqual = agentBrainConfigs.SetEquals(startCLipsBrainConfigs);
        }

        // Reads the first brain, so rs.agent must have at least one brain.
        BugCrawlerAgentPerBrainData abd = rs.agent.allBrains[0];

        for (int idx = 0; idx < abd.brainConfig.extraActionProxies.Length; idx++)
        {
            var t = abd.brainConfig.extraActionProxies[idx].actionType;
            var t2 = abd.brainConfig.extraActionProxies[idx].actionType;
        }
    }
    /// <summary>
    /// Scales heading degrees to blend-tree X as deg * sensitivity / 180: with 16, an 11.25° turn
    /// maps to 1 and 180° maps to 16. The reverse conversion divides by the same value.
    /// </summary>
    public float blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity = 16;
    /// <summary>
    /// Used as value * 0.6 + 0.4, so even a zero imitation score keeps a factor of 0.4 in the
    /// product total.
    /// </summary>
    public float wgtMult_immitation = 0.6f;
    /// <summary>
    /// With weight 1 the heading and velocity factors equal their raw scores; a weight of 0 would
    /// pin a factor at 1.
    /// </summary>
    public float wgtMult_goalHeading = 1f;
    public float wgtMult_goalVelocity = 1f;
    public float wgtMult_notUseMagicForce = 0.15f;
    /// <summary>
    /// Unlike the other weights, this one splits the total. The product of the other factors is
    /// scaled by 1 - 0.15 = 0.85, and the cycle-time score times 0.15 is added, so the total stays
    /// within 0..1 when every score does.
    /// </summary>
    public float wgtAdd_cycleNormalizedTime = 0.15f;

    /// <summary>
    /// Found on the agent's object in init and wrapped as the rewarder's start-wait helper;
    /// Validate also uses it.
    /// </summary>
    public WaitToStartAgent waitToStartAgent;
    private float blendShapeXMin, blendShapeXMax, blendShapeYMin, blendShapeYMax, blendShapeZMin, blendShapeZMax;
    /// <summary>
    /// Per-axis bounds of the current stage's clip blend-tree coordinates, set in
    /// OnSetCiriculumLevel and used to map points into -1..1 when choosing a clip.
    /// </summary>
    private Vector3 blendShapeMin, blendShapeMax;
    /// <summary>
    /// Cached in OnSetCiriculumLevel; while null, CalcReductionFactorForUsingMagicForceTorque
    /// counts it as zero usage.
    /// </summary>
    private ExtraActionVector_MagicCOMForce magicForceCOM;
    private ExtraActionVector_MagicCOMTorque magicTorqueCOM;
    protected BugCrawlerAgent agent;
    /// <summary>
    /// Debug readouts written each step: the raw goal ground speed, its slope-adjusted value and
    /// their ratio.
    /// </summary>
    public float db_SpeedSlopeFactor, db_grndSpeed, db_adjstedGrndSpeed;
    /// <summary>
    /// Latest network cycle-time output, written by CalcCycleNormalizedTimeIndicatorReward01
    /// together with the running extremes below; the latest value also sizes the gizmo sphere.
    /// </summary>
    public float db_cycleNoralizedTimeNNOutputl;
    public float db_MAX_cycleNoralizedTimeNNOutputl = 0;
    public float db_MIN_cycleNoralizedTimeNNOutputl;
    /// <summary>
    /// Set in init from the current brain's extra action vectors.
    /// CalcCycleNormalizedTimeIndicatorReward01 reads it without a null check, so the brain must
    /// provide one.
    /// </summary>
    private ExtraActionVector_CycleNormalizedTime2D cycleNoralizedTimeNNOutput;
    /// <summary>
    /// Optional component on the rewarder's object; when it is absent, the early termination checks
    /// are skipped.
    /// </summary>
    private CustomEarlyTerm_Walk customEarlyTermWalk;

    /// <summary>
    /// InitAfterRewarder is called on the start helper before it is wrapped in
    /// WaitForStartOtherBrain and assigned as the rewarder's waitForRigReady.
    /// </summary>
    public override void init(RewarderSimpleComponent rrr)
    {
        base.init(rrr);
        agent = rrr.agent;
        waitToStartAgent = rewarder.agent.GetComponent<WaitToStartAgent>();
        waitToStartAgent.InitAfterRewarder();

        rewarder.waitForRigReady = new WaitForStartOtherBrain(waitToStartAgent);

        this.cycleNoralizedTimeNNOutput = null;
        BugCrawlerAgentPerBrainData d = rewarder.agent.allBrains[0];
        customEarlyTermWalk = rrr.GetComponent<CustomEarlyTerm_Walk>();

        // Scans the current brain's extra action vectors for the cycle-time vector. If several
        // match the last is kept, and the field stays null if none does.
        for (int e = 0; e < rewarder.agent.currentBrainData.extraActionVectors.Length; e++)
        {

            if (rewarder.agent.currentBrainData.extraActionVectors[e] is ExtraActionVector_CycleNormalizedTime2D)
            {
                this.cycleNoralizedTimeNNOutput = (ExtraActionVector_CycleNormalizedTime2D)rewarder.agent.currentBrainData.extraActionVectors[e];
            }
        }



    }
    /// <summary>
    /// Order matters: the clip is chosen, then posed so its rewardData holds the imitation score,
    /// then goal terms and subtotals are written into that same rewardData before the total is
    /// added to the agent.
    /// </summary>
    public override void CalculateAndApplyRewardToAgent()
    {
        base.CalculateAndApplyRewardToAgent();

        // Goal ground speed corrected for the slope under the agent, from the goal velocity
        // heading, slope normal and apparent gravity at this frame. This value drives clip choice,
        // the speed reward and early termination.
        float goalDesiredSpeedSlopeAdjusted = BugAgentGoals.GoalData.AdjustGroundSpeedForSlope(agent.currentBrainData.goals.GetgoalDesiredSpeedGrndRel(),
                                                        agent.currentBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_WldFrm(agent.currentBrainData.GetBaseFrame(stepTracker.frameCounter), stepTracker.frameCounter),
                                                        agent.currentBrainData.observationCollector.GetSlopeNormal_Wld(stepTracker.frameCounter),
                                                        agent.currentBrainData.baseFrm.GetApparentGravityUpWld(stepTracker.frameCounter));

        db_adjstedGrndSpeed = goalDesiredSpeedSlopeAdjusted;
        db_grndSpeed = agent.currentBrainData.goals.GetgoalDesiredSpeedGrndRel();
        // The ratio is only a debug readout: goal 2 and adjusted 1.5 give 0.75. At or below 0.1
        // adjusted speed the readout is set to 1.
        if (goalDesiredSpeedSlopeAdjusted > 0.1f)
        {
            db_SpeedSlopeFactor = goalDesiredSpeedSlopeAdjusted / agent.currentBrainData.goals.GetgoalDesiredSpeedGrndRel();

        }
        else
        {
            db_SpeedSlopeFactor = 1;
        }
        RewarderSimpleComponent.SrcReferenceClip maxRewardClip;

        // When forced, the imitated clip is the one the goal chooser picked and the blend-tree
        // search is skipped.
        if (rewarder.forceMaxRewardClipSameAsGoal)
        {
            rewarder.maxRewardClipIdx = rewarder.randomGoalPoseChooser.chosenClipIdx;
        }
        else
        {
            Vector3 refHeading_wld = agent.currentBrainData.goals.GetReferenceHeading_wld_2D();
            Vector3 velocityHeading_BaseFrm = agent.currentBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(this.stepTracker.frameCounter);

            float angularVelocity = agent.currentBrainData.goalData.GetTurningAngularVelocity(this.stepTracker.frameCounter);
            // Nearest clip in normalized blend-tree space to a point built from the turn toward
            // the reference heading and the goal velocity. It needs blendShapeMin and
            // blendShapeMax from OnSetCiriculumLevel.
            int MaxRewardClipIdx = ChooseBestClipToImitate_WalkRun_BlendTree(agent.data.bugController.GetBodyForward_wld(),
                                rewarder.sourcReferenceClips, refHeading_wld, goalDesiredSpeedSlopeAdjusted,
                                velocityHeading_BaseFrm, angularVelocity, blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity,
                                blendShapeMin, blendShapeMax);
            rewarder.maxRewardClipIdx = MaxRewardClipIdx;
        }
        // Indexing needs a valid index, so sourcReferenceClips must not be empty.
        maxRewardClip = rewarder.sourcReferenceClips[rewarder.maxRewardClipIdx];
        rewarder.db.MaxRewardClipName = maxRewardClip.clip.name;

        int frameCounter = rewarder.agent.stepTracker.frameCounter;
        // The vector passed here is the negated apparent gravity-up of the base frame, not the
        // body forward used for the goal rewards below.
        Vector3 physRigFacingDirection_2D_OLD = -rewarder.agent.currentBrainData.GetBaseFrame(frameCounter).GetApparentGravityUpWld(frameCounter);
        // Poses the chosen clip at the rewarder's cycle time against the physics rig's hips; its
        // rewardData then supplies the imitationAgregate read below.
        maxRewardClip.PoseRefClipAndCalcImitationReward(rewarder.rewardConstants.GetConstSet(),
                                                        rewarder.cycleNormalizedTime,
                                                        agent.data.bugController.hips.transform,
                                                        agent.currentBrainData.goals.GetReferenceHeading_wld_2D(),
                                                        physRigFacingDirection_2D_OLD, (int)agent.currentBrainData.brainConfig.groundLayers, this.stepTracker.frameCounter, true);
        var rd_Old = maxRewardClip.clip.rewardData;
        // ----------------------------------------
        rd_Old.ClearBeginningOfStep();
        Vector3 physRigFacingDirection_2D = GetPhysicsRigFacingDirection_2D();
        agent.currentBrainData.goalData.db_desiredSpeedSlopeAdjusted = goalDesiredSpeedSlopeAdjusted;
        // Returns three scores in 0..1 from the centre-of-mass ground velocity: speed match,
        // velocity heading match and facing match.
        RewardGoals(maxRewardClip.clip, agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter), goalDesiredSpeedSlopeAdjusted, physRigFacingDirection_2D, out float speedReward, out float veloHeadingReward, out float facingReward);

        // The velocity term is 1 only when both speed and velocity heading match; for example 0.8
        // * 0.5 = 0.4.
        float veloRelated = speedReward * veloHeadingReward;
        maxRewardClip.clip.rewardData.speedReward = speedReward;
        maxRewardClip.clip.rewardData.veloHeadingReward = veloHeadingReward;
        maxRewardClip.clip.rewardData.facingReward = facingReward;
        // The last factor adds to 1 for any velocity weight, so with heading weight 1 this stored
        // value is facing * veloRelated.
        maxRewardClip.clip.rewardData.goalAggregate = (facingReward * wgtMult_goalHeading + (1 - wgtMult_goalHeading)) * veloRelated * (wgtMult_goalVelocity + (1 - wgtMult_goalVelocity));
        float goalMultiplierForNotUsingMagicForce = CalcReductionFactorForUsingMagicForceTorque();

        // Add a reward based of the cycle normalizeTime HISTORY.  This give a memory to the agent.

        float cycleNormalizedTimeIndicatorReward01 = this.CalcCycleNormalizedTimeIndicatorReward01();

        // Registers each named subtotal with its weight and raw value; the keys must match the
        // constants used to index stepSubtotals below.
        rd_Old.SetWeightValue(SUB_IMMITATION, 1, rd_Old.imitationAgregate);
        rd_Old.SetWeightValue(SUB_GOAL_VELO, wgtMult_goalVelocity, veloRelated);
        rd_Old.SetWeightValue(SUB_GOAL_HEADING, wgtMult_goalHeading, facingReward);
        rd_Old.SetWeightValue(SUB_GOAl_NOT_USE_MAGIC_FORCE, wgtMult_notUseMagicForce, goalMultiplierForNotUsingMagicForce);
        rd_Old.SetWeightValue(SUB_CYCLE_NORMALIZED_TIME, wgtAdd_cycleNormalizedTime, cycleNormalizedTimeIndicatorReward01);


            // CalcSubtotals fills stepSubtotals, and then the next lines replace each
            // valueWeighted with this strategy's own blend.
            rd_Old.CalcSubtotals("", rewarder.db, out _);
        // Each factor blends its score toward 1 by its weight, v * w + (1 - w): imitation 0.5 with
        // weight 0.6 gives 0.5 * 0.6 + 0.4 = 0.7.
        rd_Old.stepSubtotals[SUB_IMMITATION].valueWeighted = rd_Old.stepSubtotals[SUB_IMMITATION].value01 * wgtMult_immitation + (1 - wgtMult_immitation);
        rd_Old.stepSubtotals[SUB_GOAL_HEADING].valueWeighted = rd_Old.stepSubtotals[SUB_GOAL_HEADING].value01 * wgtMult_goalHeading + (1 - wgtMult_goalHeading);
        rd_Old.stepSubtotals[SUB_GOAL_VELO].valueWeighted = rd_Old.stepSubtotals[SUB_GOAL_VELO].value01 * wgtMult_goalVelocity + (1 - wgtMult_goalVelocity);
        // This is fed one minus the average assist usage in 0..1. With w = 0.15, usage 0 gives 1.0 and
        // usage 1 gives 0.85.
        rd_Old.stepSubtotals[SUB_GOAl_NOT_USE_MAGIC_FORCE].valueWeighted = rd_Old.stepSubtotals[SUB_GOAl_NOT_USE_MAGIC_FORCE].value01 * wgtMult_notUseMagicForce + (1 - wgtMult_notUseMagicForce);
        // The cycle-time term has no offset toward 1 because it is added rather than multiplied.
        rd_Old.stepSubtotals[SUB_CYCLE_NORMALIZED_TIME].valueWeighted = rd_Old.stepSubtotals[SUB_CYCLE_NORMALIZED_TIME].value01 * wgtAdd_cycleNormalizedTime;

        // Total = product of four factors * 0.85 + cycle term. Example: imitation factor 0.7,
        // other factors 1 and cycle score 0.4 give 0.7 * 0.85 + 0.4 * 0.15 = 0.595 + 0.06 = 0.655.
        float totalRewardWeightedSumUp = rd_Old.stepSubtotals[SUB_IMMITATION].valueWeighted * rd_Old.stepSubtotals[SUB_GOAL_HEADING].valueWeighted
                                        * rd_Old.stepSubtotals[SUB_GOAL_VELO].valueWeighted * rd_Old.stepSubtotals[SUB_GOAl_NOT_USE_MAGIC_FORCE].valueWeighted
                                        * (1 - wgtAdd_cycleNormalizedTime) + rd_Old.stepSubtotals[SUB_CYCLE_NORMALIZED_TIME].valueWeighted;

        // The total is recorded on the step data and on the clip; the value given to
        // agent.AddReward is read back through GetStepTotalReward.
        rd_Old.SetStepTotalReward(totalRewardWeightedSumUp, rewarder.db);
        maxRewardClip.clip.rewardData.totalReward = totalRewardWeightedSumUp;


        agent.AddReward(rd_Old.GetStepTotalReward());
        rewarder.db.PostCalcReward(maxRewardClip.clip);
        // Debug copy of the clip's reward data, taken with DeepClone after every field for this
        // step is written.
        rewarder.dbg_maxRewardData = ReferenceAnimatorSampler.RewardData.DeepClone(maxRewardClip.clip.rewardData);

        // Early termination compares the slope-adjusted goal speed with the magnitude of the
        // actual centre-of-mass ground velocity.
        if (customEarlyTermWalk != null)
        {
            customEarlyTermWalk.DoEarlyTerminationChecks(goalDesiredSpeedSlopeAdjusted, agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter).magnitude);
        }

    }

    /// <summary>
    /// Scores how well the network's cycle-time output agrees with the rewarder's cycle time,
    /// through RewarderGeneral.CalcCycleNormalizedTimeDeltaReward. It also updates the debug
    /// readouts of the latest, highest and lowest outputs.
    /// </summary>
    public float CalcCycleNormalizedTimeIndicatorReward01()
    {
        float cycleNormalizedTimeReveresed = this.db_cycleNoralizedTimeNNOutputl = this.cycleNoralizedTimeNNOutput.GetCycleNormalizedTime01();

        db_MAX_cycleNoralizedTimeNNOutputl = Mathf.Max(db_cycleNoralizedTimeNNOutputl, db_MAX_cycleNoralizedTimeNNOutputl);
        db_MIN_cycleNoralizedTimeNNOutputl = Mathf.Min(db_cycleNoralizedTimeNNOutputl, db_MIN_cycleNoralizedTimeNNOutputl);

        return RewarderGeneral.CalcCycleNormalizedTimeDeltaReward(rewarder.cycleNormalizedTime, cycleNormalizedTimeReveresed);

    }

    /// <summary>
    /// Finds per-axis minimum and maximum blend-tree coordinates over all clips, seeding from clip
    /// 0, so the array must not be empty. Any axis spanning less than 0.02 is widened to exactly
    /// 0.02 around its midpoint, which keeps normalization from dividing by zero. For example, if
    /// every clip has Y = 0, the Y bounds become -0.01..0.01.
    /// </summary>
    public static void CalcBlendShapeMinAndMax(RewarderSimpleComponent.SrcReferenceClip[] sourcReferenceClips, out Vector3 blendShapeMin, out Vector3 blendShapeMax)
    {
        blendShapeMin.x = blendShapeMax.x = sourcReferenceClips[0].rewarderBlendTreeX;
        blendShapeMin.y = blendShapeMax.y = sourcReferenceClips[0].rewarderBlendTreeY;
        blendShapeMin.z = blendShapeMax.z = sourcReferenceClips[0].rewarderBlendTreeZ;
        for (int idx = 0; idx < sourcReferenceClips.Length; idx++)
        {
            var clip = sourcReferenceClips[idx];

            blendShapeMin.x = Mathf.Min(blendShapeMin.x, clip.rewarderBlendTreeX);
            blendShapeMin.y = Mathf.Min(blendShapeMin.y, clip.rewarderBlendTreeY);
            blendShapeMin.z = Mathf.Min(blendShapeMin.z, clip.rewarderBlendTreeZ);

            blendShapeMax.x = Mathf.Max(blendShapeMax.x, clip.rewarderBlendTreeX);
            blendShapeMax.y = Mathf.Max(blendShapeMax.y, clip.rewarderBlendTreeY);
            blendShapeMax.z = Mathf.Max(blendShapeMax.z, clip.rewarderBlendTreeZ);
        }

        // Most of the curves are just for look and not sure are the correct style.  Make a hedge to stay from 0 and 1.
        if (blendShapeMax.x - blendShapeMin.x < 0.02f)
        {
            float mid = (blendShapeMin.x + blendShapeMax.x) / 2;
            blendShapeMin.x = mid - 0.01f;
            blendShapeMax.x = mid + 0.01f;
        }

        if (blendShapeMax.y - blendShapeMin.y < 0.02f)
        {
            float mid = (blendShapeMin.y + blendShapeMax.y) / 2;
            blendShapeMin.y = mid - 0.01f;
            blendShapeMax.y = mid + 0.01f;
        }

        if (blendShapeMax.z - blendShapeMin.z < 0.02f)
        {
            float mid = (blendShapeMin.z + blendShapeMax.z) / 2;
            blendShapeMin.z = mid - 0.01f;
            blendShapeMax.z = mid + 0.01f;
        }
    }
    /// <summary>
    /// After the base handler runs, recomputes blend-tree bounds from the rewarder's clips. It then
    /// caches the force and torque assist vectors from the current brain, keeping the last match of
    /// each type.
    /// </summary>
    public override void OnSetCiriculumLevel(int stageIdx)
    {
        base.OnSetCiriculumLevel(stageIdx);
        CalcBlendShapeMinAndMax(rewarder.sourcReferenceClips, out blendShapeMin, out blendShapeMax);
        for (int eavIdx = 0; eavIdx < agent.currentBrainData.extraActionVectors.Length; eavIdx++)
        {

            if (agent.currentBrainData.extraActionVectors[eavIdx] is ExtraActionVector_MagicCOMForce)
            {
                this.magicForceCOM = (ExtraActionVector_MagicCOMForce)agent.currentBrainData.extraActionVectors[eavIdx];
            }

            if (agent.currentBrainData.extraActionVectors[eavIdx] is ExtraActionVector_MagicCOMTorque)
            {
                this.magicTorqueCOM = (ExtraActionVector_MagicCOMTorque)agent.currentBrainData.extraActionVectors[eavIdx];
            }
        }
    }
    /// <summary>
    /// Keeps the base choice of clip and its other outputs, but replaces the heading delta with one
    /// derived from the clip's blend X with its sign flipped. X = 0.5 and sensitivity 16 give -0.5
    /// * 180 / 16 = -5.625°.
    /// </summary>
    public override int ChooseRandomGoalClip(Quaternion baseFrameRotation_wld, out float angularVelocity, out float deltaHeading_deg, out Vector3 velRefRig_BaseFrm, out float groundSpeed)
    {
        int clipIdx = base.ChooseRandomGoalClip(baseFrameRotation_wld, out angularVelocity, out deltaHeading_deg, out velRefRig_BaseFrm, out groundSpeed);
        deltaHeading_deg = ConvertBlendTreeScoreNotNormalized_To_HeadingDeltaAngle_deg(-rewarder.sourcReferenceClips[clipIdx].rewarderBlendTreeX, blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity);
        return clipIdx;
    }
    /// <summary>
    /// Degrees to blend-tree X: 22.5° with sensitivity 16 gives 22.5 * 16 / 180 = 2.
    /// </summary>
    private static float ConvertHeadingDeltaAngle_To_BlendTreeScoreNotNormalized(float HeadingDeltaAngleSigned_deg, float blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity)
    {
        return HeadingDeltaAngleSigned_deg * blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity / 180;
    }
    /// <summary>
    /// Inverse of the conversion above: X = 2 with sensitivity 16 gives 2 * 180 / 16 = 22.5°.
    /// </summary>
    private static float ConvertBlendTreeScoreNotNormalized_To_HeadingDeltaAngle_deg(float blendTreeScore, float blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity)
    {
        return blendTreeScore * 180 / blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity;
    }
    /// <summary>
    /// Builds a target point and returns the index of the clip whose normalized blend-tree point is
    /// nearest by Euclidean distance. Ties keep the lowest index because only a strictly smaller
    /// distance replaces the best, and an empty array returns -1.
    /// </summary>
    public static int ChooseBestClipToImitate_WalkRun_BlendTree(Vector3 bodyForward_wld,
                                                                RewarderSimpleComponent.SrcReferenceClip[]
                                                                    sourcReferenceClips,
                                                                Vector3 refHeading_wld,
                                                                float desiredSpeed,
                                                                Vector3 velocityHeading_BaseFrm,
                                                                float angularVelocity,
                                                                float blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity,
                                                                Vector3 blendShapeMin,
                                                                Vector3 blendShapeMax)
    {
        Vector3 desiredCoordNN_1to1;
        // turn from -1 to 1   -1 is full left turn, full right is 1
        // HeadingDeltaAngle * blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity/180 is 1- to 1
        Vector3 bodyForwardFlat = bodyForward_wld;
        // Body forward is flattened to the horizontal plane before the turn toward refHeading_wld
        // is measured.
        bodyForwardFlat.y = 0;
        bodyForwardFlat.Normalize();

        Quaternion bodyOrientationFlat = Quaternion.FromToRotation(bodyForwardFlat, refHeading_wld);

        // Convert from quaternion to angle-axis
        // Get the negative of the angle of rotation and the same axis
        // fromToRotation never flips angle and axis, so we can check and flip if needed
        if (bodyOrientationFlat.w < 0)
        {
            // q and -q are the same rotation; making w non-negative makes ToAngleAxis report an
            // angle of 180° or less, so the turn is taken the short way.
            bodyOrientationFlat.x = -bodyOrientationFlat.x;
            bodyOrientationFlat.y = -bodyOrientationFlat.y;
            bodyOrientationFlat.z = -bodyOrientationFlat.z;
            bodyOrientationFlat.w = -bodyOrientationFlat.w;
        }
        bodyOrientationFlat.ToAngleAxis(out float headingDeltAngle_deg_UnSigned, out Vector3 axis);
        // ToAngleAxis gives an unsigned angle, and the sign of the axis' y component marks the
        // turn direction about the vertical. So 30° about +y becomes +30, then 30 * 16 / 180 ≈
        // 2.67 before normalization.
        desiredCoordNN_1to1.x = ConvertHeadingDeltaAngle_To_BlendTreeScoreNotNormalized(headingDeltAngle_deg_UnSigned * Mathf.Sign(axis.y), blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity);

        // Y and Z are the forward (z) and sideways (x) parts of the base-frame goal velocity
        // heading, scaled by the desired speed, and are compared with the clips' blend-tree Y and
        // Z.
        desiredCoordNN_1to1.y = velocityHeading_BaseFrm.z * desiredSpeed;
        desiredCoordNN_1to1.z = velocityHeading_BaseFrm.x * desiredSpeed;
        // The target and every clip point are normalized with the same bounds, so distances are
        // comparable across axes with different raw ranges.
        desiredCoordNN_1to1 = NormalizedBlendTreePointToRangeNeg1_1(desiredCoordNN_1to1, blendShapeMin, blendShapeMax);
        int minPoseRewardAt01ScaleIdx = -1;
        float minCoordDist = float.PositiveInfinity;
        for (int idx = 0; idx < sourcReferenceClips.Length; idx++)
        {
            var clip = sourcReferenceClips[idx];
            float dist = Vector3.Distance(NormalizedBlendTreePointToRangeNeg1_1(new Vector3(clip.rewarderBlendTreeX, clip.rewarderBlendTreeY, clip.rewarderBlendTreeZ), blendShapeMin, blendShapeMax), desiredCoordNN_1to1);

            // When the goal speed is near zero but the goal is turning, clips with almost no
            // linear and angular velocity get distance 100. That is larger than any distance
            // inside the normalized cube (at most about 3.46), so a moving or turning clip is
            // preferred unless it is even farther away.
            if (desiredSpeed < 0.1f && angularVelocity > 0.01f && clip.clip.velocity_baseFrm.magnitude < 0.01f && clip.clip.angularVelocity_baseFrm.magnitude < 0.01f)
            {
                dist = 100;
            }
            if (dist < minCoordDist)
            {
                minCoordDist = dist;
                minPoseRewardAt01ScaleIdx = idx;
            }
        }
        return minPoseRewardAt01ScaleIdx;
    }

    /// <summary>
    /// Maps each axis linearly so min becomes -1 and max becomes 1: with min 0 and max 4, a value
    /// of 1 becomes 0.25 * 2 - 1 = -0.5. Values outside the bounds fall outside -1..1.
    /// </summary>
    private static Vector3 NormalizedBlendTreePointToRangeNeg1_1(Vector3 blendTreeCoord, Vector3 blendShapeMin, Vector3 blendShapeMax)
    {
        blendTreeCoord.x = (blendTreeCoord.x - blendShapeMin.x) / (blendShapeMax.x - blendShapeMin.x);
        blendTreeCoord.y = (blendTreeCoord.y - blendShapeMin.y) / (blendShapeMax.y - blendShapeMin.y);
        blendTreeCoord.z = (blendTreeCoord.z - blendShapeMin.z) / (blendShapeMax.z - blendShapeMin.z);
        blendTreeCoord = blendTreeCoord * 2 - Vector3.one;
        return blendTreeCoord;
    }

    /// <summary>
    /// Horizontal unit body forward; Unity's Normalize leaves a zero vector when the flattened
    /// vector is too small.
    /// </summary>
    private Vector3 GetPhysicsRigFacingDirection_2D()
    {
        Vector3 directionRigFacing = agent.data.bugController.GetBodyForward_wld();
        directionRigFacing.y = 0;
        directionRigFacing.Normalize();
        return directionRigFacing;
    }

    /// <summary>
    /// Each score is exp(-k * e²), so it is 1 at zero error and falls toward 0 as the error grows.
    /// </summary>
    void RewardGoals(ReferenceAnimatorSampler refRig, Vector3 physRigGroundVelocityCOM, float goalDesiredSpeedSlopeAdjusted,
                     Vector3 physRigFacingDirection_2D,
                     out float speedReward, out float veloHeadingReward, out float facingReward)
    {
        Vector3 goalDesiredVelocityHeading2DGrndRel_WldFrm = agent.currentBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_WldFrm(agent.currentBrainData.GetBaseFrame(this.stepTracker.frameCounter), this.stepTracker.frameCounter);
        float speedError;
        float facingErrorRadians;
        // The facing error is 1 - cos of the angle between the reference heading and the rig
        // facing: 0 when aligned, 2 when opposite. At 30° off, e = 0.134 and exp(-40 * 0.018) ≈
        // 0.49.
        float angle = 1 - Vector3.Dot(agent.currentBrainData.goals.GetReferenceHeading_wld_2D(), physRigFacingDirection_2D);
        facingReward = Mathf.Exp(-40f * angle * angle);


        float physRigGroundSpeed = physRigGroundVelocityCOM.magnitude;
        // Speed uses the full 3D ground velocity magnitude. An error of 0.5 gives exp(-2.5 * 0.25)
        // ≈ 0.54; an error of 1 gives about 0.08.
        speedError = Mathf.Abs(goalDesiredSpeedSlopeAdjusted - physRigGroundSpeed);
        speedReward = Mathf.Exp(-2.5f * speedError * speedError);



        Vector3 velocityHeading_flat = physRigGroundVelocityCOM;
        velocityHeading_flat.y = 0;

        // With almost no horizontal velocity there is no direction to compare, so the speed error
        // is used as the heading error. A still rig then scores well only when the goal speed is
        // near zero.
        if (velocityHeading_flat.magnitude < 1e-06f)
        {
            facingErrorRadians = speedError;
        }
        else
        {
            facingErrorRadians = 1 - Vector3.Dot(velocityHeading_flat.normalized, goalDesiredVelocityHeading2DGrndRel_WldFrm);
        }

        // Steeper than facing: 10° off gives e ≈ 0.015 and a score near 0.98, while 30° off gives
        // about exp(-80 * 0.018) ≈ 0.24.
        veloHeadingReward = Mathf.Exp(-80 * facingErrorRadians * facingErrorRadians);
    }

    /// <summary>
    /// Example: force use 0.4 and no torque vector give 1 - 0.4 * 0.5 = 0.8.
    /// </summary>
    private float CalcReductionFactorForUsingMagicForceTorque()
    {
        float magicForceUse = 0;
        if (magicForceCOM != null)
        {
            magicForceUse = magicForceCOM.GetUsedForce01();
        }

        float magicTorqueUse = 0;
        if (magicTorqueCOM != null)
        {
            magicTorqueUse = magicTorqueCOM.GetUsedForce01();
        }
        // This returns one minus the average of force and torque usage. A missing action vector counts as 0 usage.
        return 1 - (magicTorqueUse + magicForceUse) * 0.5f;
    }

    /// <summary>
    /// Keys shared by the SetWeightValue calls and the stepSubtotals lookups in
    /// CalculateAndApplyRewardToAgent.
    /// </summary>
    public const string SUB_IMMITATION = "immitation";
    public const string SUB_GOAL_VELO = "goalVelocity";
    public const string SUB_GOAL_HEADING = "goalHeading";
    public const string SUB_GOAl_NOT_USE_MAGIC_FORCE = "goalNotUseMagicForce";
    public const string SUB_CYCLE_NORMALIZED_TIME = "goalCycleNormalizedTime";

    /// <summary>
    /// Draws rays from the physics pelvis: cyan for rig facing and reference heading, green for
    /// actual and goal ground velocity. Each ray is offset slightly along the diagonal so
    /// overlapping rays stay visible, and velocity rays are at least 0.5 long.
    /// </summary>
    public override void DoDrawGizmos()
    {
        MapMultiBodyBaseToRefModel multiBodyCopy = agent.data.referenceModelCompare;


        Vector3 worldDesiredGroundSpeedDirection = agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(this.stepTracker.frameCounter);

        Vector3 goalDesiredVelocityHeading2DGrndRel_WldFrm = agent.currentBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_WldFrm(agent.currentBrainData.GetBaseFrame(this.stepTracker.frameCounter), this.stepTracker.frameCounter);
        Vector3 desiredVelocityInWorldFrame = goalDesiredVelocityHeading2DGrndRel_WldFrm;
        Vector3 goalReferenceHeading_wld_2D = agent.currentBrainData.goals.GetReferenceHeading_wld_2D();

        Vector3 rigFacingDirection_wld = agent.data.bugController.GetBodyForward_wld();
        worldDesiredGroundSpeedDirection.y = 0;          // To help us see
        rigFacingDirection_wld.y = 0;

        Vector3 pos = multiBodyCopy.phyRigBasePelvis.position;


        Gizmos.color = Color.cyan;
        Gizmos.DrawRay(pos + Vector3.one * 0, rigFacingDirection_wld * 2);

        Gizmos.color = Color.cyan * 0.6f;
        Gizmos.DrawRay(pos + Vector3.one * 0.02f, goalReferenceHeading_wld_2D * 2);

        Gizmos.color = Color.green;
        Gizmos.DrawRay(pos + Vector3.one * 0.04f, worldDesiredGroundSpeedDirection.normalized * Mathf.Clamp(worldDesiredGroundSpeedDirection.magnitude, 0.5f, worldDesiredGroundSpeedDirection.magnitude));

        Gizmos.color = Color.green * 0.6f;
        Gizmos.DrawRay(pos + Vector3.one * 0.06f, desiredVelocityInWorldFrame.normalized * Mathf.Clamp(desiredVelocityInWorldFrame.magnitude, 0.5f, desiredVelocityInWorldFrame.magnitude));

        // DeltaAngle gives 30 minus the output phase, wrapped to -180..180. So the sphere is red
        // for phases between 10° and 210° (outputs of about 0.03 to 0.58) and green otherwise; its
        // radius is the output itself.
        if (Mathf.DeltaAngle(this.db_cycleNoralizedTimeNNOutputl * 360, 30) < 20)
        {
            Gizmos.color = Color.red;
        }
        else
        {
            Gizmos.color = Color.green;
        }
        Gizmos.DrawSphere(pos + Vector3.one * 1.5f, this.db_cycleNoralizedTimeNNOutputl);
    }
}
