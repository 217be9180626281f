/*
 * Tracks a jumping agent through grounded pre-launch, airborne and landed phases, and turns that
 * phase into one-hot and progress observations each step. PreMyCollectObservations runs
 * _UpdateJumpState first, so MyCollectObservations reads this step's jumpState,
 * airbournePreparingToland and the projectile predictor. Within _UpdateJumpState the state only
 * moves forward, from notInitialized to a pre-launch state, then inJumpAirbourne, then landed.
 * Reset, PostOnAgentReset and OnTransitionedToMe are what set it back or start it somewhere else.
 * When an episode or a brain switch begins mid-jump, _DoAirbourneInitialSetup rebuilds the launch
 * point, start time and predictions from the current velocity and a downward raycast.
 */
using System;
using MLAgents;
using UnityEngine.Assertions;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using CircularBuffer;

[Serializable]
public class ObservationCollectorJumpImpl : ObservationCollectorSOImpl
{
    [Header("JUMP STATE VARS")] public JumpState jumpState;
    /// <summary>
    /// launchedThisFrame and landedThisFrame are cleared at the start of every _UpdateJumpState, so
    /// each is true only for the update in which that transition happened.
    /// </summary>
    public bool launchedThisFrame;
    public bool landedThisFrame;
    /// <summary>
    /// Cleared on every update and set again while airborne whenever the predicted remaining
    /// airtime is under 0.35 s.
    /// </summary>
    public bool airbournePreparingToland;
    public float jumpStartedTime; // set on launch
    public float preLaunchMinLegCompression01; // should be set to 1.0 before launching.
    /// <summary>
    /// Longest hip-to-foot distance divided by maxLegLength, not clamped. For example, 0.6 / 0.8
    /// gives 0.75, and a stretched leg can give more than 1.
    /// </summary>
    public float currentLegCompression01;
    /// <summary>
    /// Filled with the current value when the state is initialized, then pushed once per update, so
    /// it holds the latest four compression values.
    /// </summary>
    public CircularBuffer<float> lastFourExtensionVals01;
    //
    public bool db_aPartIsTouchingGround;
    /// <summary>
    /// Debug snapshot: both are reset to -1 each update and only get real values while
    /// preLaunchGrounded with no ground contact.
    /// </summary>
    public float db_velY;
    public float db_framesInAir;

    [Header("LAUNCH LAND VARS")] public Vector3 landCOMPoint; // only set on landing
    public Vector3 launchCOMPoint; // only set on launching
    /// <summary>
    /// Holds -1 until the first ungrounded update in preLaunchGrounded, and only Reset sets it back
    /// to -1.
    /// </summary>
    int jumpStateFrameLeftGround; // differentiate between: (a) a normal jump (b) rebound off the scene when preparing to launch.
    /// <summary>
    /// Holds -1 until the brain first signals a launch. Only Reset clears it, so the 10-frame
    /// timeout counts from the first signal in the episode.
    /// </summary>
    int jumpStateFrameBrainThinksWeLaunched;
    /// <summary>
    /// Both pre-launch paths add up to 2 before launch (+2 directly, or +1 then +1) and launch adds
    /// 1, giving 3. The airborne setup sets 3 directly, matching that count.
    /// </summary>
    int jumpStateLifecycleChecker = 0;
    int groundedPreLaunchFrame;
    public Vector2 predictedJumpDirection;
    /// <summary>
    /// Copied from the predictor at launch or in the airborne setup. They hold -1 after Reset until
    /// then.
    /// </summary>
    public float predictedHorizontalJumpHeightFromLaunch;
    public float predictedHorizontalDistFromLaunch;
    public float predictedHorizontalJumpDurationFromLaunch;
    public ProjectileCapsulePredictor projectilePredictor;
    /// <summary>
    /// Found in Init by scanning the extra action vectors. If several match, the last one is kept.
    /// It is only read in the inference launch check.
    /// </summary>
    public ExtraActionVector_JumpAirbourneIndicator airbourneJumpIndicator;

    /// <summary>
    /// Returns the largest distance from the hips collider bounds centre to any foot's collider
    /// bounds centre. With feet at 0.4 and 0.7 it returns 0.7, and with no feet it returns 0.
    /// </summary>
    public float MeasureFootExtension()
    {
        float footExtension = 0.0f;
        MultiBodyBodyPartMass[] feet = sharedData.bugController.feet;
        for (int i = 0; i < feet.Length; i++)
        {
            float dist = Vector3.Distance(sharedData.bugController.hips.GetColliderBoundsCenter_wld(),
                feet[i].GetColliderBoundsCenter_wld());
            if (dist > footExtension)
            {
                footExtension = dist;
            }
        }

        return footExtension;
    }

