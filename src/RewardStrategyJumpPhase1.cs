/*
 * Shapes the jump reward for the pre-launch part of a jump curriculum, layered over
 * RewardStrategyJumpPhase0. When a curriculum level is set, it installs a start-pose override that
 * picks either the episode's goal clip or one of that clip's allowed pre-launch start clips, and
 * it builds the pose hunter used after launch. When the rig stops waiting, a walking or idle
 * source brain decides the launch foot. While grounded before launch, each reward step compares
 * ground impulse between the two legs and ends the episode once the more heavily loaded side has
 * changed twice. onAgentReset clears that tracking, and OnExitRewardStrategy removes the
 * start-pose override.
 */
using System.Collections.Generic;
using UnityEngine;

public class RewardStrategyJumpPhase1 : RewardStrategyJumpPhase0 {
    HuntForBestPose huntForBestPose;
    WaitToStartAgent waitToStartAgent;

    public SMTransitionUpright2Jump.Launchfoot launchfoot;
    /// <summary>
    /// Counts changes of footOfGreatestPressure after its first assignment. A value of 2 ends the
    /// episode, and onAgentReset sets it back to 0.
    /// </summary>
    int numTimesLauchFootSwitched;
    /// <summary>
    /// The side with the larger vertical base-frame impulse on the last pre-launch step that had
    /// ground contact. Left means feet[0]/toes[0] and right means feet[1]/toes[1]; it stays notSet
    /// until the first such step.
    /// </summary>
    FootOfGreatestPressure footOfGreatestPressure = FootOfGreatestPressure.notSet;
    enum FootOfGreatestPressure { notSet, left, right }


    #region debug

    public string db_jumpPhase = "";
    private const string STR_PRE_LAUNCH = "pre lanch";
    private const string STR_AIRBOURNE = "airbourne";
    private const string STR_PREPARE_TO_LAND = "prepare to land";

    #region debug
    public float db_ACCM_total_pre_launch = 0f;
    public float db_ACCM_total_airbourne = 0f;
    public float db_ACCM_total_prepareToLand = 0f;
    public float db_LST_ACCM_total_pre_launch = 0f;
    public float db_LST_ACCM_total_airbourne = 0f;
    public float db_LST_ACCM_total_prepareToLand = 0f;
    #endregion

    #endregion

