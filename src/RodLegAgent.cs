/*
 * Runs a single leg as its own ML-Agents agent under a master brain. Setup finds the rig, motor
 * and controller, prepares the observation-name checks, starts the optional rewarder and creates a
 * private ground-aligned frame. Each observation step rebuilds that frame from the normal the rig
 * last computed, expresses the force and torque the master requests for this leg in it, and
 * records each body part's pose, velocity and motor strength relative to the hip pivot. Each
 * action step ends the episode when the master is done and applies the reward.
 */
using MLAgents;
using UnityEngine;

/// <summary>
/// The agent is its own IAgentObserver, so it can be passed as the target when observation values
/// are pushed.
/// </summary>
public class RodLegAgent : MLAgents.Agent, MLAgents.IAgentObserver {
  public BugCrawlerAgentRodLegsMaster masterBrain;
  public GiantBugRodLegsPhysicsRigController rigController;
  public RewarderBugRodLeg rewardComponent;
  public BugRodLegInertialReferenceFrame baseFrame;

  public BrainConfigurationSO legBrainConfig; // use this for settings
  BugLegMotor legMotor;
  GiantBugRodLegController legController;
  /// <summary>
  /// Stays -1 until InitAfterMaster assigns it; it selects this leg's goal force and torque from
  /// the master.
  /// </summary>
  [System.NonSerialized]
  public int legIdx = -1;
  GroundColliderManager.RigidBodyGroundData groundData;

  // debug custom logging
  MLAgents.IAgentObserver observie;
  BugObservationsScriptableObject.ObservationLogger logger;
  [ContextMenu("Dump Observation Log")]
  public void DumpObservationLog() {
    logger.DumpLog();
  }

  public void Validate() {
    if (rewardComponent != null) {
    }
  }

  // make sure to call the reward calculator
  public override void InitializeAgent() {
    // The rig controller comes from the master brain's object, so all legs read one shared normal
    // estimate.
    rigController = masterBrain.GetComponent<GiantBugRodLegsPhysicsRigController>();
    legMotor = GetComponent<BugLegMotor>();
    legController = GetComponent<GiantBugRodLegController>();
    GroundColliderManager.CalcedGroundDynamicsData groundData = new GroundColliderManager.CalcedGroundDynamicsData(null, true);
    this.groundData = new GroundColliderManager.RigidBodyGroundData(groundData);

    this.observie = this;
    legBrainConfig.observationsCollector.observationsGoals.InitializeObservationNamesCheck();
    legBrainConfig.observationsCollector.observationsWorld.InitializeObservationNamesCheck();
    legBrainConfig.observationsCollector.observationsPerBodyPart.InitializeObservationNamesCheck();
    // Of the four collectors, only observationsPerRodLeg is optional and null-checked.
    if (legBrainConfig.observationsCollector.observationsPerRodLeg != null) {
      legBrainConfig.observationsCollector.observationsPerRodLeg.InitializeObservationNamesCheck();
    }

    if (rewardComponent != null) {
      rewardComponent.Init();
    }

    // Each leg agent owns its frame, which holds default values until the first
    // CollectObservations.
    baseFrame = new BugRodLegInertialReferenceFrame();
  }
  public void InitAfterMaster(int legIdx) {
    this.legIdx = legIdx;
  }

