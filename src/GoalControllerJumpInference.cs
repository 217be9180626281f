/*
 * Controls a jump brain during inference: the goal facing follows the base frame forward, and the
 * velocity goal copies the centre-of-mass ground velocity each step. Jump height and distance come
 * from the brain's jump data, mapped from the desired ground speed at episode start, or from the
 * observation config's maximums when the brain takes over mid-air. The base frame forward is
 * chosen by BaseFrameFinder.CalcHeadingConsideringVeloAndFacing_Wld, which tries ground velocity,
 * then angular velocity, then torso pose, and writes its debug string into the goal data. After
 * launch the ObservationCollectorJumpImpl jump state drives the rest: airborne forces projectile
 * capsule prediction, and landed clears the jump goal and completes the controller.
 */
using UnityEngine;





public class GoalControllerJumpInference : GoalControllerBase {

    /// <summary>
    /// The brain's observation collector, cast once in the constructor; the explicit cast throws if
    /// the collector is of another type.
    /// </summary>
    ObservationCollectorJumpImpl obsJump;

    public GoalControllerJumpInference(BugCrawlerAgentSharedReferences a, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, BugAgentGoals g) :
        base(a, pbd, st, g) {

        pbd.observationCollector.SetIsStandingCalculator(new IsStandingCalculator(pbd));


        obsJump = (ObservationCollectorJumpImpl)pbd.observationCollector;

        perBrainData.goalData.Init(pbd);
    }




    public override Vector3 AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D() {
        return this.perBrainData.goalData.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
    }


