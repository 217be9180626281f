/*
 * Computes each step's jump-training reward and early-termination checks from the state machine in
 * rewarderJump.observerJump, relying on its enum order: pre-launch states, then airborne, then
 * landed. CalculateAndApplyRewardToAgent poses the goal chooser's clip at a cycle time warped to
 * match real air progress. It then writes a launch-timing reward on the launch frame, a landing
 * bonus on the landing frame, or otherwise a state-weighted blend of goal, imitation and indicator
 * terms padded by a zero-valued filler. init must run first; onAgentReset clears the -1 sentinels
 * and the leg-extension timer.
 */
using UnityEngine;

public class RewardStrategyJumpPhase0 : RewardStrategy
{
    /// <summary>
    /// Reward-data keys for the sub-terms written in this class.
    /// </summary>
    const string SUB_JUMP_IND = "jumpInd";
    const string SUB_IMITATION = "imitation";
    const string SUB_LAUNCHED_THIS_FRM = "launchedThisFrame";
    
    const string SUB_LAND_BONUS_IMITATE_LAND_POSE = "landBonusImitateLandPose";
    const string SUB_LAND_BONUS = "landBonusImitateWalk";
    
    const string SUB_GOAL_JUMP_HEIGHT = "goalJumpHeight";
    const string SUB_GOAL_JUMP_SPEED = "goalJumpSpeed";
    const string SUB_GOAL_JUMP_ALIGN = "goalJumpAlign";
    const string SUB_GOAL_JUMP_ANG_VELO = "goalJumpAngVelo";
    /// <summary>
    /// Key of the filler term, whose weight takes up the unused share of each step's weight with a
    /// value of zero.
    /// </summary>
    const string SUB_GOAL_JUMP_DUMMY = "goalSpaceFiller";

    


    

    /// <summary>
    /// groundSpeedMultiplier is pushed to the jump goal controller whenever a curriculum level is
    /// set.
    /// </summary>
    [Header("Misc")]

    public float groundSpeedMultiplier = 1f;

    [Header("Knee Compression Early Termination")]

    public bool doPreLaunchMinCompressionEarlyTermination;
    /// <summary>
    /// When that check is enabled, leg compression on the launch frame above this value ends the
    /// episode.
    /// </summary>
    public float preLaunchMinCompressionEarlyTermThreshold01;

    [Header("Should Have Launched But Still On Ground Early Termination")]

    public bool doShouldHaveLaunchedButStillOnGroundEarlyTerm;
    /// <summary>
    /// Allowed lead, in normalized clip time, of the reference past its leave-ground time while the
    /// agent is still pre-launch.
    /// </summary>
    public float shouldHaveLaunchedButStillOnGroundExtraTimeSlop;

    protected RewarderJump rewarderJump;

    /// <summary>
    /// End-transition agent fetched in init and initialized there after the rewarder.
    /// </summary>
    EndTransitionAgent walkValueEstimateBrain;

    /// <summary>
    /// Frame at which bad-pose early termination was last switched off, or -1 once it is back on.
    /// </summary>
    int stepDisabledEarlyTermination;



    /// <summary>
    /// Seconds since reset, advanced every step; the landing-extension check only terminates after
    /// 0.25 s.
    /// </summary>
    public float timerTerminateNotEnoughLegExtension;

    ///////////////
    // Debugging
    /////////////////

    public float db_jumpProgress;
    public float db_ElapsedAirTime;
    public float db_PredictedDurationFromLaunch;

    /// <summary>
    /// Stage config cached by OnSetCiriculumLevel so that onAgentReset can reapply its
    /// early-termination settings.
    /// </summary>
    [HideInInspector]
    RewarderSimpleComponent.CiriculumStage _cachedStageConfig;

    /// <summary>
    /// Score of the finished flight. It is -1 until computed once after landing, and then scales
    /// the post-landing weights.
    /// </summary>
    public float howWellWeDidDuringAirbourne01;