  // normalize before adding to the observation vector, this keeps it in check for NN
  public override void CollectObservations() {
    // Every frame-keyed lookup uses the master's counter, so this leg's data lines up with the
    // master's data for the same step.
    int frame = masterBrain.stepTracker.frameCounter;
    BugCrawlerAgentPerBrainData perBrainData = masterBrain.currentBrainData;
    InertialReferenceFrame baseFrameData = perBrainData.GetBaseFrame(frame);

    GiantBugRodLegController legController = GetComponent<GiantBugRodLegController>();
    ObservationsDataSO.ObservationData data = legBrainConfig.observationsCollector.observationsData.data;
    PoweredRagdollProfileSO poweredRagdollSO = legBrainConfig.poweredRagdollProfiles;

    // Get torso params
    Vector3 footNormalUp_wld = rigController.GetGroundNormalFromFeet_wld(frame);
    // defaultHeight was measured along gravity up in Init but is applied here along the current
    // foot normal; with normal (0,1,0) and height 2, the pivot sits 2 units straight below the
    // root pivot.
    Vector3 torsoPivotPosition_wld = legController.rootPivot.position - footNormalUp_wld * legController.defaultHeight;
    Vector3 torsoForwardDir_WLD = Vector3.ProjectOnPlane(legController.rootPivot.transform.forward, footNormalUp_wld);
    // Rotation taking the foot-plane normal onto gravity up. Applying it to the flattened
    // forward and zeroing y gives a yaw-only heading. Combined, the two give a ground-aligned
    // frame.
    Quaternion footPlaneUp2gravUp_wld = Quaternion.FromToRotation(footNormalUp_wld, Gravity.up);
    // On flat ground the normal (0,1,0) makes the tilt the identity, so a forward of (0,0,1)
    // passes through unchanged and the base frame is world space moved to the pivot.
    Vector3 frameForward_gravUpPlane = footPlaneUp2gravUp_wld * torsoForwardDir_WLD;
    frameForward_gravUpPlane.y = 0f;
    Quaternion baseFrameRot_au = Quaternion.LookRotation(frameForward_gravUpPlane, Vector3.up);
    baseFrame.SetFrame(footPlaneUp2gravUp_wld, baseFrameRot_au, footNormalUp_wld, torsoPivotPosition_wld, frame);

    Vector3 goalRodLegForce_wld;
    Vector3 goalRodLegTorque_wld;
    // The master supplies goals in world space, and they are re-expressed in the base frame so
    // they no longer depend on the bug's heading or slope.
    masterBrain.GetRawNNOutForceAndTorqueForLeg_wld(legIdx, out goalRodLegForce_wld, out goalRodLegTorque_wld, frame);

    // goal
    legBrainConfig.observationsCollector.observationsGoals.GetObs("goalRodLegForce_BaseFrm").SetVector3Value(baseFrame.TrnsWldDir2BaseFrmDir(goalRodLegForce_wld, frame), frame);
    legBrainConfig.observationsCollector.observationsGoals.GetObs("goalRodLegTorque_BaseFrm").SetVector3Value(baseFrame.TrnsWldDir2BaseFrmDir(goalRodLegTorque_wld, frame), frame);

    // Collect body part position values
    for (int bpIdx = 0; bpIdx < legMotor.bodyParts.Length; bpIdx++) {
      ReferenceBodyPartMass.Role[] emptyArray = new ReferenceBodyPartMass.Role[0];
      // Velocity conversion uses the master brain's base frame, not the frame this leg just built.
      CollectPoseObservationBodyPartPose(emptyArray, legBrainConfig.observationsCollector.observationsPerBodyPart,
        masterBrain.currentBrainData.baseFrm,
        legMotor.bodyParts[bpIdx],
        data.ObsMaxLimbAngularVelocity2,
        data.ObsMaxSpeed,
        poweredRagdollSO.articulatedBodySettings.maxRotSpringStrength,
        frame);
    }
  }