    /// <summary>
    /// If the previous brain's base frame reports airborne, measured against half the standing
    /// capsule height, the jump goal is armed at the configured maximum height and distance with
    /// the current centre-of-mass velocity, so a handover in mid-flight carries on as a jump.
    /// </summary>
    public override void OnTransitionedToMe(BugCrawlerAgentPerBrainData fromMe) {
        base.OnTransitionedToMe(fromMe);

        UnityEngine.Debug.Log("JumpInference.OnTransitionedToMe: " + obsJump.jumpState);

        if (fromMe.GetBaseFrame(stepTracker.frameCounter).
            IsAirbourne(perBrainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand * .5f, stepTracker.frameCounter)) {
            perBrainData.goalData.SetJumpGoalData(true,
                perBrainData.brainConfig.observationsCollector.observationsData.data.ObsMaxJumpHeight,
                perBrainData.brainConfig.observationsCollector.observationsData.data.ObsMaxJumpDistance,
                Time.time,
                sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker.frameCounter),
                null, stepTracker.frameCounter);
        }


    }

    public override void OnAgentReset() {
       
    }

    public override void OnJumpEnteredAirbourne() {

    }

    /// <summary>
    /// Only the inJumpAirbourne state forces capsule projectile prediction; every other state
    /// returns false.
    /// </summary>
    public override bool ForceProjectileCapsulePredition() {
        if (obsJump.jumpState == ObservationCollectorJumpImpl.JumpState.inJumpAirbourne) {
            //at launch this is probably false because the agent is still on the ground, therefore check
            return true;
        }

        return false;
    }

    public override void PreCollectObservations_PostUpdateApparentGravityFrameAndBaseFrame() {
        SetGoalDataFromRigPose();
    }

    public override Vector3 OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(InertialReferenceFrame apparentGravityFrame, GroundColliderManager.RigidBodyGroundData bestCollider,
        GroundColliderManager.RigidBodyGroundData prevBest, int frm) {
        return CalcHeadingFromPose_wld(perBrainData.baseFrm.GetApparentGravity2WldGravRot(stepTracker.frameCounter));
    }

    /// <summary>
    /// Refreshes the goal against the frames just computed for the new ground.
    /// </summary>
    public override void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame) {
        base.OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(apparentGravityFrame);
        SetGoalDataFromRigPose();

    }

    /// <summary>
    /// The world heading taken from the pose is turned back into the apparent gravity frame by the
    /// inverse rotation.
    /// </summary>
    public override Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld, Vector3 baseFrameFwd_ag) {

        Vector3 h = CalcHeadingFromPose_wld(apparentGravUp2gravUp_wld);

        Vector3 h2 = Quaternion.Inverse(apparentGravUp2gravUp_wld) * h;

        return h2;
    }

    /// <summary>
    /// Records the requested start conditions as the episode's initial goal, then arms the jump in
    /// both the live and the initial goal data.
    /// </summary>
    public override void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(float av, float deltaHeading_deg
        , Vector3 desiredFacingHeading_wld, Vector3 desiredVelHeading_BaseFrm, float desiredGroundSpeed) {
        perBrainData.SetGoalDataInitialForEphisode(desiredFacingHeading_wld,
            desiredVelHeading_BaseFrm,
            desiredGroundSpeed, av, stepTracker.frameCounter);//base class initially sets this

        SetGoalBaseFrameDataInitial();
    }

    /// <summary>
    /// The desired ground speed held in goalData is mapped by the jump data to a height and a
    /// distance. The launch velocity is not known yet, so NaN in each component marks it as
    /// unknown. The same values go into the live goal and into the episode's initial goal, together
    /// with the rewarder found under the bug controller's parent.
    /// </summary>
    public void SetGoalBaseFrameDataInitial() {


        float height;
        float distance;

        float desiredGroundSpeed = perBrainData.goalData.GetGoalDesiredSpeedGrndRel(stepTracker.frameCounter);
        perBrainData.brainConfig.jumpData.MapSpeedToHeightAndDistance(desiredGroundSpeed, out height, out distance);

        Vector3 unknownVelocity = new Vector3(float.NaN, float.NaN, float.NaN);

        perBrainData.goalData.SetJumpGoalData(true,
            height,
            distance,
            Time.fixedTime,
            unknownVelocity,
            this.sharedData.bugController.transform.parent.GetComponentInChildren<RewarderSimpleComponent>(), stepTracker.frameCounter);

        perBrainData.goalDataInitialForEphisode.SetJumpGoalData(true,
             height,
            distance,
            Time.fixedTime,
            unknownVelocity,
            this.sharedData.bugController.transform.parent.GetComponentInChildren<RewarderSimpleComponent>(), stepTracker.frameCounter);
    }

    /// <summary>
    /// Speeds below Vector3Util.EPS6 fall back to a forward velocity heading, because normalising a
    /// near-zero vector gives no usable direction; the turn rate is always zero. Example: a
    /// base-frame ground velocity of (3,0,4) gives speed 5 and heading (0.6,0,0.8).
    /// </summary>
    protected void SetGoalDataFromRigPose() {


        Vector3 veloCom_Grnd = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(perBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter), stepTracker.frameCounter);
        veloCom_Grnd.y = 0;
        float desiredGroundSpeed = veloCom_Grnd.magnitude;

        Vector3 desiredVelDirection_BaseFrm;
        if (desiredGroundSpeed < Vector3Util.EPS6) {
            desiredVelDirection_BaseFrm = Vector3.forward;
        } else {
            desiredVelDirection_BaseFrm = veloCom_Grnd.normalized;
        }
        Vector3 baseFrameHeadingWld = this.perBrainData.baseFrm.GetBaseFrameForward_Wld(stepTracker.frameCounter);
        perBrainData.goalData.SetGoalData(baseFrameHeadingWld, desiredVelDirection_BaseFrm, desiredGroundSpeed, 0, stepTracker.frameCounter);
    }

    /// <summary>
    /// TrnsVel_Grnd2Wld turns the ground-relative centre-of-mass velocity into a world velocity
    /// before the finder sees it. A horizontal speed above 1.6 makes the velocity direction the
    /// heading. Failing that, an angular velocity above 3 whose cross product with up is also above
    /// 3 makes that cross product the heading. Otherwise the torso pose decides.
    /// </summary>
    protected Vector3 CalcHeadingFromPose_wld(Quaternion ag2wld_wld) {

        Vector3 veloCom_wld = perBrainData.baseFrm.TrnsVel_Grnd2Wld(sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker.frameCounter), stepTracker.frameCounter);
        Vector3 angVeloCom_wld = sharedData.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(stepTracker.frameCounter);

        var goalAsIfStandingUp = sharedData.bugController.GetBodyTorsoUp();
        var bodyForwardAsBuilt_wld = sharedData.bugController.GetBodyForward_wld();

        Vector3 ret = BaseFrameFinder.CalcHeadingConsideringVeloAndFacing_Wld(
               Quaternion.Inverse(ag2wld_wld),
               goalAsIfStandingUp,
               bodyForwardAsBuilt_wld,
               veloCom_wld, angVeloCom_wld, out perBrainData.goalData.db_goalControllerComment);

        return ret;
    }

    /// <summary>
    /// After the base update, a landed state clears the jump goal on every step, so a jump desire
    /// is not carried past landing.
    /// </summary>
    public override void PreCollectObservations_UpdateGoalDataJumpState() {
        base.PreCollectObservations_UpdateGoalDataJumpState();
        //do nothing after that the initial jump state has been set
        if (perBrainData.observationCollector is ObservationCollectorJumpImpl &&
            ((ObservationCollectorJumpImpl)perBrainData.observationCollector).jumpState == ObservationCollectorJumpImpl.JumpState.landed) {
            this.perBrainData.goalData.ResetJump();
        }

    }

    /// <summary>
    /// Relies on the JumpState enum order: landed and any member declared after it count as
    /// complete.
    /// </summary>
    public override bool IsCompleted() {

        return (int)((ObservationCollectorJumpImpl)perBrainData.observationCollector).jumpState >= (int)ObservationCollectorJumpImpl.JumpState.landed;
    }
}