    /// <summary>
    /// Runs the base Init first, then takes the predictor from the per-brain base frame, allocates
    /// the four-slot compression buffer and locates the jump indicator action vector.
    /// </summary>
    public override void Init(BugCrawlerAgentPerBrainData p_perBrainData, BugCrawlerAgentSharedReferences p_sharedData,
        LifecycleTracker p_stepTracker, IAgentObserver p_observer)
    {
        base.Init(p_perBrainData, p_sharedData, p_stepTracker, p_observer);
        float capsuleRadius = p_perBrainData.brainConfig.observationsCollector.observationsData.data.capsuleRadius;
        //-----------------
        projectilePredictor = p_perBrainData.GetBaseFrameNoValidCheck().GetCapsulePredictor();
        //----------
        lastFourExtensionVals01 = new CircularBuffer<float>(4);
        for (int i = 0; i < perBrainData.extraActionVectors.Length; i++)
        {
            if (perBrainData.extraActionVectors[i] is ExtraActionVector_JumpAirbourneIndicator)
            {
                airbourneJumpIndicator = (ExtraActionVector_JumpAirbourneIndicator) perBrainData.extraActionVectors[i];
            }
        }
    }

    /// <summary>
    /// Picks a starting state when the brain switches to this collector mid-motion. The airborne
    /// test uses half the standing capsule height as its threshold.
    /// </summary>
    public override void OnTransitionedToMe(BugCrawlerAgentPerBrainData fromMe)
    {
        base.OnTransitionedToMe(fromMe);
        int frameCounter = stepTracker.frameCounter;
        //
        // we are suddenly in a jump. figure out as best as possible exactly where we are in the jump
        if (fromMe.GetBaseFrame(frameCounter).IsAirbourne(
                perBrainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand * 0.5f,
                frameCounter))
        {
            Debug.Log("   JUMP ON TRANSITIONED TO ME AIRBOURNE NO GROUND");
            // airbourne already - can't tell if landing or launching
            jumpState = JumpState.inJumpAirbourne;
            _DoAirbourneInitialSetup(perBrainData.rewardComponent != null);
        }
        // not airborne - preparing to launch probably
        else if (perBrainData.goalData.GetDesireJump(frameCounter))
        {
            // A pending jump desire leaves jumpState unchanged, so the next _UpdateJumpState
            // classifies it from ground contact.
            Debug.Log("   JUMP ON TRANSITIONED TO ME NOT AIRBOURNE DESIREjUMP:" +
                      perBrainData.goalData.GetDesireJump(frameCounter));
        }
        else
        {
            // Neither airborne nor wanting to jump is logged as an error and pauses the editor,
            // then handled like the airborne case.
            Debug.LogError("Transitoned to jump but, jump was not pressed AND not airbourne WTF??");
            Debug.Break();
            jumpState = JumpState.inJumpAirbourne;
            _DoAirbourneInitialSetup(perBrainData.rewardComponent != null);
        }

        Debug.Log("TODO remove: OnTransitiontoMe obsCollectorImplJump initialized jump state to: " + jumpState);
    }

    /// <summary>
    /// The jump state is updated before observations are written, so they describe this frame and
    /// not the previous one.
    /// </summary>
    public override void PreMyCollectObservations()
    {
        base.PreMyCollectObservations();
        _UpdateJumpState();
    }