  public void CollectPoseObservationBodyPartPose(ReferenceBodyPartMass.Role[] bodyPartsWeDoRaycastsFor, BugObservationsScriptableObject observationsPerBodyPart,
                                          InertialReferenceFrame masterGroundFrm,
                                          MultiBodyBodyPartMass bp, float maxLimbAngVelo, float maxExpectedSpeed, float maxExpectedSpringStr, int frm) {
    // The first part's joint connects to the upper leg body, whose motion serves as the reference
    // the leg parts are measured against.
    Rigidbody upperLegRb = legMotor.bodyParts[0].myJoint.connectedBody;

    // centerOfMass is in local space, so TransformPoint moves it to world space; the vector runs
    // from that point to the root pivot.
    Vector3 centerOfMassWldV = legController.rootPivot.position - upperLegRb.transform.TransformPoint(upperLegRb.centerOfMass);
    // Linear velocity plus angular velocity crossed with the offset gives the velocity of the
    // root-pivot point carried by the upper leg; for example, zero linear velocity, angular
    // (0,1,0) and offset (1,0,0) give (0,0,-1).
    Vector3 COM_vel_wld = upperLegRb.velocity + Vector3.Cross(upperLegRb.angularVelocity, centerOfMassWldV);
    Vector3 COM_angularVelo_wld = upperLegRb.angularVelocity;

    Rigidbody rb = bp.myRigidbody;
    // Position and rotation are given relative to the root pivot and are not scaled, unlike the
    // velocities.
    Vector3 rbPosLocal_int = legController.rootPivot.InverseTransformPoint(rb.position);
    Quaternion rbRotLocal_int = (Quaternion.Inverse(legController.rootPivot.rotation) * bp.myRigidbody.rotation);
    // The rigidbody's name prefixes the logged entries so that parts sharing the same observation
    // names stay apart.
    string prefix = rb.name + ".";

    observationsPerBodyPart.GetObs("touchingGround").SetFloatValue(bp.myGroundContact.touchingGround ? 1 : 0, frm);

    // The velocity is converted by the ground frame, reduced by the pivot velocity, rotated into
    // the pivot's axes and divided by the expected maximum; a relative speed of 3 with ObsMaxSpeed
    // 6 gives 0.5.
    observationsPerBodyPart.GetObs("rbVelocity_hipFrm").SetVector3Value(legController.rootPivot.InverseTransformDirection(masterGroundFrm.TrnsVel_Wld2Grnd(rb.velocity, frm) - COM_vel_wld) / maxExpectedSpeed, frm);
    observationsPerBodyPart.GetObs("rbAngularVelocity_hipFrm").SetVector3Value(legController.rootPivot.InverseTransformDirection(rb.angularVelocity - COM_angularVelo_wld) / maxLimbAngVelo, frm);

    observationsPerBodyPart.GetObs("pos_hipFrm").SetVector3Value(rbPosLocal_int, frm);
    observationsPerBodyPart.GetObs("rot_hipFrm").SetQuatValue(rbRotLocal_int, frm);
    // Dividing by the profile's maximum spring strength gives 1 when the motor runs at full
    // strength.
    observationsPerBodyPart.GetObs("motorStrength").SetFloatValue(bp.currentRotSpringStrength / maxExpectedSpringStr, frm);

    // Log observations to observation logger.
    if (observationsPerBodyPart.ExistsAndUses("touchingGround")) {
      observationsPerBodyPart.GetObs("touchingGround").SetOnAgent(observie, frm, logger, prefix);
    }
    if (observationsPerBodyPart.ExistsAndUses("rbVelocity_hipFrm")) {
      observationsPerBodyPart.GetObs("rbVelocity_hipFrm").SetOnAgent(observie, frm, logger, prefix);
    }
    if (observationsPerBodyPart.ExistsAndUses("rbAngularVelocity_hipFrm")) {
      observationsPerBodyPart.GetObs("rbAngularVelocity_hipFrm").SetOnAgent(observie, frm, logger, prefix);
    }
    if (observationsPerBodyPart.ExistsAndUses("pos_hipFrm")) {
      observationsPerBodyPart.GetObs("pos_hipFrm").SetOnAgent(observie, frm, logger, prefix);
    }
    if (observationsPerBodyPart.ExistsAndUses("rot_hipFrm")) {
      observationsPerBodyPart.GetObs("rot_hipFrm").SetOnAgent(observie, frm, logger, prefix);
    }
    if (observationsPerBodyPart.ExistsAndUses("motorStrength")) {
      observationsPerBodyPart.GetObs("motorStrength").SetOnAgent(observie, frm, logger, prefix);
    }

    // Record our observations have been seen on the observations scriptable object.
    if (observationsPerBodyPart.ExistsAndUses("touchingGround")) {
      observationsPerBodyPart.obsUsedObservationNames.Add("touchingGround");
    }
    if (observationsPerBodyPart.ExistsAndUses("rbVelocity_hipFrm")) {
      observationsPerBodyPart.obsUsedObservationNames.Add("rbVelocity_hipFrm");
    }
    if (observationsPerBodyPart.ExistsAndUses("rbAngularVelocity_hipFrm")) {
      observationsPerBodyPart.obsUsedObservationNames.Add("rbAngularVelocity_hipFrm");
    }
    if (observationsPerBodyPart.ExistsAndUses("pos_hipFrm")) {
      observationsPerBodyPart.obsUsedObservationNames.Add("pos_hipFrm");
    }
    if (observationsPerBodyPart.ExistsAndUses("rot_hipFrm")) {
      observationsPerBodyPart.obsUsedObservationNames.Add("rot_hipFrm");
    }
    if (observationsPerBodyPart.ExistsAndUses("motorStrength")) {
      observationsPerBodyPart.obsUsedObservationNames.Add("motorStrength");
    }
  }

  public override void AgentAction(float[] vectorAction, string textAction) {
    // The episode ends whenever the master is done, and reward is still applied on that same step.
    if (masterBrain.isDone) {
      Done();
    }

    if (rewardComponent != null) {
      rewardComponent.CalculateAndApplyRewardToAgent();
    }
  }

  public override void AgentReset() {

  }

  public override void AgentOnDone() {

  }

  void OnDrawGizmos() {
    // The frame is null until InitializeAgent has run, for example in the editor.
    if (baseFrame != null) {
      baseFrame.DrawGizmos();
    }
  }
}
