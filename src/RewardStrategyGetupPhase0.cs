/*
 * Rewards an agent for getting up, in two modes. Before it is first seen standing, huntForBestPose
 * picks the source clip and cycle time that best match the physical rig; with
 * forceMaxRewardClipSameAsGoal this is only the goal clip and its twin. Once standing, which stays
 * latched for the episode, a blend tree picks an end-pose clip on the first standing frame, and
 * its cycle time is then advanced each step. Every step poses the chosen clip, weights sub-rewards
 * for imitation, centre of mass over the feet, a walk value estimate and cycle-time agreement,
 * adds the total, and ends the episode on goal, failure or timeout. init and OnSetCiriculumLevel
 * must both run before rewards; onAgentReset clears the latched state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static RewardStrategyWalk;



public class RewardStrategyGetupPhase0 : RewardStrategy
{
    /// <summary>
    /// Keys for the weighted sub-rewards passed to rd.SetWeightValue in CalcReward.
    /// </summary>
    public const string SUB_IMMITATION = "immitation";
    public const string SUB_NONE = "noneSpaceFiller";
    public const string SUB_COM_OVER_FEET = "comOverFeet";
    public const string SUB_WALK_VALUE_EST = "walkValueEstimate";
    public const string SUB_CYCLE_NORMALIZED_TIME = "goalCycleNormalizedTime";
    /// <summary>
    /// The rewarder field cast to RewarderGeneral, so init needs the rewarder to be that type.
    /// </summary>
    protected BugCrawlerAgent agent;
    protected RewarderGeneral rewarderGetup;

    public HuntForBestPose huntForBestPose;
    protected HuntForBestPose endClipPoser;
    /// <summary>
    /// Fetched from the same GameObject in init. Asked for a new value estimate each step after
    /// standing starts.
    /// </summary>
    public EndTransitionAgent walkValueEstimateBrain;
    /// <summary>
    /// Filled only by OnSetCiriculumLevel. The standing branch of clip choice reads it.
    /// </summary>
    protected RewarderSimpleComponent.SrcReferenceClip[] endPoseClips;
    ExtraActionVector_CycleNormalizedTime2D cycleNoralizedTimeNNOutput = null;
    /// <summary>
    /// Zero means the next standing step is the first one, which triggers the end-pose choice.
    /// </summary>
    public int numFramesStanding = 0;
    public float timeStandingElapsed = 0;
    /// <summary>
    /// Cycle time of the selected end pose. Set once by endClipPoser, then advanced and wrapped
    /// each standing step.
    /// </summary>
    public float selectedEndPoseCycleNormalizedTime = 0;
    protected RewarderSimpleComponent.SrcReferenceClip selectedEndPoseClip = null;
    public Vector3 endPoseBlendShapeMin;
    public Vector3 endPoseBlendShapeMax;

    /// <summary>
    /// Two uses: a floor for the rewarder's extra end time, and the standing time after which the
    /// episode ends with "Reached Goal".
    /// </summary>
    public float raceToStandExtraTimeAtEnd = 3;
    public bool requireRewarderGetupExtraData = true;
    /// <summary>
    /// IsStanding reports false until the rewarder's cycle time passes this fraction.
    /// </summary>
    public float time01_beforeStandingAllowed = 0.3f;
    public bool doTerminateCOMmustBeOverFootboxWhileStanding = true;

    public float huntForBestPoseDuration = 0.1f;
    public float huntForBestPoseIncrement = 0.05f;
    public float blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity = 45;
    /// <summary>
    /// Divisor that scales the walk value estimate into 0..1.
    /// </summary>
    public float maxWalkValueEstimate = 10;

    public float db_distOverFootGoalTotal;
    public float db_waldValueEstimateRaw;
    public float db_waldValueEstimateGoalTotal;

    public Vector3 db_PosPhysRigPelvis;
    public Vector3 db_PosRefRigPelvis;
    public Vector3 db_PelvisUpPhysRig;
    public Vector3 db_PelvisUpRefRig;
    public float db_DistBetweenPelvises;

    /// <summary>
    /// Longest cycle duration among all clips last passed to CollectEndPoseClips. Past it, a
    /// non-standing agent's episode ends.
    /// </summary>
    protected float maxDuration = 0;
    /// <summary>
    /// Latches to true on the first standing step and stays true until onAgentReset.
    /// </summary>
    protected bool didWeEverStand = false;

    public bool debugIsStanding = false;

    /// <summary>
    /// Which branch EstimateCycleNormalizedTime took: 0 for touching ground above the knees, 1 for
    /// standing, 2 for the height-and-uprightness estimate.
    /// </summary>
    public int db_CycleNormTm_Clause;
    public float db_CycleNormTm_cycleNormalizedTime01;
    public float db_CycleNormTm_minTorsoHt;
    public float db_CycleNormTm_ht01;
    public float db_CycleNormTm_up01;

    public override void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs)
    {
        // Also resets maxDuration as a side effect of CollectEndPoseClips.
        RewarderSimpleComponent.SrcReferenceClip[] endPoseClips = CollectEndPoseClips(cs.rewardConfigSourceRefClips.sourcReferenceClips);

        int ciriulumStageIdx = 0;
        for (int i = 0; i < rs.config.ciriculumStages.Length; ++i)
        {
            if (rs.config.ciriculumStages[i] == cs)
            {
                ciriulumStageIdx = i;
                break;
            }
        }

        for (int i = 0; i < cs.rewardConfigSourceRefClips.sourcReferenceClips.Length; ++i)
        {
        }


        RewarderSimpleComponent.SrcReferenceClip[] svrefclips = cs.rewardConfigSourceRefClips.sourcReferenceClips;
        // Logs an error for each source clip without RewarderGetupExtraData when that data is
        // required. Runs the component's own Validate, labelled with index and name, on clips that
        // have it.
        for (int i = 0; i < svrefclips.Length; ++i)
        {
            RewarderGetupExtraData rdstdByte = svrefclips[i].clip.GetComponent<RewarderGetupExtraData>();
            if (rdstdByte == null && requireRewarderGetupExtraData)
            {
                Debug.LogError("Source clips require RewarderGetupExtraData. Missing for srcClip " + i + " clip " + svrefclips[i].clip);
            }

            if (rdstdByte != null)
            {
                rdstdByte.Validate(i + " " + rdstdByte.name);
            }
        }
        RewarderSimpleComponent.SrcReferenceClip[] endposeclips = CollectEndPoseClips(svrefclips);
        foreach (RewarderSimpleComponent.SrcReferenceClip endpos in endposeclips)
        {

        }

        var h0brainCfg = rs.agent.allBrains[0];

        foreach (var x in h0brainCfg.brainConfig.extraActionProxies)
        {
            var act = x.actionType;

        }



    }

    public override void init(RewarderSimpleComponent rrr)
    {
        base.init(rrr);
        agent = rrr.agent;
        rewarder = rrr;
        rewarderGetup = (RewarderGeneral)rrr;

        // Duration and step size come from the inspector fields. The end-pose poser uses a fixed
        // one-unit duration with 0.1 steps.
        huntForBestPose = new HuntForBestPose(rrr, huntForBestPoseDuration, huntForBestPoseIncrement);
        endClipPoser = new HuntForBestPose(rrr, 1, 0.1f); //only ocasionally repose the endpose


        cycleNoralizedTimeNNOutput = null;
        // If several extra action vectors match, the last one wins. If none match, the field stays
        // null, and CalcCycleNormalizedTimeReward01 needs it set.
        for (int i = 0; i < rewarder.agent.currentBrainData.extraActionVectors.Length; ++i)
        {
            if (rewarder.agent.currentBrainData.extraActionVectors[i] is ExtraActionVector_CycleNormalizedTime2D)
            {
                cycleNoralizedTimeNNOutput = (ExtraActionVector_CycleNormalizedTime2D)rewarder.agent.currentBrainData.extraActionVectors[i];
            }
        }

        walkValueEstimateBrain = rewarder.agent.GetComponent<EndTransitionAgent>();
        // Called here because the estimator is set up only after this strategy has its rewarder
        // and agent.
        walkValueEstimateBrain.InitAfterRewarder();

    }

    public override void OnSetCiriculumLevel(int stageIdx)
    {
        base.OnSetCiriculumLevel(stageIdx);
        RewarderSimpleComponent.CiriculumStage cu = rewarder.config.ciriculumStages[stageIdx];
        // Recomputes end poses and maxDuration from this stage's clips.
        endPoseClips = CollectEndPoseClips(cu.rewardConfigSourceRefClips.sourcReferenceClips);
        RewardStrategyWalk.CalcBlendShapeMinAndMax(endPoseClips, out endPoseBlendShapeMin, out endPoseBlendShapeMax);


        // Raises but never lowers the extra end time: with 1 s configured and 3 s here, it becomes
        // 3 s.
        rewarder.extraExtendedTimeAtEnd = Mathf.Max(rewarder.extraExtendedTimeAtEnd, raceToStandExtraTimeAtEnd); //main goal here is to RACE to the end
    }

    /// <summary>
    /// Returns, in input order, the clips whose component carries RewarderGetupMetaEndPoseClip.
    /// Every clip must have a DoAnimation component, because each one's cycle duration is read for
    /// maxDuration. An empty array gives an empty result and a maxDuration of 0.
    /// </summary>
    RewarderSimpleComponent.SrcReferenceClip[] CollectEndPoseClips(RewarderSimpleComponent.SrcReferenceClip[] clips)
    {
        List<RewarderSimpleComponent.SrcReferenceClip> endposes = new List<RewarderSimpleComponent.SrcReferenceClip>();

        maxDuration = 0;

        for (int i = 0; i < clips.Length; ++i)
        {
            var src = clips[i];
            var c = (Component)src.clip;
            var dclip = c.GetComponent<DoAnimation>();

            float clipDuration = dclip.GetCycleDuration();
            maxDuration = Mathf.Max(clipDuration, maxDuration);

            var meta = c.GetComponent<RewarderGetupMetaEndPoseClip>();
            if (meta != null)
            {
                endposes.Add(src);
            }
        }

        return endposes.ToArray();
    }

    /// <summary>
    /// Its flag is the latched didWeEverStand, not the current standing state. Returns the chosen
    /// clip's index in rewarder.sourcReferenceClips, found by reference, or -1 if the clip is not
    /// there.
    /// </summary>
    protected virtual int ChooseBestClipToImitateAndPose(bool isStanding)
    {

        RewarderSimpleComponent.SrcReferenceClip chosenClip;
        float chosenCycleNormalizedTime = rewarder.cycleNormalizedTime;


        int frm = rewarder.agent.stepTracker.frameCounter;
        // Negated apparent gravity up, that is apparent gravity down, as the posers take it.
        Vector3 apparentGravityDown_wld = -rewarder.agent.currentBrainData.GetBaseFrame(frm).GetApparentGravityUpWld(frm);

        if (!isStanding)
        {

            RewarderSimpleComponent.SrcReferenceClip[] initClips;
            // When forced to follow the goal, the candidates are the randomly chosen goal clip
            // and, if present, its twin.
            if (rewarder.forceMaxRewardClipSameAsGoal)
            {
                var goalClipIdx = rewarder.randomGoalPoseChooser.chosenClipIdx;
                if (rewarderGetup.twinnedClips[goalClipIdx] == null)
                {
                    initClips = new RewarderSimpleComponent.SrcReferenceClip[]
                    {
                    rewarder.sourcReferenceClips[goalClipIdx]
                    };
                }
                else
                {
                    initClips = new RewarderSimpleComponent.SrcReferenceClip[]
                    {
                    rewarder.sourcReferenceClips[goalClipIdx],
                    rewarderGetup.twinnedClips[goalClipIdx]
                    };
                }


            }
            else
            {
                initClips = rewarder.sourcReferenceClips;
            }

            // Writes the best cycle time straight into rewarder.cycleNormalizedTime, which
            // IsStanding and CalcReward then read.
            huntForBestPose.ChooseBestClipToImitateAndCalcReward(
                initClips, rewarder.cycleNormalizedTime,
                rewarder.agent.data.bugController.hips.transform, rewarder.agent.currentBrainData.goals.GetReferenceHeading_wld_2D(),
                apparentGravityDown_wld,
                rewarder.agent.currentBrainData.brainConfig.groundLayers,
                stepTracker.frameCounter, out chosenClip, out rewarder.cycleNormalizedTime);
            chosenCycleNormalizedTime = rewarder.cycleNormalizedTime;
        }
        else
        {
            Vector3 cmVeloBaseFrm = agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter);
            float speed = cmVeloBaseFrm.magnitude;

            // The end pose is chosen only on the first standing step. Later steps reuse that clip
            // and the time advanced in CalculateAndApplyRewardToAgent.
            if (numFramesStanding == 0)
            {

                Vector3 facingDir = agent.data.bugController.GetBodyForward_wld();
                // Picks from endPoseClips by current facing and speed, using the stored
                // blend-shape bounds and turn sensitivity.
                int idx = ChooseBestClipToImitate_WalkRun_BlendTree(facingDir, endPoseClips, facingDir, speed, Vector3.forward, 0, blendTreeConvertTurnDeltaToBlendTreeCoordSensitivity, endPoseBlendShapeMin, endPoseBlendShapeMax);
                selectedEndPoseClip = endPoseClips[idx];
                chosenClip = selectedEndPoseClip;

                {
                    RewarderSimpleComponent.SrcReferenceClip[] initClips = new RewarderSimpleComponent.SrcReferenceClip[]
                    {
                    chosenClip
                    };

                    // Searches only the selected end-pose clip, starting from time 0, to find the
                    // cycle time that best fits the current rig.
                    endClipPoser.ChooseBestClipToImitateAndCalcReward(
                    initClips, 0,
                    rewarder.agent.data.bugController.hips.transform, rewarder.agent.currentBrainData.goals.GetReferenceHeading_wld_2D(),
                    apparentGravityDown_wld,
                    rewarder.agent.currentBrainData.brainConfig.groundLayers,
                    stepTracker.frameCounter, out chosenClip, out selectedEndPoseCycleNormalizedTime);
                    chosenCycleNormalizedTime = selectedEndPoseCycleNormalizedTime;

                }
            }
            else
            {
                chosenClip = selectedEndPoseClip;
                chosenCycleNormalizedTime = selectedEndPoseCycleNormalizedTime;
            }

        }
        {
            // Always poses the final choice and computes its imitation reward at the chosen time,
            // in both modes.
            chosenClip.PoseRefClipAndCalcImitationReward(rewarder.rewardConstants.GetConstSet(), chosenCycleNormalizedTime,
                agent.data.bugController.hips.transform, agent.currentBrainData.goals.GetReferenceHeading_wld_2D(), apparentGravityDown_wld,
                (int)agent.currentBrainData.brainConfig.groundLayers,
                stepTracker.frameCounter, true);
        }

        int maxRewardIdx = -1;
        for (int i = 0; i < rewarder.sourcReferenceClips.Length; ++i)
        {
            if (rewarder.sourcReferenceClips[i] == chosenClip)
            {
                maxRewardIdx = i;
                break;
            }
        }

        return maxRewardIdx;
    }

    /// <summary>
    /// With debugIsStanding set, the standing calculator is rerun on the spot before its stored
    /// result for this frame is read.
    /// </summary>
    protected virtual bool IsStanding()
    {
        if (debugIsStanding)
        {
            rewarder.agent.currentBrainData.observationCollector.GetIsStandingCalculator().CalcIsStanding(                rewarder.agent.currentBrainData,                rewarder.agent.data,                rewarder.agent.stepTracker);
        }
        return rewarder.cycleNormalizedTime > time01_beforeStandingAllowed && rewarder.agent.currentBrainData.observationCollector.GetIsStandingCalculator().GetIsStanding(stepTracker.frameCounter);            
    }

    /// <summary>
    /// Weights sum to 1 in both modes. Standing: 0.3 each for immitation and noneSpaceFiller
    /// together, walkValueEstimate and comOverFeet, plus 0.1 for cycle time. Not standing: 0.9 for
    /// immitation and noneSpaceFiller together, plus 0.1 for cycle time.
    /// </summary>
    protected virtual void CalcReward(bool isStanding, float distOverFootbox01, RewarderGetupExtraData getupExtraData,
        ReferenceAnimatorSampler.RewardData rd)
    {

        float imitation, showComOverFeetArea, showNONE, showWalk, timeAtpose;
        float timeAtPose_01 = CalcCycleNormalizedTimeReward01(isStanding);



        // Moves weight from the zero-valued filler to imitation as the cycle progresses. At time 0
        // the split is 0.25/0.75; at 0.5 it is 0.625/0.375; at 1 it is all imitation.
        showComOverFeetArea = 0.75f * rewarder.cycleNormalizedTime + 0.25f;
        showNONE = (1 - showComOverFeetArea);

        if (isStanding)
        {

            showComOverFeetArea *= 0.3f;
            showNONE *= 0.3f;
            imitation = 0.3f;
            showWalk = 0.3f;
            timeAtpose = 0.1f;


            // At a footbox ratio of 0 this term is 1; at a ratio of 1 it is about 0.135.
            float distOverFootBox01_Goal01 = Mathf.Exp(-2 * distOverFootbox01);

            float playWalkValueEstimateVideo;
            float value = walkValueEstimateBrain.GetMostRecentValueEstimate(stepTracker.frameCounter);

            // A raw estimate of 3 with the default divisor of 10 gives 0.3. A raw estimate of 1.5
            // gives 0.15, which the threshold below turns into 0.
            value = Mathf.Clamp(value / maxWalkValueEstimate, 0, 1);
            if (value < 0.2f)
            {
                value = 0;
            }

            if (numFramesStanding == 0)
            {
                // On the first standing step the value term is a full 1, whatever the estimate
                // says.
                playWalkValueEstimateVideo = 1;
            }
            else
            {
                playWalkValueEstimateVideo = value;
            }

            db_distOverFootGoalTotal = distOverFootBox01_Goal01;
            db_waldValueEstimateRaw = walkValueEstimateBrain.GetMostRecentValueEstimate(stepTracker.frameCounter);
            db_waldValueEstimateGoalTotal = playWalkValueEstimateVideo;


            rd.SetWeightValue(SUB_IMMITATION, showComOverFeetArea, rd.imitationAgregate);
            rd.SetWeightValue(SUB_NONE, showNONE, 0);
            rd.SetWeightValue(SUB_WALK_VALUE_EST, imitation, playWalkValueEstimateVideo);
            rd.SetWeightValue(SUB_COM_OVER_FEET, showWalk, distOverFootBox01_Goal01);
            rd.SetWeightValue(SUB_CYCLE_NORMALIZED_TIME, timeAtpose, timeAtPose_01);
        }
        else
        {
            // NaN marks these debug values as not computed while not standing.
            db_distOverFootGoalTotal = float.NaN;
            db_waldValueEstimateRaw= float.NaN;
            db_waldValueEstimateGoalTotal = float.NaN;

            showComOverFeetArea *= 0.9f;
            showNONE *= 0.9f;
            imitation = 0; //GetGaol imititation for sure. however, usually ignores velocity or other nuances until we are close to a stance.
            showWalk = 0;
            timeAtpose = 0.1f;

            rd.SetWeightValue(SUB_IMMITATION, showComOverFeetArea, rd.imitationAgregate);
            rd.SetWeightValue(SUB_NONE, showNONE, 0);
            rd.SetWeightValue(SUB_CYCLE_NORMALIZED_TIME, timeAtpose, timeAtPose_01);

        }

    }

    protected float CalcCycleNormalizedTimeReward01(bool isStanding)
    {
        float estimated = EstimateCycleNormalizedTime(isStanding);
        float fromNN = cycleNoralizedTimeNNOutput.GetCycleNormalizedTime01();
        // Compares the code's own estimate with the network's 2D cycle-time output.
        return RewarderGeneral.CalcCycleNormalizedTimeDeltaReward(estimated, fromNN);
    }

    protected float EstimateCycleNormalizedTime(bool isStanding)
    {
        float estimated;
        // Touching the ground above the knees forces 0 even when standing.
        if (rewarder.agent.data.referenceModelCompare.touchingGroundAboveKnees)
        {
            db_CycleNormTm_Clause = 0;
            estimated = 0;
        }
        else if (isStanding)
        {
            db_CycleNormTm_Clause = 1;
            estimated = 1;
        }
        else
        {
            int frm = rewarder.agent.stepTracker.frameCounter;
            float minTorsoHt = float.MaxValue;
            
            // Takes the lowest torso part above ground along apparent gravity. With no torso parts
            // it stays at float.MaxValue, so ht01 becomes 1.
            for (int i = 0; i < rewarder.agent.data.bugController.torsoBodyParts.Length; ++i)
            {
                float torsoHt = rewarder.agent.data.bugController.torsoBodyParts[i].MeasureHeightUsingSphereCast(rewarder.agent.currentBrainData.brainConfig.groundLayers, rewarder.agent.currentBrainData.GetBaseFrame(frm).GetApparentGravityDirectionWld(frm));
                if (torsoHt < minTorsoHt)
                {
                    minTorsoHt = torsoHt;
                }
            }
            // Height relative to half the standing capsule height, clamped to 0..1. With a capsule
            // of 1.0 and a lowest part at 0.25, ht01 is 0.5.
            float ht01 = Mathf.InverseLerp(0, rewarder.agent.currentBrainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand / 2, minTorsoHt);

            
            Vector3 torsoUpWld = rewarder.agent.data.bugController.GetBodyTorsoUp();
            Vector3 torsoUpBaseFrm = rewarder.agent.currentBrainData.GetBaseFrame(frm).TrnsWldDir2BaseFrmDir(torsoUpWld, frm);
            // Maps the torso up vector's base-frame y from -1..1 to 0..1. Upright gives 1 and
            // belly-up gives 0, so lying on the back makes the estimate 0.
            float up01 = Mathf.InverseLerp(-1, 1, torsoUpBaseFrm.y);


            estimated = ht01 * up01;
            db_CycleNormTm_Clause = 2;
            db_CycleNormTm_minTorsoHt = minTorsoHt;
            db_CycleNormTm_ht01 = ht01;
            db_CycleNormTm_up01 = up01;
        }
        db_CycleNormTm_cycleNormalizedTime01 = estimated;

        return estimated;
    }

    [UnityEngine.ContextMenu("CalculateAndApplyRewardToAgent")]
    public override void CalculateAndApplyRewardToAgent()
    {
        // While the rig is not ready, it adds a zero reward and returns before any state changes.
        if (rewarder.waitForRigReady.isWaitForRigReady)
        {
            agent.AddReward(0);
            return;
        }
          bool isStanding = IsStanding();
        didWeEverStand = isStanding || didWeEverStand;
        //reward for mimic pose
        int maxRewardClipIdx = ChooseBestClipToImitateAndPose(didWeEverStand);
        rewarder.maxRewardClipIdx = maxRewardClipIdx;

        RewarderSimpleComponent.SrcReferenceClip bestClip = rewarder.sourcReferenceClips[rewarder.maxRewardClipIdx];
        rewarder.db.MaxRewardClipName = bestClip.clip.name;

        var rd = bestClip.clip.rewardData;
        // Clears the clip's reward data before this step's weights and values are written.
        rd.ClearBeginningOfStep();

        RewarderGetupExtraData rdstdByte = bestClip.clip.GetComponent<RewarderGetupExtraData>();

        float distOverFootbox01 = DistFromFootbox_01(rewarder.agent, stepTracker.frameCounter);
        CalcReward(didWeEverStand, distOverFootbox01, rdstdByte, rd);


        // Combines the weighted sub-rewards into the step total, which is stored and then added to
        // the agent.
        rd.CalcWeightedSubtotalsAndTotal("", rewarder.db);
        rd.totalReward = rd.GetStepTotalReward();
        //reward + com 
        agent.AddReward(bestClip.clip.rewardData.GetStepTotalReward());

        rewarder.db.PostCalcReward(bestClip.clip);
        // Keeps a deep copy, because the clip's reward data is cleared again next step.
        rewarder.dbg_maxRewardData = ReferenceAnimatorSampler.RewardData.DeepClone(bestClip.clip.rewardData);


        if (didWeEverStand)
        {
            numFramesStanding++;
            timeStandingElapsed += Time.fixedDeltaTime;
            float cycleDuration = rewarder.cycleDuration[rewarder.maxRewardClipIdx];

            // Advances the end pose by real time over its cycle duration, then wraps. With a 2 s
            // cycle and 0.02 s steps it gains 0.01 per step, and 1.005 becomes 0.005.
            selectedEndPoseCycleNormalizedTime += Time.fixedDeltaTime / cycleDuration;
            if (selectedEndPoseCycleNormalizedTime > 1)
            {
                selectedEndPoseCycleNormalizedTime -= Mathf.FloorToInt(selectedEndPoseCycleNormalizedTime);
            }
        }

        db_PosPhysRigPelvis = agent.data.bugController.hips.transform.position;
        db_PosRefRigPelvis = bestClip.clip.animRigBasePelvis.position;
        db_DistBetweenPelvises = Vector3.Distance(db_PosRefRigPelvis, db_PosPhysRigPelvis);
        // Pelvis up is taken as the negated right axis on both rigs.
        db_PelvisUpRefRig = -bestClip.clip.animRigBasePelvis.right;
        db_PelvisUpPhysRig = -agent.data.bugController.hips.transform.right;

        // After standing starts, a footbox ratio above 1 ends the episode as a failure.
        if (doTerminateCOMmustBeOverFootboxWhileStanding && didWeEverStand && distOverFootbox01 > 1)
        {
            agent.DoneWithReason("COMNotOverFeetAfterEndOfGetup");
        }


         
        // With 0.02 s steps and the default 3 s, this ends the episode after about 150 standing
        // steps.
        if (timeStandingElapsed > raceToStandExtraTimeAtEnd && didWeEverStand)
        {
            agent.DoneWithReason("Reached Goal");
        }

        // Uses the current standing state, not the latch, against the longest clip duration.
        if (!isStanding && rewarder.cycleElapsedTime > maxDuration)
        {
            agent.DoneWithReason("maxDurationAndNotStanding");
        }

        // Asks for a new walk value estimate only while the episode goes on, so one is ready for
        // the next step's reward.
        if (didWeEverStand && !agent.IsDone())
        {
            walkValueEstimateBrain.DoRequest();
        }
    }

    /// <summary>
    /// Editor menu action that fills the pelvis debug fields from the rewarder's max-reward clip
    /// without computing a reward.
    /// </summary>
    [UnityEngine.ContextMenu("PrintDistance")]
    public void PrintDistance()
    {
        db_PosPhysRigPelvis = agent.data.bugController.hips.transform.position;
        db_PosRefRigPelvis = rewarder.GetClipWithMaxReward().animRigBasePelvis.position;
        db_DistBetweenPelvises = Vector3.Distance(db_PosRefRigPelvis, db_PosPhysRigPelvis);
        db_PelvisUpRefRig = -rewarder.GetClipWithMaxReward().animRigBasePelvis.right;
        db_PelvisUpPhysRig = -agent.data.bugController.hips.transform.right;
    }
    /// <summary>
    /// Divides the centre-of-mass distance from DistCOMOverFootBox by the radius it reports.
    /// CalculateAndApplyRewardToAgent treats values above 1 as failure.
    /// </summary>
    public static float DistFromFootbox_01(BugCrawlerAgent agent, int frm)
    {
        MapMultiBodyBaseToRefModel refModel = agent.data.referenceModelCompare;
        BugController bugController = agent.data.bugController;
        Vector3 comWld = refModel.GetCenterOfMassPos_wldFrm(frm);

        float r_overfootbox;
        Vector3 _;
        float rev = bugController.DistCOMOverFootBox(agent.currentBrainData.baseFrm, comWld, out _, out r_overfootbox, frm);
        return rev / r_overfootbox;
    }

    public override void onAgentReset()
    {
        base.onAgentReset();
        timeStandingElapsed = 0;
        numFramesStanding = 0;
        didWeEverStand = false;
        // selectedEndPoseCycleNormalizedTime is not cleared here, but it is overwritten on the
        // next first standing step, because numFramesStanding is back to 0.
        selectedEndPoseClip = null;

    }


    /// <summary>
    /// Editor menu action that runs a fresh standing calculator once. Its result is not stored
    /// anywhere.
    /// </summary>
    [UnityEngine.ContextMenu("Test Is Standing")]
    public void TestIsStanding()
    {
        IsStandingCalculator iscalc = new IsStandingCalculator(rewarder.agent.currentBrainData);
        iscalc.CalcIsStanding(rewarder.agent.currentBrainData, rewarder.agent.data, rewarder.agent.stepTracker);
    }
}