    /// <summary>
    /// Writes three one-hot values plus jumpProgress for each state. Airborne and about to land
    /// gives (0,0,1) with the predictor's progress, landed reuses the about-to-land slot with
    /// progress 1, and any other state writes all zeros.
    /// </summary>
    public override void MyCollectObservations()
    {
        int frameCounter = stepTracker.frameCounter;

        if (jumpState == JumpState.notInitialized || jumpState == JumpState.preLaunchGrounded ||
            jumpState == JumpState.preLaunchWaitForGrounded)
        {
            // prelaunch
            observationsWorld.GetObs("oneHotJumpPreLaunch").SetFloatValue(1.0f, frameCounter);
            observationsWorld.GetObs("oneHotJumpAirbourne").SetFloatValue(0.0f, frameCounter);
            observationsWorld.GetObs("oneHotJumpAboutToLand").SetFloatValue(0.0f, frameCounter);
            observationsWorld.GetObs("jumpProgress").SetFloatValue(0.0f, frameCounter);
        }
        else if (jumpState == JumpState.inJumpAirbourne)
        {
            observationsWorld.GetObs("oneHotJumpPreLaunch").SetFloatValue(0.0f, frameCounter);

            if (airbournePreparingToland)
            {
                // preparing to land
                observationsWorld.GetObs("oneHotJumpAirbourne").SetFloatValue(0.0f, frameCounter);
                observationsWorld.GetObs("oneHotJumpAboutToLand").SetFloatValue(1.0f, frameCounter);
            }
            else
            {
                // airbourne
                observationsWorld.GetObs("oneHotJumpAirbourne").SetFloatValue(1.0f, frameCounter);
                observationsWorld.GetObs("oneHotJumpAboutToLand").SetFloatValue(0.0f, frameCounter);
            }

            observationsWorld.GetObs("jumpProgress")
                .SetFloatValue(projectilePredictor.GetJumpProgressObservation(frameCounter), frameCounter);
        }
        else if (jumpState == JumpState.landed)
        {
            observationsWorld.GetObs("oneHotJumpPreLaunch").SetFloatValue(0.0f, frameCounter);
            observationsWorld.GetObs("oneHotJumpAirbourne").SetFloatValue(0.0f, frameCounter);

            observationsWorld.GetObs("oneHotJumpAboutToLand").SetFloatValue(1.0f, frameCounter);
            observationsWorld.GetObs("jumpProgress").SetFloatValue(1.0f, frameCounter);
        }
        else
        {
            observationsWorld.GetObs("oneHotJumpPreLaunch").SetFloatValue(0.0f, frameCounter);
            observationsWorld.GetObs("oneHotJumpAirbourne").SetFloatValue(0.0f, frameCounter);

            observationsWorld.GetObs("oneHotJumpAboutToLand").SetFloatValue(0.0f, frameCounter);
            observationsWorld.GetObs("jumpProgress").SetFloatValue(0.0f, frameCounter);
        }

        base.MyCollectObservations();
    }

    /// <summary>
    /// Clears all jump state before a reset. PostOnAgentReset may then start the episode airborne.
    /// </summary>
    public override void PreOnAgentReset()
    {
        Reset();
    }

    /// <summary>
    /// Draws only when the predictor was calculated on this frame, so an older prediction is not
    /// shown.
    /// </summary>
    public override void DoDrawGizmos()
    {
        base.DoDrawGizmos();
        if (stepTracker.frameCounter == this.projectilePredictor.frameStampCalced)
        {
            this.projectilePredictor.OnDrawGizmos(stepTracker.frameCounter);
        }
    }

    /// <summary>
    /// Frame markers go to -2 and other sentinels to -1, leaving jumpState notInitialized so the
    /// next update classifies it from ground contact. The compression minimum and buffer are
    /// refilled at that point, not here.
    /// </summary>
    public void Reset()
    {
        frmCalcedPrediction = -2;
        frmUpdatedJumpState = -2;
        groundedPreLaunchFrame = -1;
        jumpStateFrameLeftGround = -1;
        jumpStateFrameBrainThinksWeLaunched = -1;
        jumpState = JumpState.notInitialized;
        jumpStateLifecycleChecker = 0;
        launchCOMPoint = Vector3.zero;
        landCOMPoint = Vector3.zero;
        jumpStartedTime = -1;
        predictedHorizontalDistFromLaunch = -1.0f;
        predictedHorizontalJumpDurationFromLaunch = -1.0f;
        predictedHorizontalJumpHeightFromLaunch = -1.0f;
    }

    public ProjectileCapsulePredictor GetProjectileCapsulePredictor()
    {
        return projectilePredictor;
    }

    public enum JumpState
    {
        notInitialized,
        preLaunchWaitForGrounded, // wait for a foot to touch the ground
        preLaunchGrounded, // one of the feet is touching the ground, but brain hasn't decided to launch yet.
        inJumpAirbourne, // all feet off the ground and launch triggered
        /// <summary>
        /// No branch of _UpdateJumpState leaves landed, so it lasts until a reset or re-setup.
        /// </summary>
        landed
    }