    public override void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs) {

        for (int i = 0; i < cs.rewardConfigSourceRefClips.sourcReferenceClips.Length; i++)
        {
        }
    }

    public override void init(RewarderSimpleComponent rj) {
        // The base initialisation runs first. rewarderJump is then a cast of the same component to
        // RewarderJump, which throws if rj is another type.
        base.init(rj);

        rewarder = rj;
        rewarderJump = (RewarderJump)rj;

        waitToStartAgent = rewarder.agent.GetComponent<WaitToStartAgent>();
        // The agent's WaitToStartAgent is initialised after the rewarder, then wrapped in
        // WaitForStartOtherBrain and installed as the rewarder's waitForRigReady gate.
        waitToStartAgent.InitAfterRewarder();
        rewarder.waitForRigReady = new WaitForStartOtherBrain(waitToStartAgent);

        launchfoot = SMTransitionUpright2Jump.Launchfoot.notApplicable;
    }

    public override void OnSetCiriculumLevel(int stageIdx) {
        base.OnSetCiriculumLevel(stageIdx);

        // From here on the random start-pose chooser asks ChooseStartPoseOverride for its clip
        // index; OnExitRewardStrategy sets the delegate back to null.
        rewarder.randomStartPoseChooser.chooseStartPoseOverride = ChooseStartPoseOverride;
        rewarder.GetComponent<CustomEarlyTerminateIfBadPose>().disableMe = true;

        // A fresh pose hunter is built on every level change, and GetMaxRewardClip uses it only
        // outside the pre-launch states.
        huntForBestPose = new HuntForBestPose(rewarder, 0.1f, 0.05f);

        // Hard cast that throws InvalidCastException if the current goal controller is not a
        // GoalControllerLearningRewarderJump.
        GoalControllerLearningRewarderJump gclrj = (GoalControllerLearningRewarderJump)rewarder.agent.currentBrainData.goals.goalController;
        gclrj.SetGroundSpeedMultiplier(groundSpeedMultiplier);

        launchfoot = SMTransitionUpright2Jump.Launchfoot.notApplicable;
    }

    public override void OnExitRewardStrategy() {
        base.OnExitRewardStrategy();

        rewarder.randomStartPoseChooser.chooseStartPoseOverride = null;
    }

    public override void OnWaitForRigReadyStoppedWaiting() {
        base.OnWaitForRigReadyStoppedWaiting();

        // Cycle time restarts at zero each time the wait ends.
        rewarder.cycleNormalizedTime = 0f;

        WaitToStartAgent wtsa = rewarder.agent.GetComponent<WaitToStartAgent>();

        // Only a walking or idle source brain sets launchfoot. For any other state it keeps the
        // value left by onAgentReset or OnSetCiriculumLevel, and a notApplicable value keeps the
        // foot-pressure check in CalculateAndApplyRewardToAgent inactive.
        if (wtsa.currentBrainData.brainConfig.stateType == BrainConfigurationSO.BrainStateType.walk ||
            wtsa.currentBrainData.brainConfig.stateType == BrainConfigurationSO.BrainStateType.idle)
        {
            // The boolean result is ignored; only the out launch foot is used.
            SMTransitionUpright2Jump.IsWalkCycleReadyToJump2(
                wtsa.currentBrainData, rewarder.agent.currentBrainData.brainConfig, out launchfoot);
        }
    }

    public override void onAgentReset() {
        base.onAgentReset();
        launchfoot = SMTransitionUpright2Jump.Launchfoot.notApplicable;
        numTimesLauchFootSwitched = 0;
        footOfGreatestPressure = FootOfGreatestPressure.notSet;
    }

    /// <summary>
    /// Returns an index into the combined layout that RandomStartPoseChooser uses: all of
    /// rewarder.sourcReferenceClips first, then randomStartPoseChooser.startClips.
    /// </summary>
    int ChooseStartPoseOverride() {
        RewarderJumpClipMetaData rjcmc = rewarder.randomGoalPoseChooser.chosenClip.GetComponent<RewarderJumpClipMetaData>();
        // Holds the start clips listed in the goal clip's allowedStartClips, in that order. A clip
        // is added once per matching entry, so repeats are possible.
        List<RandomStartPoseChooser.StartClip> preLaunchClips = new List<RandomStartPoseChooser.StartClip>();

        // find start clips whose corresponding goal clip is in allowedStartClips
        for (int j = 0; j < rjcmc.allowedStartClips.Length; j++) {
            ReferenceAnimatorSampler startClip = rjcmc.allowedStartClips[j].startClip;

            for (int i = 0; i < rewarder.randomStartPoseChooser.startClips.Length; i++)
            {
                if (rewarder.randomStartPoseChooser.startClips[i].clip == startClip)
                {
                    preLaunchClips.Add(rewarder.randomStartPoseChooser.startClips[i]);
                }
            }
        }

        // get random start clip
        RewarderSimpleComponent.SrcReferenceClip[] srcClips = new RewarderSimpleComponent.SrcReferenceClip[]
        {
            rewarder.sourcReferenceClips[rewarder.randomGoalPoseChooser.chosenClipIdx]
        };

        RandomStartPoseChooser.StartClip[] startClips =  preLaunchClips.ToArray();

        // The candidate pool is only the goal clip plus its allowed start clips, so randomClipIdx
        // 0 means the goal clip and 1 upward index preLaunchClips.
        int randomClipIdx = RandomStartPoseChooser.ChooseRandomClipIdxFromAllSrcAndStartClips(srcClips, startClips);

        // get index of random start clip
        int clipIdx;
        // start clips are listed after src clips in the array "allSrcAndStartClips"
        if (randomClipIdx < srcClips.Length) {
            // Maps the local index back to the goal clip's position in the full source list. With
            // 4 source clips and chosenClipIdx 2, this returns 2 unless an earlier entry holds the
            // same clip.
            int i = 0;
            ReferenceAnimatorSampler clip = srcClips[randomClipIdx].clip;
            for (; i < rewarder.sourcReferenceClips.Length; i++) {
                if (rewarder.sourcReferenceClips[i].clip == clip) {
                    break;
                }
            }
            clipIdx = i;
        } else {
            int i = 0; 
            ReferenceAnimatorSampler clip = startClips[randomClipIdx - srcClips.Length].clip;
            for (; i < rewarder.randomStartPoseChooser.startClips.Length; i++)
            {
                if (rewarder.randomStartPoseChooser.startClips[i].clip == clip)
                {
                    break; 
                }
            }
            // Offsets by the source count to reach the start-clip part of the combined layout;
            // with 4 source clips, a start clip found at index 5 gives 9.
            clipIdx = i + rewarder.sourcReferenceClips.Length;
        }

        return clipIdx;
    }

    public override RewarderSimpleComponent.SrcReferenceClip GetMaxRewardClip() {
        RewarderSimpleComponent.SrcReferenceClip srcReferenceClip;
        // Before launch, the reward target is always the goal clip chosen for the episode.
        if (rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchGrounded ||
            rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchWaitForGrounded) {
            rewarder.maxRewardClipIdx = rewarder.randomGoalPoseChooser.chosenClipIdx;

            srcReferenceClip = rewarder.sourcReferenceClips[rewarder.maxRewardClipIdx];

            db_jumpPhase = STR_PRE_LAUNCH;
        } else
        {
            // Saved because the hunt writes its own phase into rewarder.cycleNormalizedTime
            // through the out argument. Restoring it afterwards keeps only the chosen clip from
            // the hunt.
            float currentCycleNormalizedTime = rewarder.cycleNormalizedTime;
            int frameCounter = rewarder.agent.stepTracker.frameCounter;
            // The negated apparent-gravity vector of the base frame at this step is passed to the
            // hunt as its up direction.
            Vector3 upWld = -rewarder.agent.currentBrainData.GetBaseFrame(frameCounter).GetApparentGravityUpWld(frameCounter);

            huntForBestPose.ChooseBestClipToImitateAndCalcReward(rewarderJump.sourcReferenceClips, 0f,
                rewarder.agent.data.bugController.hips.transform, rewarder.agent.currentBrainData.goals.GetReferenceHeading_wld_2D(),
                upWld, rewarder.agent.currentBrainData.brainConfig.groundLayers, stepTracker.frameCounter, 
                out srcReferenceClip, out rewarder.cycleNormalizedTime);

            rewarder.cycleNormalizedTime = currentCycleNormalizedTime;

            // Finds the hunted clip's index by clip reference. If nothing matches,
            // maxRewardClipIdx keeps its previous value.
            for(int i = 0; i < rewarder.sourcReferenceClips.Length; ++i) {
                if(rewarder.sourcReferenceClips[i].clip == srcReferenceClip.clip) {
                    rewarder.maxRewardClipIdx = i;
                    break;
                }
            }
        }

        return srcReferenceClip;
    }

    public override void CalculateAndApplyRewardToAgent() {
        // The base reward is applied first; the code below only adds an episode-ending check and
        // changes no reward value.
        base.CalculateAndApplyRewardToAgent();

        if (rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchGrounded || 
            rewarderJump.observerJump.jumpState == ObservationCollectorJumpImpl.JumpState.preLaunchWaitForGrounded)
        {
            // Foot-pressure tracking runs only once a left or right launch foot was decided. Which
            // foot it is does not enter the comparison below.
            if (launchfoot == SMTransitionUpright2Jump.Launchfoot.left ||
                launchfoot == SMTransitionUpright2Jump.Launchfoot.right)
            {
                BugController bugController = rewarder.agent.data.bugController;

                // Set when any of the four contacts, on either leg, reports a nonzero impulse,
                // despite the name.
                bool foot0Touched = false;
                // Both start at zero, so a contact replaces them only when its base-frame impulse
                // has positive y. A leg whose contacts all have y at or below zero keeps y 0.
                Vector3 foot0AvgImpulse = Vector3.zero;
                Vector3 foot1AvgImpulse = Vector3.zero;

                if (bugController.feet[0].myGroundContact.touchingGround)
                {
                    Vector3 foot0AvgImpulseTmp = bugController.feet[0].myGroundContact.GetAverageImpulse();
                    // sometimes the impulse is zero even when the foot is touching the ground.
                    if (foot0AvgImpulseTmp.sqrMagnitude > 0f)
                    {
                        foot0AvgImpulseTmp = rewarder.agent.currentBrainData.baseFrm.
                            TrnsWldDir2BaseFrmDir(foot0AvgImpulseTmp, rewarder.agent.stepTracker.frameCounter);

                        // checking for the yhs of the greatest magntidue is a deprecated idea.
                        if (foot0AvgImpulseTmp.y > foot0AvgImpulse.y)
                        {
                            foot0AvgImpulse = foot0AvgImpulseTmp;
                        }

                        foot0Touched = true;
                    }
                }

                // Toe of the same leg: the side keeps whichever of foot and toe has the larger y.
                if (bugController.toes[0].myGroundContact.touchingGround)
                {
                    Vector3 foot0AvgImpulseTmp = bugController.toes[0].myGroundContact.GetAverageImpulse();
                    // sometimes the impulse is zero even when the foot is touching the ground.
                    if (foot0AvgImpulseTmp.sqrMagnitude > 0f)
                    {
                        foot0AvgImpulseTmp = rewarder.agent.currentBrainData.baseFrm.
                            TrnsWldDir2BaseFrmDir(foot0AvgImpulseTmp, rewarder.agent.stepTracker.frameCounter);

                        // checking for the yhs of the greatest magntidue is a deprecated idea.
                        if (foot0AvgImpulseTmp.y > foot0AvgImpulse.y)
                        {
                            foot0AvgImpulse = foot0AvgImpulseTmp;
                        }

                        foot0Touched = true;
                    }
                }


                // Same selection for the second leg, using feet[1] and toes[1].
                if (bugController.feet[1].myGroundContact.touchingGround)
                {
                    Vector3 foot1AvgImpulseTmp = bugController.feet[1].myGroundContact.GetAverageImpulse();
                    // sometimes the impulse is zero even when the foot is touching the ground.
                    if (foot1AvgImpulseTmp.sqrMagnitude > 0f)
                    {
                        foot1AvgImpulseTmp = rewarder.agent.currentBrainData.baseFrm.
                            TrnsWldDir2BaseFrmDir(foot1AvgImpulseTmp, rewarder.agent.stepTracker.frameCounter);

                        // checking for the yhs of the greatest magntidue is a deprecated idea.
                        if (foot1AvgImpulseTmp.y > foot1AvgImpulse.y)
                        {
                            foot1AvgImpulse = foot1AvgImpulseTmp;
                        }

                        foot0Touched = true;
                    }
                }


                if (bugController.toes[1].myGroundContact.touchingGround)
                {
                    Vector3 foot1AvgImpulseTmp = bugController.toes[1].myGroundContact.GetAverageImpulse();
                    // sometimes the impulse is zero even when the foot is touching the ground.
                    if (foot1AvgImpulseTmp.sqrMagnitude > 0f)
                    {
                        foot1AvgImpulseTmp = rewarder.agent.currentBrainData.baseFrm.
                            TrnsWldDir2BaseFrmDir(foot1AvgImpulseTmp, rewarder.agent.stepTracker.frameCounter);


                        // checking for the yhs of the greatest magntidue is a deprecated idea.
                        if (foot1AvgImpulseTmp.y > foot1AvgImpulse.y)
                        {
                            foot1AvgImpulse = foot1AvgImpulseTmp;
                        }

                        foot0Touched = true;
                    }
                }


                if (foot0Touched) {
                    // The first grounded step picks the heavier side, and a tie on y chooses
                    // right.
                    if (footOfGreatestPressure == FootOfGreatestPressure.notSet)
                    {
                        if (foot0AvgImpulse.y > foot1AvgImpulse.y)
                        {
                            footOfGreatestPressure = FootOfGreatestPressure.left;
                        }
                        else
                        {
                            footOfGreatestPressure = FootOfGreatestPressure.right;
                        }
                    }
                    else if (footOfGreatestPressure == FootOfGreatestPressure.left)
                    {
                        // Later steps count each change of the heavier side. For example, left at
                        // y 3 vs 1, then right at 4 vs 3 (count 1), then left again (count 2).
                        if (foot1AvgImpulse.y > foot0AvgImpulse.y)
                        {
                            footOfGreatestPressure = FootOfGreatestPressure.right;
                            ++numTimesLauchFootSwitched;
                        }
                    }
                    else if (footOfGreatestPressure == FootOfGreatestPressure.right)
                    {
                        if (foot0AvgImpulse.y > foot1AvgImpulse.y)
                        {
                            footOfGreatestPressure = FootOfGreatestPressure.left;
                            ++numTimesLauchFootSwitched;
                        }
                    }


                    // A second change ends the episode; the counter keeps its value until
                    // onAgentReset.
                    if (numTimesLauchFootSwitched > 1)
                    {
                        rewarder.agent.DoneWithReason("FootPressure switched more than once.");
                    }
                }
            }
        }
    }
}