    public override void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs)
    {
        if (this.doPreLaunchMinCompressionEarlyTermination)
        {
            
        }
    }
    /// <summary>
    /// Must run before any reward step. It binds the rewarder, casts it to RewarderJump (an invalid
    /// cast throws if it is another type), and initializes the end-transition agent.
    /// </summary>
    public override void init(RewarderSimpleComponent rj)
    {
        base.init(rj);
        rewarder = rj;
        rewarderJump = (RewarderJump)rj;
        walkValueEstimateBrain = rewarder.agent.GetComponent<EndTransitionAgent>();
        walkValueEstimateBrain.InitAfterRewarder();
    }
    public override void OnExitRewardStrategy()
    {
        base.OnExitRewardStrategy();
        rewarder.randomStartPoseChooser.chooseStartPoseOverride = null;

    }

    /// <summary>
    /// Also downcasts the goal controller, so the current goals must use
    /// GoalControllerLearningRewarderJump.
    /// </summary>
    public override void OnSetCiriculumLevel(int stageIdx)
    {
        base.OnSetCiriculumLevel(stageIdx);
        this.rewarder.randomStartPoseChooser.chooseStartPoseOverride = null;

        ((GoalControllerLearningRewarderJump)rewarder.agent.currentBrainData.goals.goalController).SetGroundSpeedMultiplier(groundSpeedMultiplier);

       

        this._cachedStageConfig = rewarder.config.ciriculumStages[stageIdx];
    }

    /// <summary>
    /// Returns 0 before take-off and 1 from landing onward. In flight it returns t/(t+P), where t
    /// is the time since jumpStartedTime and P is GetPredictedAirDuration, scaled by 1.15 and
    /// clamped to 0..1.05.
    /// </summary>
    public float MeasureJumpProgress(ObservationCollectorJumpImpl observerJump)
    {
        float jumpProgress01;

        if ((int)observerJump.jumpState < (int)ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
        {
            jumpProgress01 = 0f;
        }
        else if(observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
        {            
            float elapsedTime = Time.fixedTime - observerJump.jumpStartedTime
                + observerJump.projectilePredictor.GetPredictedAirDuration(rewarder.agent.stepTracker.frameCounter);
            // Adding P and then subtracting it leaves t/(t+P). For example, 0.3 s in the air with
            // P = 0.2 gives 0.6, which becomes 0.69 after the 1.15 scale.
            jumpProgress01 = ((elapsedTime - observerJump.projectilePredictor.GetPredictedAirDuration(rewarder.agent.stepTracker.frameCounter)) / elapsedTime);
            jumpProgress01 = jumpProgress01 * 1.15f; // some forgiveness
            jumpProgress01 = Mathf.Clamp(jumpProgress01, 0f, 1.05f); // some forgiveness
        }
        else 
        {
            // if the current action is landing then we are done with the jump.

            // state is landing
            jumpProgress01 = 1f;
        }

        this.db_jumpProgress = jumpProgress01;
        return jumpProgress01;
    }

    /// <summary>
    /// Uses the goal pose chooser's clip as the clip to imitate and stores its index in
    /// rewarder.maxRewardClipIdx.
    /// </summary>
    public virtual RewarderSimpleComponent.SrcReferenceClip GetMaxRewardClip()
    {
        rewarder.maxRewardClipIdx = rewarder.randomGoalPoseChooser.chosenClipIdx;
        var maxClip = rewarder.sourcReferenceClips[rewarder.maxRewardClipIdx];


        rewarder.db.MaxRewardClipName = maxClip.clip.name;

        return maxClip;
    }

    /// <summary>
    /// Per-step order matters. Cycle time is warped and filtered before posing, imitation is
    /// computed before the branches that read it, the total is added before the termination checks,
    /// and reward data is cloned for debugging after totals are final.
    /// </summary>
    public override void CalculateAndApplyRewardToAgent()
    {
       
        var jumpProgress01 = MeasureJumpProgress(rewarderJump.observerJump);
           
        RewarderJump.DebuggingJump dbj = (RewarderJump.DebuggingJump)rewarder.db;

        dbj.db_jumpState = rewarderJump.observerJump.jumpState;

        var srcClip =  GetMaxRewardClip();

        // Jump timing metadata on the clip. It can be null, in which case the pre-launch squash is
        // skipped and treg stays 0.
        RewarderJumpClipMetaData rjcmd = srcClip.clip.GetComponent<RewarderJumpClipMetaData>();
        
        //      apply imitation reward

        // Sample the cycleNormalized time at the jumpProgress01 position. Before takeoff it is 0->0 1-1, after take off it should be
        // mAxPostTakeOffTime->maxPostTakeOffTime 1->1


        float adjustedCycleNormalizedTime = rewarder.cycleNormalizedTime;
        // In flight, the target time maps air progress onto the clip's leave-ground-to-land span.
        // The rewarder time then moves 8% of the way toward it each step; for example, 0.20 moving
        // toward 0.60 becomes 0.232.
        AdjustNormalizedTimeBasedOnJumpProgress(rewarderJump.observerJump, rjcmd,ref adjustedCycleNormalizedTime);

        // low pass filter it to remove the discontinuities.
        rewarder.cycleNormalizedTime = Mathf.Lerp(rewarder.cycleNormalizedTime, adjustedCycleNormalizedTime, 0.08f);



        int frm = rewarder.agent.stepTracker.frameCounter;
        // The negated apparent gravity up is what the posing call receives as its up direction.
        Vector3 upness = -rewarder.agent.currentBrainData.GetBaseFrame(frm).GetApparentGravityUpWld(frm);

        srcClip.PoseRefClipAndCalcImitationReward(rewarder.rewardConstants.GetConstSet(), rewarder.cycleNormalizedTime, rewarder.agent.data.bugController.hips.transform, rewarder.agent.currentBrainData.goals.GetReferenceHeading_wld_2D(), upness, (int)rewarder.agent.currentBrainData.brainConfig.groundLayers, stepTracker.frameCounter);

        bool touchingGround = false;
        float treg = 0;

        var rd = srcClip.clip.rewardData;

        rd.ClearBeginningOfStep();

        if (rjcmd != null)
        {
            // treg is how far the reference time is past the clip's leave-ground time; a positive
            // value means the reference has already launched.
            treg = rewarder.cycleNormalizedTime - rjcmd.normalizedTimeLeaveGround;
        }
        
        if (this.rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchWaitForGrounded ||
               this.rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchGrounded)

        {
            // The agent is still pre-launch while the reference is past take-off. This marks
            // touchingGround for the late-launch check and weakens the imitation score.
            if (rjcmd != null && (rewarder.cycleNormalizedTime > rjcmd.normalizedTimeLeaveGround))
            {

                touchingGround = true;

                // The squash factor exp(-20·|treg|) is about 0.37 at treg 0.05 and 0.135 at treg
                // 0.1, so matching later reference poses stops paying off.
                float abs_treg = Mathf.Abs(treg);

                // Assume rewarder cyclenormalized time is past the touch down of the jump clip, i.e. we are on the other leg of a jump already.
                // In that case, this "CalcImitationReward" will yield too good of a reward for proximity of the details. We therefore
                // need to squash the accumulation of reward here (multiply it by a gaussian that gets small once we are 1 unit away from the 
                // required touch down time.

                float squash01 = Mathf.Exp(-20f * abs_treg);

                srcClip.clip.rewardData.imitationAgregate = srcClip.clip.rewardData.imitationAgregate * squash01;
                
                
                

                // for preLaunch, we need to floor the reward for the imitation so that it continues to be incentivized (its only incentivized while the cycle normalized time is greater than the normalized time we 
                // leave the ground).
                float minReward01Floor = 0.05f;
                if(rewarder.cycleNormalizedTime > rjcmd.normalizedTimeLeaveGround + minReward01Floor)
                {
                    // floorAddOn is negative here, so imitation drops by twice the overrun past
                    // leave time plus 0.05. For example, leave time 0.3 with cycle time 0.40
                    // subtracts 0.1.
                    float floorAddOn = (rjcmd.normalizedTimeLeaveGround + minReward01Floor) - rewarder.cycleNormalizedTime;
                    
                    srcClip.clip.rewardData.imitationAgregate += (floorAddOn * 2);
                }
            }
        }
        if (this.rewarderJump.observerJump.launchedThisFrame)
        {
            float abs_treg = Mathf.Abs(rjcmd.normalizedTimeLeaveGround - rewarder.cycleNormalizedTime);
            // Launch-timing reward at weight 1: launching exactly at the reference leave time
            // gives 1, and being 0.05 off gives about 0.37.
            rd.SetWeightValue(SUB_LAUNCHED_THIS_FRM, 1f, Mathf.Exp(-20f * abs_treg ));
        }
        else if (rewarderJump.observerJump.landedThisFrame)
        {
            // scale the imitation enveloped by 2x
            float reachOutensifyBonus = srcClip.clip.rewardData.imitationAgregate * 2f;
            // Doubled imitation clamped to 1 (for example, 0.3 becomes 0.6), weighted 0.5 beside a
            // flat 0.5 landing bonus.
            reachOutensifyBonus = Mathf.Clamp(reachOutensifyBonus, 0f, 1f);
            rd.SetWeightValue(SUB_LAND_BONUS_IMITATE_LAND_POSE, 0.5f, reachOutensifyBonus);

            rd.SetWeightValue(SUB_LAND_BONUS, 0.5f, 1f);


        }
        else
        {
            {
                {
                    float weightReachIn;
                    float weightImitation;
                    float weightGoalJumpState;
                    float weightLandingBonus;
                    float weightDummy;

                    // The observerJump.jumpState is used to gauge how much we should blend 
                    // these reward structures into eachother.

                    if ((int)this.rewarderJump.observerJump.jumpState < (int)ObservationCollectorJumpImpl.JumpState.landed)
                    {
                        // Before landing, interpToJump is 0.3 on the ground and 0.6 in the air. It
                        // is shared 45/45/10 among goal, imitation and indicator, and
                        // 1−interpToJump goes to the zero filler, so all weights sum to 1. At 0.6
                        // this gives 0.27, 0.27, 0.06 and 0.4.
                        float interpToJump;
                        if ((int)this.rewarderJump.observerJump.jumpState < (int)ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
                        {
                            interpToJump = 0.3f;
                        }
                        else
                        {
                            // state is airbourne
                            interpToJump = 0.6f;
                        }

                        // The way the transition from wlk-run mode to jump ( push forward mode ) is weird and chaotic. So 
                        // we have to do something a bit "hacky" and decide to modulate from one pose to the next.

                        weightReachIn = 0.45f * interpToJump;
                        weightImitation = (0.45f) * interpToJump;
                        weightGoalJumpState = (0.1f) * interpToJump;
                        weightLandingBonus = (0f) * interpToJump;

                        weightDummy = (1f - interpToJump);

                    }
                    else
                    {
                        // state is past the airbourne phase (landing).


                        if(howWellWeDidDuringAirbourne01 == -1f)
                        {
                            // Runs once per episode on reaching landed. It scores the flight
                            // against the episode's initial goal data with elapsed time 0, so
                            // height and speed are included whenever the predicted flight duration
                            // is not negative.
                            float wgtElapsedTimeReward; 
                            float wgtSpeedReward;
                            float wgtAlignmentReward; 
                            float wgtAngularVelocityReward;

                            InitAirbourneGoalWeights(out wgtElapsedTimeReward, out wgtSpeedReward, out wgtAlignmentReward, out wgtAngularVelocityReward);

                            BugAgentGoals.GoalData goalData = rewarder.agent.currentBrainData.goalDataInitialForEphisode;
                            goalData.DisarmFrameIntegrityCheck(stepTracker.frameCounter);

                           
                            CalcAirbourneRewards(0f, 
                                this.rewarderJump.observerJump, 
                                goalData, 
                                out var db_dt,
                                out var db_spdrwrds_dt,
                                out var db_al_dt, 
                                out var db_ang_dt, stepTracker.frameCounter);

                            // The weights 0.5/0.15/0.20/0.15 sum to 1, so near-perfect terms give
                            // a score close to 1.
                            this.howWellWeDidDuringAirbourne01 = (db_dt * wgtElapsedTimeReward) + (db_spdrwrds_dt * wgtSpeedReward) + (db_al_dt * wgtAlignmentReward) + (db_ang_dt * wgtAngularVelocityReward);

                            
                        }


                        // this means that we want to transition out of the jump state.
                        weightReachIn = 0f;
                        // After landing, imitation 0.75 and landing bonus 0.25 are scaled by the
                        // flight score, and the rest goes to the zero filler. A score of 0.8 gives
                        // 0.6, 0.2 and 0.2.
                        weightImitation = 0.75f;
                        weightGoalJumpState = 0f;
                        weightLandingBonus = 0.25f;

                        weightReachIn *= howWellWeDidDuringAirbourne01;
                        weightImitation *= howWellWeDidDuringAirbourne01;
                        weightGoalJumpState *= howWellWeDidDuringAirbourne01;
                        weightLandingBonus *= howWellWeDidDuringAirbourne01;

                        weightDummy = (1f - howWellWeDidDuringAirbourne01);
                    }

                    {
                        // The indicator reward only counts through weightGoalJumpState, which is 0
                        // after landing.
                        float weightJumpInd = RewardJumpIndicator(rewarderJump.observerJump);
                        dbj.db_rwd_jumpInd_ACCUM += weightJumpInd * weightGoalJumpState;


                        // Goal terms are written with weightReachIn as their envelope; outside
                        // flight, only a zero-valued height term is recorded.
                        RewardGoals(rd, weightReachIn, this.rewarderJump.observerJump, this.rewarderJump.observerJump.launchedThisFrame, this.rewarderJump.observerJump.landedThisFrame);

                     

                        rd.SetWeightValue(SUB_IMITATION, weightImitation, srcClip.clip.rewardData.imitationAgregate);
                        rd.SetWeightValue(SUB_JUMP_IND, weightGoalJumpState, weightJumpInd);
                        rd.SetWeightValue(SUB_GOAL_JUMP_DUMMY, weightDummy, 0f);




                        // The landing bonus is written only while the state equals landed.
                        if (this.rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.landed)
                        {
                            rd.SetWeightValue(SUB_LAND_BONUS, weightLandingBonus, 1);

                        }
                    }
                }
            }
        }

      
        // Subtotals are labelled with the current jump state's name for debugging.
        rd.CalcWeightedSubtotalsAndTotal(this.rewarderJump.observerJump.jumpState.ToString(), rewarder.db);

        rd.totalReward = rd.GetStepTotalReward();
        
        rewarder.agent.AddReward(rd.totalReward);

        rewarder.db.PostCalcReward(srcClip.clip);

        rewarder.dbg_maxRewardData = ReferenceAnimatorSampler.RewardData.DeepClone<ReferenceAnimatorSampler.RewardData>(srcClip.clip.rewardData);

        // Launch, landing or late flight (predictor progress above 0.75) switches off bad-pose
        // early termination and stamps the frame. Termination returns on the first step more than
        // five frames after the last stamp; for example, a stamp at frame 100 is re-enabled at
        // frame 106.
        if (this.rewarderJump.observerJump.launchedThisFrame || 
            this.rewarderJump.observerJump.landedThisFrame ||
            (this.rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.inJumpAirbourne &&
            this.rewarderJump.observerJump.projectilePredictor.GetJumpProgressObservation(frm) > 0.75f))
        {
            // disable early termination when we launch and land / jumping for a bit to encourage exploration.
            rewarder.GetComponent<CustomEarlyTerminateIfBadPose>().disableMe = true;
            stepDisabledEarlyTermination = stepTracker.frameCounter;
        }
        else if (stepDisabledEarlyTermination != -1)
        {
            // after a few frames we re-enable the earlyterminate
            if (stepTracker.frameCounter > stepDisabledEarlyTermination + 5)
            {
                rewarder.GetComponent<CustomEarlyTerminateIfBadPose>().disableMe = false;
                stepDisabledEarlyTermination = -1;
            }
        }

        if(doPreLaunchMinCompressionEarlyTermination)
        {
            if (this.rewarderJump.observerJump.launchedThisFrame && rjcmd != null && rjcmd.useForPreLaunch)
            {
                // only check the first.5 of the cycle.
                if (rewarder.GetCycleElapsedTimeNormalized() * 0.5f > rjcmd.normalizedTimeLeaveGround)
                {
                    // Checked only on the launch frame of clips flagged for pre-launch, and only
                    // when half the normalized elapsed cycle time exceeds the leave-ground time.
                    // Compression above the threshold ends the episode.
                    if (this.rewarderJump.observerJump.preLaunchMinLegCompression01 >
                        this.preLaunchMinCompressionEarlyTermThreshold01)
                    {
                        rewarder.agent.DoneWithReason("failedPreLaunchMinCompression");
                    }
                }
            }
        }

        // Runs every step, which also advances the leg-extension timer.
        DoEarlyTermIfNotEnoughLegExtensionWhenLanding(jumpProgress01);

        if(doShouldHaveLaunchedButStillOnGroundEarlyTerm)
        {
            // Late launch means three things hold: the agent is still in a pre-launch or default
            // state, the reference is more than the slop past take-off, and some body part touches
            // the ground.
            if (touchingGround && (treg > this.shouldHaveLaunchedButStillOnGroundExtraTimeSlop))
            {
                if (this.rewarderJump.observerJump.jumpState == default(ObservationCollectorJumpImpl.JumpState) ||
                       this.rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchGrounded ||
                       this.rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchWaitForGrounded)
                {
                    // if the rig has launched but you're still on the ground, fail
                    if (rewarder.agent.data.referenceModelCompare.touchingGroundAnyBodyPart)
                    {
                        rewarder.agent.DoneWithReason("StillOnGroundWhenRefRigHasLaunched");
                    }
                }
            }
        }

        // Ground contact above the legs ends the episode in any jump state.
        if (rewarder.agent.data.referenceModelCompare.touchingGroundAboveLegs)
        {
            rewarder.agent.DoneWithReason("FellOverAfterLand");
        }
    }

    /// <summary>
    /// While preparing to land, leg compression must reach a threshold that rises from 0.5 to 0.85
    /// with jump progress, for example 0.675 at progress 0.5. Below it, once more than 0.25 s have
    /// passed since reset, the episode ends.
    /// </summary>
    private void DoEarlyTermIfNotEnoughLegExtensionWhenLanding(float jumpProgress01)
    {
        timerTerminateNotEnoughLegExtension += Time.fixedDeltaTime;

        if (this.rewarderJump.observerJump.airbournePreparingToland)
        {
            float lerpNominalThresh = Mathf.Lerp(0.5f, 0.85f, jumpProgress01);
            if (this.rewarderJump.observerJump.currentLegCompression01 < lerpNominalThresh)
            {
                if (timerTerminateNotEnoughLegExtension > 0.25f)
                {
                    rewarder.agent.DoneWithReason("failedLandLegExtensionTooLow");
                }
            }
        }
    }

    public override void onAgentReset()
    {
        base.onAgentReset();
        // Re-enables bad-pose early termination, resets the sentinels and timer, and reapplies the
        // cached stage's early-termination config. OnSetCiriculumLevel must therefore have run
        // before the first reset.
        rewarder.GetComponent<CustomEarlyTerminateIfBadPose>().disableMe = false;
        stepDisabledEarlyTermination = -1;

        this.howWellWeDidDuringAirbourne01 = -1f;

        this.timerTerminateNotEnoughLegExtension = 0f;

        // reset the cached currciulum stage if we were using it.
        this._cachedStageConfig.rewardConfigEarlyTerminate.ConfigureRewarder(rewarder);
    }

    public override void PostOnAgentReset()
    {
        base.PostOnAgentReset();
        // Lets the jump observer reset against this rewarder after the base reset has finished.
        this.rewarderJump.observerJump.PostOnAgentReset(this.rewarderJump);
    }

    /// <summary>
    /// Rewards the vertical motion expected in each state. On the ground, a negative indicator maps
    /// 0..-0.25 to 0..1 (for example, -0.1 gives 0.4); in flight, a positive one maps 0..0.25 to
    /// 0..1. The wrong sign or any other state gives 0.
    /// </summary>
    public float RewardJumpIndicator(ObservationCollectorJumpImpl observerJump)
    {
        if (observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchGrounded ||
                observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchWaitForGrounded)
        {
            // we are on the ground.
            if (this.rewarderJump.jumpAirbourneIndicator.jumpAirbourneIndicator < 0f)
            {
                // it is indicating that we ARE moving upward.
                return Mathf.Clamp01(Mathf.InverseLerp(0f, -0.25f, this.rewarderJump.jumpAirbourneIndicator.jumpAirbourneIndicator));
            }
        }
        else if (observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
        {
            // we are airbourne.
            if (this.rewarderJump.jumpAirbourneIndicator.jumpAirbourneIndicator > 0f)
            {
                // it is indicating that we are falling downwards.

                return Mathf.Clamp01(Mathf.InverseLerp(0f, 0.25f, this.rewarderJump.jumpAirbourneIndicator.jumpAirbourneIndicator));
            }
        }
        
        return 0f;
    }

    /// <summary>
    /// Height and speed are scored only while elapsedAirTime is within the predicted horizontal
    /// duration, and stay 0 afterwards; alignment and angular velocity are always scored.
    /// </summary>
    private void CalcAirbourneRewards(float elapsedAirTime, 
        ObservationCollectorJumpImpl observerJump, 
        BugAgentGoals.GoalData goalData, 
        out float heightReward01, 
        out float speedReward01, 
        out float alignmentReward01, 
        out float angularVelocityReward01, 
        int frm)
    {
        this.db_ElapsedAirTime = elapsedAirTime;
        this.db_PredictedDurationFromLaunch = observerJump.predictedHorizontalJumpDurationFromLaunch;

        heightReward01 = 0f;
        speedReward01 = 0f;
        if( elapsedAirTime <= observerJump.predictedHorizontalJumpDurationFromLaunch)
        {
            // The projectile predictor is fully aware, and we can ensure that the height matches the goal.
            float dtHeight = Mathf.Abs(observerJump.predictedHorizontalJumpHeightFromLaunch - goalData.GetDesiredJumpHeight(frm));
            // exp(-2·error): an error of 0.5 gives about 0.37.
            heightReward01 = Mathf.Exp(-2f * dtHeight);

            var grndVelocity = rewarder.agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(frm);
            // Rewarded for having the correct speed.
            float dtSpeed = Mathf.Abs( grndVelocity.magnitude - goalData.GetGoalDesiredSpeedGrndRel(frm));
            speedReward01 = Mathf.Exp(-2f * dtSpeed);
        }

        // We will never perfectly match the jumping animation.
        // We need to look for a sign of stability - linear velocity close to zero.
        // and angular velocity close to zero.

        float q_rel_deg = Quaternion.Angle(rewarder.agent.data.bugController.hips.transform.rotation, rewarder.randomGoalPoseChooser.chosenClip.animRigBasePelvis.rotation);
        float max_q_rel_deg = 40f;
        float normalize_rel_deg = Mathf.Abs(q_rel_deg) / max_q_rel_deg;
        // The pelvis angle to the chosen clip's pelvis is normalized by 40 degrees. An angle of 0
        // degrees gives about 0.98, 40 degrees gives 0, and larger angles go slightly negative.
        alignmentReward01 = Mathf.Exp(-4f * normalize_rel_deg) - Mathf.Exp(-4f);

        var angularVelocity = rewarder.agent.data.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(frm);
        float angularVelocityMag = angularVelocity.magnitude;
        // About 0.99 at rest and 0.07 at a magnitude of 1, falling toward about -0.01 for fast
        // spin.
        angularVelocityReward01 = Mathf.Exp(-2.5f * angularVelocityMag) - Mathf.Exp(-2.5f) + 0.07f;
    }

    /// <summary>
    /// The four flight weights sum to 1.0 before any envelope scaling.
    /// </summary>
    private void InitAirbourneGoalWeights(out float wgtHeightReward, out float wgtSpeedReward, out float wgtAlignmentReward, out float wgtAngularVelocityReward)
    {
        wgtHeightReward = 0.5f;
        wgtSpeedReward = 0.15f;
        wgtAlignmentReward = 0.20f;
        wgtAngularVelocityReward = 0.15f;

    }

    /// <summary>
    /// In flight, this scales the flight weights by goalEnvelopeWt and scores against the current
    /// goal data, with time measured from jumpStartedTime. It records the four terms and debug
    /// accumulators and returns their weighted sum. Otherwise it records a zero height term at
    /// goalEnvelopeWt and returns 0.
    /// </summary>
    public float RewardGoals(ReferenceAnimatorSampler.RewardData rd, float goalEnvelopeWt, ObservationCollectorJumpImpl observerJump, bool launchedThisFrame, bool landedThisFrame)
    {
        RewarderJump.DebuggingJump dbj = this.rewarderJump.dbj;

        float totalGoalReward = 0f; 

        BugAgentGoals.GoalData goalData = rewarder.agent.currentBrainData.goalData;
        int frm = stepTracker.frameCounter;

        if (observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
        {
            float wgtHeightReward; 
            float wgtSpeedReward; 
            float wgtAlignmentReward; 
            float wgtAngularVelocityReward;

            InitAirbourneGoalWeights(out wgtHeightReward, out wgtSpeedReward, out wgtAlignmentReward, out wgtAngularVelocityReward);
            wgtHeightReward *= goalEnvelopeWt;
            wgtSpeedReward *= goalEnvelopeWt;
            wgtAlignmentReward *= goalEnvelopeWt;
            wgtAngularVelocityReward *= goalEnvelopeWt;

            float elapsedTimeReward01;
            float speedReward01;
            float alignmentReward01;
            float angularVelocityReward01;
            float elapsedAirTime = Time.fixedTime - observerJump.jumpStartedTime;
            CalcAirbourneRewards(elapsedAirTime,
                observerJump,
                goalData, out elapsedTimeReward01, out speedReward01,
                out alignmentReward01, out angularVelocityReward01, frm);
            
            totalGoalReward = (elapsedTimeReward01 * wgtHeightReward) +
                (speedReward01 * wgtSpeedReward) +
                (alignmentReward01 * wgtAlignmentReward) +
                (angularVelocityReward01 * wgtAngularVelocityReward);

            rd.SetWeightValue(SUB_GOAL_JUMP_HEIGHT, wgtHeightReward, elapsedTimeReward01);
            rd.SetWeightValue(SUB_GOAL_JUMP_SPEED, wgtSpeedReward, speedReward01);
            rd.SetWeightValue(SUB_GOAL_JUMP_ALIGN, wgtAlignmentReward, alignmentReward01);
            rd.SetWeightValue(SUB_GOAL_JUMP_ANG_VELO, wgtAngularVelocityReward, angularVelocityReward01);
            dbj.dg_GlHeightRwdStep = elapsedTimeReward01;
            dbj.dg_GlAlignRwdStep = alignmentReward01;
            dbj.dg_GlSpeedRwdStep = speedReward01;
            dbj.dg_GlAngVelRwdStep = angularVelocityReward01;
            dbj.dg_GlHeightRwdACCUM += elapsedTimeReward01; 
            dbj.dg_GlDpeedRwdACCUM += speedReward01; 
            dbj.dg_GlAngVelRwdACCUM += angularVelocityReward01; 
            dbj.dg_GlAlignRwdACCUM += alignmentReward01;
        }
        else
        {
            rd.SetWeightValue(SUB_GOAL_JUMP_HEIGHT, goalEnvelopeWt, 0f);
        }


        return totalGoalReward;
    }
    /// <summary>
    /// Leaves timeToAdjust unchanged outside flight. In flight it sets it to leaveGround +
    /// progress·(land − leaveGround), clamped to 0..1, using the same progress formula as
    /// MeasureJumpProgress; for example, leave 0.3, land 0.7 and progress 0.5 give 0.5.
    /// </summary>
    public void AdjustNormalizedTimeBasedOnJumpProgress(ObservationCollectorJumpImpl observerJump, RewarderJumpClipMetaData metaData, ref float timeToAdjust)
    {
        // Debug output is written only when the rewarder's debug object is the jump type.
        RewarderJump.DebuggingJump dbj = null;
        if (this.rewarder.db is RewarderJump.DebuggingJump)
        {
            dbj = (RewarderJump.DebuggingJump)this.rewarder.db;
        }

        if ((int)observerJump.jumpState < (int)
            ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
        {
            if (dbj != null)
            {
                dbj.db_jumpProgress = 0f;
            }
        }
        else if (observerJump.jumpState ==
            ObservationCollectorJumpImpl.JumpState.inJumpAirbourne)
        {
           
            float elapsedTime = Time.fixedTime - observerJump.jumpStartedTime
                + observerJump.projectilePredictor.GetPredictedAirDuration(rewarder.agent.stepTracker.frameCounter);
            float jumpProgress01 = ((elapsedTime - observerJump.projectilePredictor.GetPredictedAirDuration
                (rewarder.agent.stepTracker.frameCounter)) / elapsedTime);
            jumpProgress01 = jumpProgress01 * 1.15f; // some forgiveness
            jumpProgress01 = Mathf.Clamp(jumpProgress01, 0f, 1.05f); // some forgiveness

           
            float TimeToJump =  metaData.normalizedTimeLand - metaData.normalizedTimeLeaveGround;
            timeToAdjust = Mathf.Clamp01(metaData.normalizedTimeLeaveGround + (jumpProgress01 * TimeToJump));

            if (dbj != null)
            {
                dbj.db_jumpProgress = jumpProgress01;
            }
        }
        else
        {
            // if the current action is landing then we are done with the jump.
            if (dbj != null)
            {
                dbj.db_jumpProgress = 1f;
            }
        }
    }
}