    /// <summary>
    /// Per-step state machine: it clears per-frame flags, measures leg compression, checks ground
    /// contact, advances the state, records launch or landing data, refreshes the airborne
    /// prediction and pushes the compression sample.
    /// </summary>
    void _UpdateJumpState()
    {
        bool debugJumpState = false;


        int framesSinceLastCalled = stepTracker.frameCounter - frmUpdatedJumpState;
        frmUpdatedJumpState = stepTracker.frameCounter;
        launchedThisFrame = false;
        landedThisFrame = false;
        airbournePreparingToland = false;
        // -------
        float footExtension = MeasureFootExtension();
        currentLegCompression01 = footExtension / perBrainData.brainConfig.observationsCollector.observationsData.data
            .maxLegLength;

        //-----------
        bool aPartIsTouchingGround = false;
        // Contact by any body part counts as touching the ground, not only the feet.
        foreach (BugBodyPart item in sharedData.jdController.bodyPartsList)
        {
            if (item.groundContact.touchingGround) aPartIsTouchingGround = true;
        }

        db_aPartIsTouchingGround = aPartIsTouchingGround;

        // The state checks below are separate ifs rather than else-ifs, so one call can go from
        // notInitialized to preLaunchGrounded and run that state's launch test too.
        if (jumpState == JumpState.notInitialized)
        {
            if (aPartIsTouchingGround)
            {
                jumpState = JumpState.preLaunchGrounded;
                groundedPreLaunchFrame = stepTracker.frameCounter;
                jumpStateLifecycleChecker += 2;
            }
            else
            {
                jumpState = JumpState.preLaunchWaitForGrounded;
                jumpStateLifecycleChecker += 1;
            }

            preLaunchMinLegCompression01 = 1.0f;
            // Fills every slot with the current value so no stale samples from a prior jump
            // remain.
            for (int i = 0; i < this.lastFourExtensionVals01.Capacity; i++)
            {
                this.lastFourExtensionVals01.PushFront(this.currentLegCompression01);
            }

            if (debugJumpState)
            {
                Debug.Log(stepTracker.frameCounter + " _UpdateJumpState.notInitialized ... initializing to " +
                          jumpState);
            }
        }

        if (jumpState == JumpState.preLaunchWaitForGrounded)
        {
            if (aPartIsTouchingGround)
            {
                jumpState = JumpState.preLaunchGrounded;
                groundedPreLaunchFrame = stepTracker.frameCounter;
                jumpStateLifecycleChecker += 1;
                if (debugJumpState)
                {
                    Debug.Log(stepTracker.frameCounter +
                              " _UpdateJumpState.preLaunchWaitForGroundedSwitchedToGrounded");
                }
            }
            else
            {
                if (debugJumpState)
                {
                    Debug.Log(stepTracker.frameCounter + " _UpdateJumpState.preLaunchWaitForGrounded");
                }
            }
        }

        db_velY = -1;
        db_framesInAir = -1;
        //
        if (jumpState == JumpState.preLaunchGrounded)
        {
            //
            // calculate if we need to switch to airbourne
            bool switchToAirbourneDueToJumpBrainAction = false;
            // A brain-triggered launch needs inference mode, an indicator above 0.25 and a stamp
            // at most one frame old. At frame 100, a stamp of 99 is accepted and 98 is rejected.
            if (perBrainData.IsInference() &&
                airbourneJumpIndicator.jumpAirbourneIndicator > 0.25f
                && airbourneJumpIndicator.frameStamp >=
                stepTracker.frameCounter - 1)
            {
                switchToAirbourneDueToJumpBrainAction = true;
                if (jumpStateFrameBrainThinksWeLaunched == -1)
                {
                    jumpStateFrameBrainThinksWeLaunched = stepTracker.frameCounter;
                }
            }

            if (debugJumpState)
            {
                Debug.Log(stepTracker.frameCounter + " _UpdateJumpState.preLaunchGrounded...");
            }

            // has left the ground
            if (!aPartIsTouchingGround)
            {
                Vector3 velocity = perBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter);
                if (jumpStateFrameLeftGround == -1)
                {
                    jumpStateFrameLeftGround = stepTracker.frameCounter;
                }

                db_velY = velocity.y;
                db_framesInAir = stepTracker.frameCounter - jumpStateFrameLeftGround;
                // Detect we've actually left the ground and are not just a backwards flippy thing that will return to the ground m8
                if (velocity.y > 1.3f || switchToAirbourneDueToJumpBrainAction)
                {
                    // ya! We jumped ahoy!
                    jumpState = JumpState.inJumpAirbourne;
                    launchedThisFrame = true;
                    bool isTraining =
                        perBrainData.rewardComponent != null; // only rewarder does early resets during training
                    jumpStateLifecycleChecker += 1;
                    if (debugJumpState)
                    {
                        Debug.Log(stepTracker.frameCounter +
                                  " _UpdateJumpState.preLaunchGrounded switched to airbourne proper launch");
                    }
                }
            }
            else if (switchToAirbourneDueToJumpBrainAction &&
                     stepTracker.frameCounter - jumpStateFrameBrainThinksWeLaunched > 10)
            {
                // the brain thinks we launched but we're not off the ground yet
                Debug.Break();
                jumpState = JumpState.inJumpAirbourne;
                launchedThisFrame = true;
                bool isTraining =
                    perBrainData.rewardComponent != null; // only rewarder does early resets during training
                jumpStateLifecycleChecker += 1;
                if (debugJumpState)
                {
                    Debug.Log(stepTracker.frameCounter +
                              " _UpdateJumpState.preLaunchGrounded switched to airbourne brain things we launched (not proper");
                }
            }

            // Tracks the deepest compression across the whole grounded phase, including the launch
            // update.
            preLaunchMinLegCompression01 = Mathf.Min(preLaunchMinLegCompression01, currentLegCompression01);
        }
        else if (jumpState == JumpState.inJumpAirbourne)
        {
            // While airborne, any contact at all counts as landing.
            if (aPartIsTouchingGround)
            {
                jumpState = JumpState.landed;
                landedThisFrame = true;
                if (debugJumpState)
                {
                    Debug.Log(stepTracker.frameCounter + " _UpdateJumpState.inJumpAirbourne ... LANDED!");
                }
            }
            else
            {
                if (debugJumpState)
                {
                    Debug.Log(stepTracker.frameCounter + " _UpdateJumpState.inJumpAirbourne ...");
                }
            }
        }
        //

        if (launchedThisFrame)
        {
            // On launch it records the time and hip position, runs a 10 s prediction and copies
            // the predictor's direction, peak height, air duration and distance.
            jumpStartedTime = Time.fixedTime;
            launchCOMPoint = sharedData.bugController.hips.transform.position;
            // Later in this same call, the 1.5 s airborne request does not cast again as long as
            // the predictor's cached cast time is still at least 1.5.
            CalculateJumpPredictionIfNecessary(10.0f, stepTracker.frameCounter);
            this.predictedJumpDirection = this.projectilePredictor.predictedJumpDirection;
            this.predictedHorizontalJumpHeightFromLaunch =
                this.projectilePredictor.predictedJumpHeightStartToPeek;
            this.predictedHorizontalJumpDurationFromLaunch =
                projectilePredictor.predictedHorizontalAirDuration;
            this.predictedHorizontalDistFromLaunch = projectilePredictor.predictedHorizontalDist;
            if (debugJumpState)
            {
                Debug.Log(stepTracker.frameCounter + " _UpdateJumpState:  launchedThisFrame");
            }
        }

        if (landedThisFrame)
        {
            // Only the hip position is recorded on landing, and it is taken on the landing update
            // itself.
            landCOMPoint = sharedData.bugController.hips.transform.position;
            if (debugJumpState)
            {
                Debug.Log(stepTracker.frameCounter + " _UpdateJumpState:  landedThisFrame");
            }
        }

        // This is skipped on the landing update because the state is already landed. Every other
        // airborne update refreshes the prediction and the about-to-land flag.
        if (jumpState == JumpState.inJumpAirbourne)
        {
            CalculateJumpPredictionIfNecessary(1.5f, stepTracker.frameCounter);
            this.predictedJumpDirection = this.projectilePredictor.predictedJumpDirection;
            //
            if (CalcIsAirbournePreparingToLand(
                projectilePredictor.GetPredictedAirDuration(stepTracker.frameCounter)))
            {
                airbournePreparingToland = true;
                if (debugJumpState)
                {
                    Debug.Log(stepTracker.frameCounter + " _UpdateJumpState.inJumpAirbourne preparing to land.");
                }
            }
            //
        }


        // Pushed on every call, so the buffer follows the most recent compression values.
        lastFourExtensionVals01.PushFront(currentLegCompression01);
    }

    private bool CalcIsAirbournePreparingToLand(float remainingAirtimeDuration)
    {
        // With 0.3 s of air left this returns true, and with 0.4 s it returns false.
        return remainingAirtimeDuration < 0.35f;
    }

    /// <summary>
    /// Both frame markers are -2 after Reset, so they cannot match any real frame or the frame just
    /// before it.
    /// </summary>
    public int frmCalcedPrediction = -2;
    public int frmUpdatedJumpState = -2;

    /// <summary>
    /// Casts again only if the predictor has not been calculated for frm, or if this call asks for
    /// a longer horizon than the cached one. frmCalcedPrediction is stamped either way.
    /// </summary>
    public void CalculateJumpPredictionIfNecessary(float timeToCastFor, int frm)
    {
        this.frmCalcedPrediction = stepTracker.frameCounter;
        if (this.projectilePredictor.frameStampCalced != frm ||
            timeToCastFor > this.projectilePredictor._cachedTimeToCastFor)
        {
            Vector3 bodyFwd = this.sharedData.bugController.GetBodyForward_wld();
            Vector3 torsoUp = this.sharedData.bugController.GetBodyTorsoUp();
            string moreDebugInfo = $"ObsJumpCalcingJumpPrediction";
            // During training the debug label adds the frame, training root name, start clip and
            // steps since reset.
            if (perBrainData.rewardComponent != null)
            {
                moreDebugInfo =
                    $"frm: {stepTracker.frameCounter} {sharedData.bugController.GetComponentInParent<TrainingPrefabRoot>().name} startClip {perBrainData.rewardComponent.randomStartPoseChooser.randomStartPoseClip.clip.name} stepsSinceReset: {stepTracker.stepsSinceAgentReset}";
            }

            // Casts along the predicted arc using gravity, torso up, body forward, hip centre,
            // centre-of-mass velocity and its 2D projection, angular velocity, horizon and ground
            // layers.
            projectilePredictor.WalkCurveDoingCasts(Gravity.down, torsoUp,
                bodyFwd, this.sharedData.bugController.hips.GetColliderBoundsCenter_wld(),
                sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker.frameCounter),
                Gravity.ProjectOn2DPlane(sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker
                    .frameCounter)),
                sharedData.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(stepTracker.frameCounter),
                timeToCastFor,
                perBrainData.brainConfig.groundLayers,
                stepTracker.frameCounter, moreDebugInfo);
        }
    }

    /// <summary>
    /// Called by OnTransitionedToMe and PostOnAgentReset when the jump starts already airbourne.
    /// </summary>
    void _DoAirbourneInitialSetup(bool isTraining)
    {
        // 3 is the same count a normal launch reaches, and 0.5 below stands in for the unknown
        // pre-launch compression.
        jumpStateLifecycleChecker = 3;
        landedThisFrame = false;
        launchedThisFrame = false;
        preLaunchMinLegCompression01 = 0.5f;
        Vector3 gravDir = Gravity.down;
        float approxDistToGround = 0.0f;
        RaycastHit rh;
        float assumedMaxJumpSize = 1000.0f;
        // Ray from the hips straight down, up to 1000 units. A 1.5 hit with a standing capsule
        // height of 1.0 gives 1.0, negative results are clamped to 0, and a miss uses 1000.
        if (Physics.Raycast(sharedData.bugController.hips.transform.position, gravDir, out rh, assumedMaxJumpSize,
            perBrainData.brainConfig.groundLayers))
        {
            approxDistToGround = rh.distance - perBrainData.brainConfig.observationsCollector.observationsData.data
                .capsuleHeightStand / 2.0f;
            if (approxDistToGround < 0.0f)
            {
                approxDistToGround = 0.0f;
            }
        }
        else
        {
            if (isTraining)
            {
                Debug.LogError("Raycast should never miss.");
            }

            approxDistToGround = assumedMaxJumpSize;
        }

        Vector3 midAirDesiredDir = perBrainData.goals.GetReferenceHeading_wld_2D();

        Vector3 initVelocity;
        Vector3 initCOMPoint;
        float initTimeAlreadySpentAirborne, initTimeAlreadySpentFalling;
        // Rebuilds the launch velocity and centre-of-mass point, and how long the agent has been
        // airborne and falling, from its current motion and height.
        ProjectileCapsulePredictor.CalcProjectileInitialStateFromCurrent(Gravity.down,
            midAirDesiredDir,
            approxDistToGround,
            sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker.frameCounter),
            sharedData.bugController.hips.GetColliderBoundsCenter_wld(),
            out initVelocity,
            out initCOMPoint, out initTimeAlreadySpentFalling, out initTimeAlreadySpentAirborne);
        // Backdates the start so elapsed airtime is consistent: a fixedTime of 12.0 with 0.4 s
        // airborne gives 11.6.
        jumpStartedTime = Time.fixedTime - initTimeAlreadySpentAirborne;
        launchCOMPoint = initCOMPoint;
        float predictedNormalisedTime;
        float predictedVelocityNormalisedAgainstPerfectArc;
        //
        projectilePredictor.CalcPredictions(
            Gravity.ProjectOn2DPlane(
                sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker.frameCounter)),
            initVelocity.magnitude,
            initTimeAlreadySpentFalling,
            out predictedNormalisedTime,
            out predictedVelocityNormalisedAgainstPerfectArc);
        predictedJumpDirection = projectilePredictor.predictedJumpDirection;
        predictedHorizontalJumpHeightFromLaunch =
            projectilePredictor.predictedJumpHeightStartToPeek;
        predictedHorizontalDistFromLaunch = projectilePredictor.predictedHorizontalDist;
        predictedHorizontalJumpDurationFromLaunch =
            projectilePredictor.predictedHorizontalAirDuration;
        // Calc for the first time;
        //
        Vector3 bodyFwd = this.sharedData.bugController.GetBodyForward_wld();
        Vector3 torsoUp = this.sharedData.bugController.GetBodyTorsoUp();
        // First arc cast with a 10 s horizon, matching the horizon used on a normal launch.
        projectilePredictor.WalkCurveDoingCasts(Gravity.down, torsoUp,
            bodyFwd, this.sharedData.bugController.hips.GetColliderBoundsCenter_wld(),
            sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker.frameCounter),
            Gravity.ProjectOn2DPlane(sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker
                .frameCounter)),
            sharedData.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(stepTracker.frameCounter),
            10.0f,
            perBrainData.brainConfig.groundLayers,
            stepTracker.frameCounter, "_DoAirbourneInitialSetup");
        // Sets the about-to-land flag now so it is already correct before the next state update.
        if (CalcIsAirbournePreparingToLand(
            projectilePredictor.GetPredictedAirDuration(stepTracker.frameCounter)))
        {
            airbournePreparingToland = true;
        }
    }

    /// <summary>
    /// Picks the start state from the reset pose's clip metadata. With normalizedTimeLeaveGround at
    /// 0.3, a cycle time of 0.3 or less means pre-launch and 0.5 means airborne. Clips without
    /// metadata start notInitialized.
    /// </summary>
    public override void PostOnAgentReset(RewarderSimpleComponent rj)
    {
        RewarderJumpClipMetaData rjcm =
            rj.randomStartPoseChooser.randomStartPoseClip.clip.GetComponent<RewarderJumpClipMetaData>();
        if (rjcm != null)
        {
            if (rj.cycleNormalizedTime <= rjcm.normalizedTimeLeaveGround)
            {
                // pre launch
                this.jumpState = JumpState.notInitialized;
            }
            else
            {
                // airbourne
                this.jumpState = JumpState.inJumpAirbourne;
            }
        }
        else
        {
            this.jumpState = JumpState.notInitialized;
        }

        if (this.jumpState == JumpState.inJumpAirbourne)
        {
            _DoAirbourneInitialSetup(rj != null);
        }
        else if (this.jumpState == JumpState.landed)
        {
            jumpStateLifecycleChecker = 4;
            launchedThisFrame = false;
            landedThisFrame = false;
            this.preLaunchMinLegCompression01 = 0.5f;
            predictedJumpDirection = perBrainData.goals.GetReferenceHeading_wld_2D();
            predictedHorizontalJumpHeightFromLaunch = perBrainData.goalData.GetDesiredJumpHeight(stepTracker.frameCounter);
            predictedHorizontalDistFromLaunch = perBrainData.goalData.GetDesiredJumpDistance(stepTracker.frameCounter);
            predictedHorizontalJumpDurationFromLaunch = 2.0f * Mathf.Sqrt((2.0f*predictedHorizontalJumpHeightFromLaunch) / Gravity.mag);
        }
    }
}
