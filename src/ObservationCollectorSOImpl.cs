/*
 * Gathers one agent's observations for each step in a fixed order: goal values, world values
 * (center-of-mass motion, heading and ground raycasts), hip-frame gravity and forward,
 * per-body-part pose, effectors, rod legs, and optional pose-duration values. Each value is first
 * written into a named slot of an observation asset. It is then handed to the observer, either
 * through SetOnAgent when that slot's useMe flag is set or through the asset's AssignObsToAgent.
 * Init must run before any collection, because it caches the brain data, shared references, step
 * tracker and observer, and builds the ground raycaster and the role set. MyCollectObservations
 * drives each step and passes one frame number to every frame transform. The names of enabled
 * slots are recorded so that VerifyAllConfigObsWereUsed can check them at the end.
 */
using System.Collections.Generic;
using System.Linq;
using MLAgents;
using UnityEngine;

/// <summary>
/// Serializable, so Unity keeps the public asset references and provider fields below when this
/// collector is embedded in a serialized object.
/// </summary>
[System.Serializable]
public class ObservationCollectorSOImpl : IObservationCollector
{

    /// <summary>
    /// Goal slots, filled by CollectGoalObservations and handed over as a group through
    /// AssignObsToAgent.
    /// </summary>
    public BugObservationsScriptableObject observationsGoals;
    /// <summary>
    /// World slots, filled by CollectWorldObservations and by the three-ray ground caster, and
    /// handed over as a group.
    /// </summary>
    public BugObservationsScriptableObject observationsWorld;
    /// <summary>
    /// Per-body-part slots. The same names are overwritten for each body part and effector, and
    /// each is pushed immediately after it is set, so one slot name can produce several entries in
    /// a single step.
    /// </summary>
    public BugObservationsScriptableObject observationsPerBodyPart;
    /// <summary>
    /// Overwritten in Init from the brain config. When it is null, MyCollectObservations skips
    /// rod-leg collection entirely.
    /// </summary>
    public BugObservationsScriptableObject observationsPerRodLeg;
    /// <summary>
    /// Source asset for obsData. Its scaling limits, such as ObsMaxSpeed, divide raw values before
    /// they are observed.
    /// </summary>
    public ObservationsDataSO observationsData;

    /// <summary>
    /// Scaling limits read from observationsData in Init and used as divisors and ranges throughout
    /// collection.
    /// </summary>
    [HideInInspector]
    public ObservationsDataSO.ObservationData obsData;
    /// <summary>
    /// Per-brain state: goals, base frame and brain config. Set in Init and read on every
    /// collection.
    /// </summary>
    protected BugCrawlerAgentPerBrainData perBrainData;
    /// <summary>
    /// References shared across brains: the bug controller and the reference model that supplies
    /// body-part masses and effectors.
    /// </summary>
    protected BugCrawlerAgentSharedReferences sharedData;
    /// <summary>
    /// Supplies frameCounter, which is the frame number that MyCollectObservations passes down the
    /// whole chain.
    /// </summary>
    protected LifecycleTracker stepTracker;

    /// <summary>
    /// Receiver of every pushed value. The order of pushes defines the layout of the observation
    /// vector.
    /// </summary>
    protected MLAgents.IAgentObserver observie;

    /// <summary>
    /// Built in Init from the capsule height. Performs the three ground rays for each world
    /// collection and keeps the last measured normal.
    /// </summary>
    protected GetHeightFromGroundAndNormalThreeRaycasts groundRaycasterTriple;
    /// <summary>
    /// Replaced with a fresh instance at the end of Init. Its cursor is reset at the start of each
    /// MyCollectObservations.
    /// </summary>
    public BugObservationsScriptableObject.ObservationLogger logger;

    /// <summary>
    /// Set to true by Init.
    /// </summary>
    protected bool _initialized = false;

    /// <summary>
    /// Optional. PreMyCollectObservations calls it only when one has been assigned through
    /// SetIsStandingCalculator.
    /// </summary>
    protected IsStandingCalculator isStandingCalculator;
    /// <summary>
    /// Dereferenced whenever the howLongHaveWeHeldThisPose slot is enabled, so it must be assigned
    /// through SetPoseDurationCalculator before such a collection.
    /// </summary>
    protected PoseDurationCalculator poseDurationCalculator;
    /// <summary>
    /// Frame number of the most recent MyCollectObservations call.
    /// </summary>
    public int _frameCollectedObs;

    /// <summary>
    /// Invoked on every CollectWorldObservations call with no null check, so it must be assigned
    /// before collection. Returns a world direction that is turned into the base frame.
    /// </summary>
    public Vector3Provider providerHeading_wld = null;
    /// <summary>
    /// Invoked only when the world asset has a groundNormalFromFootRaycasts slot.
    /// </summary>
    public Vector3Provider providerGroundNormalFromFootRaycasts_wld = null;
    /// <summary>
    /// Invoked only when the world asset has a heightFromFootCentroid slot.
    /// </summary>
    public FloatProvider providerHeightFromFootCentroid = null;

    /// <summary>
    /// Roles whose body parts get pose observations. Filled once in Init; being a set, duplicate
    /// roles in the config collapse to one entry.
    /// </summary>
    protected HashSet<ReferenceBodyPartMass.Role> rolesWeCollectBodyPartObsFor;

    /// <summary>
    /// Turned on after the first editor comparison, so the comparison happens at most once per
    /// collector.
    /// </summary>
    bool didOnceCompareObsLog;

    /// <summary>
    /// Must be called before any collection method. It stores its arguments, rebuilds the role set
    /// and raycaster from the brain config, prepares each asset's name check, and creates a new
    /// logger. Calling it again replaces all of these.
    /// </summary>
    public virtual void Init(BugCrawlerAgentPerBrainData a, BugCrawlerAgentSharedReferences sd, LifecycleTracker st, IAgentObserver obs)
    {
        _initialized = true;
        perBrainData = a;
        sharedData = sd;
        stepTracker = st;
        observie = obs;
        BrainConfigurationSO brainConfig = a.brainConfig;
        // Replaces any inspector value with the brain config's rod-leg asset, which may be null.
        observationsPerRodLeg = perBrainData.brainConfig.observationsCollector.observationsPerRodLeg;

        // Reads the scaling limits from this collector's own observationsData asset.
        obsData = observationsData.data;

        // The raycaster instead takes its dimensions from the brain config's observations data,
        // which may be a different asset from observationsData.
        groundRaycasterTriple = new GetHeightFromGroundAndNormalThreeRaycasts(a.brainConfig.observationsCollector.observationsData.data);

        ReferenceBodyPartMass.Role[] roles = brainConfig.observationsCollector.bodyPartsWeCollectObsFor;
        // A new set on every Init, so roles from an earlier Init do not carry over.
        rolesWeCollectBodyPartObsFor = new();
        for (int i = 0; i < roles.Length; i++)
        {
            rolesWeCollectBodyPartObsFor.Add(roles[i]);
        }
        // An empty role list means every role is collected. For example, a config with no roles
        // gets all Role values except Unknown.
        if (roles.Length == 0)
        {
            Debug.Log("Adding observations for all roles because list had none listed");
            foreach (ReferenceBodyPartMass.Role role in System.Enum.GetValues(typeof(ReferenceBodyPartMass.Role)))
            {
                // Unknown is never added, so body parts with that role get no pose observations in
                // the fallback case.
                if (role == ReferenceBodyPartMass.Role.Unknown) continue;
                rolesWeCollectBodyPartObsFor.Add(role);
            }
        }


        ///////////////CHECK OBSERVATIONS///////////////////

        int targetDetectorVisualObsCount = 0;
        // Counts enabled VisualGroundHeightField entries across the goal, world and per-body-part
        // assets. The rod-leg asset is not included.
        foreach (BugObservationsScriptableObject.Observation ob in observationsGoals.obs)
        {
            if (ob.dataType == BugObservationsScriptableObject.DataType.VisualGroundHeightField && ob.useMe)
            {
                targetDetectorVisualObsCount++;
            }
        }
        foreach (BugObservationsScriptableObject.Observation ob in observationsWorld.obs)
        {
            if (ob.dataType == BugObservationsScriptableObject.DataType.VisualGroundHeightField && ob.useMe)
            {
                targetDetectorVisualObsCount++;
            }
        }
        foreach (BugObservationsScriptableObject.Observation ob in observationsPerBodyPart.obs)
        {
            if (ob.dataType == BugObservationsScriptableObject.DataType.VisualGroundHeightField && ob.useMe)
            {
                targetDetectorVisualObsCount++;
            }
        }

        // Each asset prepares its used-name tracking here. The names added during collection are
        // later checked by VerifyAllConfigObsWereUsed.
        observationsGoals.InitializeObservationNamesCheck();
        observationsWorld.InitializeObservationNamesCheck();
        observationsPerBodyPart.InitializeObservationNamesCheck();
        // The rod-leg asset is optional, so its name check is prepared only when the brain config
        // provides one.
        if (observationsPerRodLeg != null)
        {
            observationsPerRodLeg.InitializeObservationNamesCheck();
        }

        // A fresh logger per Init. MyCollectObservations resets its cursor rather than replacing
        // it.
        logger = new BugObservationsScriptableObject.ObservationLogger();
    }

    /// <summary>
    /// Hook for when this collector's brain becomes active. It does nothing here, and subclasses
    /// may override it.
    /// </summary>
    public virtual void OnTransitionedToMe(BugCrawlerAgentPerBrainData fromMe)
    {
    }

    /// <summary>
    /// Hook for when this collector's brain stops being active. It does nothing here.
    /// </summary>
    public virtual void OnTransitionedFromMe()
    {
    }

    ///<summary>Per body part observation.</summary>
    public static void CollectPoseObservationBodyPartPose(
                                                ReferenceBodyPartMass.Role[] bodyPartsWeDoRaycastsFor,
                                                BugObservationsScriptableObject observationsPerBodyPart,
                                                Transform hipFrmTrans,
                                                InertialReferenceFrame grndFrm,
                                                MultiBodyBodyPartMass bp,
                                                Vector3 velCOMGroundRel_wld,
                                                Vector3 angVelCOM_wld,
                                                float maxLimbAngVelo,
                                                float maxExpectedSpeed,
                                                float maxExpectedSpringStr,
                                                IAgentObserver observie,
                                                BugObservationsScriptableObject.ObservationLogger logger,
                                                int frm)
    {
        // Works in three passes: compute values into slots, push the enabled slots in a fixed
        // order, then record the enabled names. Values are set even for disabled slots.
        BugBodyPart bbp = bp.myBodyPart;
        Rigidbody rb = bbp.rb;
        // The rigidbody position is expressed in the hips transform's local space, so any scale on
        // the hips transform affects it. It is not divided by any limit.
        Vector3 posFrmHipFrm_wld = hipFrmTrans.InverseTransformPoint(rb.position);

        // Hip-relative rotation. Multiplying by the inverse of the hips rotation gives the part's
        // orientation as seen from the hips.
        Quaternion rotHipFrmFromBp_wld = Quaternion.Inverse(hipFrmTrans.rotation) * bbp.rb.rotation;

        // Raycast ground values are produced only for roles listed in bodyPartsWeDoRaycastsFor.
        bool doingRaycast = _IsBodyPartWeAreDoingRaycastFor(bp.role, bodyPartsWeDoRaycastsFor);
        ///////////////////////////////////

        string dbgLog = ((Object)bbp.rb).name + ".";


        // Ground contact is encoded as exactly 1 or 0.
        observationsPerBodyPart.GetObs("touchingGround").SetFloatValue(bbp.groundContact.touchingGround ? 1f : 0f, frm);

        // The part's velocity is taken relative to the ground frame, then the center-of-mass
        // velocity is subtracted, and the result is expressed in hips axes. For example, a part at
        // 3 units/s with the center of mass at 1 unit/s in the same direction, with a maximum of
        // 10, gives 0.2 along that axis.
        Vector3 rbVel_hipFrm = hipFrmTrans.InverseTransformDirection(grndFrm.TrnsVel_Wld2Grnd(rb.velocity, frm) - velCOMGroundRel_wld);
        observationsPerBodyPart.GetObs("rbVelocity_hipFrm").SetVector3Value(rbVel_hipFrm / maxExpectedSpeed, frm);

        // Angular velocity relative to the center of mass's angular velocity, in hips axes,
        // divided by the limb limit chosen by the caller from the brain version.
        Vector3 rbAVelHipFrm = hipFrmTrans.InverseTransformDirection(rb.angularVelocity - angVelCOM_wld);
        observationsPerBodyPart.GetObs("rbAngularVelocity_hipFrm").SetVector3Value(rbAVelHipFrm / maxLimbAngVelo, frm);

        observationsPerBodyPart.GetObs("pos_hipFrm").SetVector3Value(posFrmHipFrm_wld, frm);

        observationsPerBodyPart.GetObs("rot_hipFrm").SetQuatValue(rotHipFrmFromBp_wld, frm);

        // Ratio of the current spring strength to the configured maximum. For example, 500 against
        // 1000 gives 0.5.
        observationsPerBodyPart.GetObs("motorStrength").SetFloatValue(bp.currentRotSpringStrength / maxExpectedSpringStr, frm);


        // Ground queries for this part go through the base frame's effector-ground lookup, and
        // only for raycast roles.
        if (doingRaycast)
        {
            GroundColliderManager.EffectorGround groundInfoFromBodyPart = grndFrm.GetEffectorGroundForBodyPart(bp, frm);
            if (observationsPerBodyPart.GetObs("raycastBP_HeightFromGround").useMe)
            {
                observationsPerBodyPart.GetObs("raycastBP_HeightFromGround").SetFloatValue(groundInfoFromBodyPart.HeightAboveGround, frm);
            }
            if (observationsPerBodyPart.GetObs("raycastBP_GroundNormal_BaseFrm").useMe)
            {
                observationsPerBodyPart.GetObs("raycastBP_GroundNormal_BaseFrm").SetVector3Value(grndFrm.TrnsWldDir2BaseFrmDir(groundInfoFromBodyPart.hitNormal, frm), frm);
            }
            if (observationsPerBodyPart.GetObs("raycastBP_apparentGravityUp_BaseFrm").useMe)
            {
                observationsPerBodyPart.GetObs("raycastBP_apparentGravityUp_BaseFrm").SetVector3Value(grndFrm.TrnsWldDir2BaseFrmDir(-groundInfoFromBodyPart.bestGroundData.dynamicsData.groundApparentGravityDir_wld, frm), frm);
            }
            // Height of the ground hit point above the base-frame pivot, measured along the base
            // frame's vertical axis.
            if (observationsPerBodyPart.GetObs("raycastBP_BodyPartLandDeltaFromFlatPlane").useMe)
            {
                observationsPerBodyPart.GetObs("raycastBP_BodyPartLandDeltaFromFlatPlane").SetFloatValue(grndFrm.TrnsWldDir2BaseFrmDir(groundInfoFromBodyPart.hitPoint_wld - grndFrm.GetBaseFramePivot_wld(frm), frm).y, frm);
            }
        }

        // The order of these pushes sets where each value sits in the observation vector.
        // Reordering them changes the layout the trained model expects.
        if (observationsPerBodyPart.GetObs("touchingGround").useMe)
        {
            observationsPerBodyPart.GetObs("touchingGround").SetOnAgent(observie, frm, logger, dbgLog);
        }
        if (observationsPerBodyPart.GetObs("rbVelocity_hipFrm").useMe)
        {
            observationsPerBodyPart.GetObs("rbVelocity_hipFrm").SetOnAgent(observie, frm, logger, dbgLog);
        }
        if (observationsPerBodyPart.GetObs("rbAngularVelocity_hipFrm").useMe)
        {
            observationsPerBodyPart.GetObs("rbAngularVelocity_hipFrm").SetOnAgent(observie, frm, logger, dbgLog);
        }

        // For the hips, position and rotation in its own frame would be zero and identity. Those
        // slots and the motor strength slot are therefore not pushed, so the hips contribute fewer
        // values than other parts.
        if (((Component)bbp.rb).transform != hipFrmTrans)
        {
            if (observationsPerBodyPart.GetObs("pos_hipFrm").useMe)
            {
                observationsPerBodyPart.GetObs("pos_hipFrm").SetOnAgent(observie, frm, logger, dbgLog);
            }
            if (observationsPerBodyPart.GetObs("rot_hipFrm").useMe)
            {
                observationsPerBodyPart.GetObs("rot_hipFrm").SetOnAgent(observie, frm, logger, dbgLog);
            }
            if (observationsPerBodyPart.GetObs("motorStrength").useMe)
            {
                observationsPerBodyPart.GetObs("motorStrength").SetOnAgent(observie, frm, logger, dbgLog);
            }
        }

        // Raycast values are pushed only for raycast roles, using the same gate as when they were
        // computed above.
        if (doingRaycast)
        {
            if (observationsPerBodyPart.GetObs("raycastBP_HeightFromGround").useMe)
            {
                observationsPerBodyPart.GetObs("raycastBP_HeightFromGround").SetOnAgent(observie, frm, logger, dbgLog);
            }
            if (observationsPerBodyPart.GetObs("raycastBP_GroundNormal_BaseFrm").useMe)
            {
                observationsPerBodyPart.GetObs("raycastBP_GroundNormal_BaseFrm").SetOnAgent(observie, frm, logger, dbgLog);
            }
            if (observationsPerBodyPart.GetObs("raycastBP_apparentGravityUp_BaseFrm").useMe)
            {
                observationsPerBodyPart.GetObs("raycastBP_apparentGravityUp_BaseFrm").SetOnAgent(observie, frm, logger, dbgLog);
            }
            if (observationsPerBodyPart.GetObs("raycastBP_BodyPartLandDeltaFromFlatPlane").useMe)
            {
                observationsPerBodyPart.GetObs("raycastBP_BodyPartLandDeltaFromFlatPlane").SetOnAgent(observie, frm, logger, dbgLog);
            }
        }


        // Names are recorded whenever a slot is enabled, even when this particular part skipped
        // the push. This lets the asset-level check count the slot as used.
        if (observationsPerBodyPart.GetObs("touchingGround").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("touchingGround");
        }
        if (observationsPerBodyPart.GetObs("rbVelocity_hipFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("rbVelocity_hipFrm");
        }
        if (observationsPerBodyPart.GetObs("rbAngularVelocity_hipFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("rbAngularVelocity_hipFrm");
        }
        if (observationsPerBodyPart.GetObs("pos_hipFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("pos_hipFrm");
        }
        if (observationsPerBodyPart.GetObs("rot_hipFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("rot_hipFrm");
        }
        if (observationsPerBodyPart.GetObs("motorStrength").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("motorStrength");
        }

        if (observationsPerBodyPart.GetObs("raycastBP_HeightFromGround").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("raycastBP_HeightFromGround");
        }
        if (observationsPerBodyPart.GetObs("raycastBP_GroundNormal_BaseFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("raycastBP_GroundNormal_BaseFrm");
        }
        if (observationsPerBodyPart.GetObs("raycastBP_apparentGravityUp_BaseFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("raycastBP_apparentGravityUp_BaseFrm");
        }
        if (observationsPerBodyPart.GetObs("raycastBP_BodyPartLandDeltaFromFlatPlane").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("raycastBP_BodyPartLandDeltaFromFlatPlane");
        }
    }



    /// <summary>
    /// Linear scan over the role array. An empty array returns false, so no part gets raycast
    /// observations.
    /// </summary>
    static bool _IsBodyPartWeAreDoingRaycastFor(ReferenceBodyPartMass.Role bpRole, ReferenceBodyPartMass.Role[] roles)
    {
        for (int i = 0; i < roles.Length; i++)
        {
            if (bpRole == roles[i])
            {
                return true;
            }
        }
        return false;
    }

    ///<summary>Per body part observation. Only includes things, like, what the
    /// hips position is relative to other parts.
    /// Not meant to include things like, what is the angular velocity of the hips.
    /// But more like, the arms position relative to the hips Local position (rigidbodyHelper.transform.localPosition)</summary>
    protected virtual void CollectEffectorObservationBodyPartInBaseFrame(
                                                        InertialReferenceFrame groundFrm,
                                                        Vector3 baseFramePivotDEPR,
                                                        Quaternion baseFrame2WldRotDEPR,
                                                        ObservationEffectorBodyPart bp,
                                                        int frm)
    {

        // Prefix that tags this effector's entries in the logger.
        string dbgLog = ((Object)bp).name + ".";

        // derivatives
        Vector3 effectorPos_BaseFrm = TransformUtils.InverseTransformPointWld2Local(baseFramePivotDEPR, baseFrame2WldRotDEPR, bp.transform.position);

        // Effector position in the base frame for this frame, divided by ObsMaxModelDim. For
        // example, 0.5 units forward with a maximum dimension of 2 gives 0.25.
        Vector3 fltFramePos = groundFrm.TrnsWldPoint2BaseFrmPoint(bp.transform.position, frm);
        observationsPerBodyPart.GetObs("effectorPos_baseFrm").SetVector3Value(fltFramePos / obsData.ObsMaxModelDim, frm);

        if (observationsPerBodyPart.GetObs("effectorPos_baseFrm").useMe)
        {
            observationsPerBodyPart.GetObs("effectorPos_baseFrm").SetOnAgent(observie, frm, logger, dbgLog);
        }
        ///////////////////////


        // optional derivatives
        if (bp.includeRotation)
        {
            Quaternion rotRelBaseFwld = TransformUtils.Get_A_RotIn_B_Frm(bp.transform.rotation, baseFrame2WldRotDEPR);
            // Effector rotation in the base frame, pushed as a quaternion without scaling.
            Quaternion fltFrameRel = groundFrm.TrnsWldRot2BaseFrmRot(bp.transform.rotation, frm);
            observationsPerBodyPart.GetObs("effectorRot_baseFrm").SetQuatValue(fltFrameRel, frm);

            if (observationsPerBodyPart.GetObs("effectorRot_baseFrm").useMe)
            {
                observationsPerBodyPart.GetObs("effectorRot_baseFrm").SetOnAgent(observie, frm, logger, dbgLog);
            }
        }

        if (bp.includeVelocity)
        {
            Vector3 veloRelGround_wld = TransformUtils.InverseTransformDirectionWld2Local(baseFrame2WldRotDEPR, groundFrm.TrnsVel_Wld2Grnd(bp.rb.velocity, stepTracker.frameCounter));
            // Ground-relative velocity, turned into base-frame axes. It uses
            // stepTracker.frameCounter, which matches frm when called from MyCollectObservations.
            Vector3 veloRelGroun_GroundFrame = groundFrm.TrnsWldDir2BaseFrmDir(groundFrm.TrnsVel_Wld2Grnd(bp.rb.velocity, stepTracker.frameCounter), stepTracker.frameCounter);
            // Divided by ObsMaxSpeed, the same speed limit used by the world and goal speeds.
            observationsPerBodyPart.GetObs("effectorVel_BaseFrm").SetVector3Value(veloRelGroun_GroundFrame / obsData.ObsMaxSpeed, frm);

            if (observationsPerBodyPart.GetObs("effectorVel_BaseFrm").useMe)
            {
                observationsPerBodyPart.GetObs("effectorVel_BaseFrm").SetOnAgent(observie, frm, logger, dbgLog);
            }
        }

        // Names are recorded from useMe alone, even for effectors that exclude rotation or
        // velocity.
        if (observationsPerBodyPart.GetObs("effectorPos_baseFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("effectorPos_baseFrm");
        }
        if (observationsPerBodyPart.GetObs("effectorRot_baseFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("effectorRot_baseFrm");
        }
        if (observationsPerBodyPart.GetObs("effectorVel_BaseFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("effectorVel_BaseFrm");
        }
    }

    /// <summary>
    /// Each leg must carry a GiantBugRodLegController and at least one body part with a joint.
    /// Values are set into the rod-leg slots and then pushed in the fixed order further down.
    /// </summary>
    public virtual void CollectRodLegPerLegObservations(InertialReferenceFrame groundFrame, BugLegMotor jumpLeg, int frm)
    {
        GiantBugRodLegController ctrler = jumpLeg.GetComponent<GiantBugRodLegController>();

        // The attach point is the first body part's joint anchor, turned into world space through
        // the leg's transform.
        Vector3 whereAttached_wld = jumpLeg.transform.TransformPoint(jumpLeg.bodyParts[0].myJoint.anchor);
        observationsPerRodLeg.GetObs("rodLegWhereAttached_BaseFrm").SetVector3Value(groundFrame.TrnsWldPoint2BaseFrmPoint(whereAttached_wld, frm), frm);

        //rodLegIsGrounded
        float isGrounded = ctrler.isGrounded ? 1f : 0f;
        observationsPerRodLeg.GetObs("rodLegIsGrounded").SetFloatValue(isGrounded, frm);


        // Raw joint reaction force and torque of the leg's first body part, in world space.
        Vector3 rawForce = jumpLeg.bodyParts[0].myJoint.currentForce;
        Vector3 rawTorque = jumpLeg.bodyParts[0].myJoint.currentTorque;
        Vector3 com = sharedData.referenceModelCompare.GetCenterOfMassPos_wldFrm(frm);
        // The joint force is evaluated relative to the center of mass from the reference model.
        // The torque output is then added to the joint's own torque before it goes into the torque
        // slot.
        PhysicsUtils.GetForceAndTorqueAtPosition(com, whereAttached_wld, rawForce, out Vector3 rodLegForaceInLineWithCOM, out Vector3 torqueAboutCOM);
        observationsPerRodLeg.GetObs("rodLegForce_BaseFrm").SetVector3Value(groundFrame.TrnsWldDir2BaseFrmDir(rodLegForaceInLineWithCOM, frm), frm);
        observationsPerRodLeg.GetObs("rodLegTorque_BaseFrm").SetVector3Value(groundFrame.TrnsWldDir2BaseFrmDir(torqueAboutCOM + rawTorque, frm), frm);

        Vector3 footPos = jumpLeg.GetFoot().transform.position;
        observationsPerRodLeg.GetObs("rodLegFootPos_BaseFrm").SetVector3Value(groundFrame.TrnsWldPoint2BaseFrmPoint(footPos, frm), frm);

        // This slot always receives zero.
        observationsPerRodLeg.GetObs("rodLegFootPosMotorStrength").SetFloatValue(0, frm);

        // Debug copies of the world-space values are written onto the leg controller so they can
        // be inspected there.
        ctrler.db_obs_com_wld = com;
        ctrler.db_obs_whereAttached_wld = whereAttached_wld;
        ctrler.db_obs_forceRaw_wld = rawForce;
        ctrler.db_obs_forceInLineWithCOM_wld = rodLegForaceInLineWithCOM;
        ctrler.db_obs_torqueAboutCOM_wld = torqueAboutCOM + rawTorque;
        ctrler.db_obs_footPos_wld = jumpLeg.GetFoot().transform.position;

        ////////// COLLECT

        string dbgLog = ((Object)jumpLeg).name + ".";
        // The push order here fixes the rod-leg values' positions in the observation vector for
        // each leg.
        if (observationsPerRodLeg.GetObs("rodLegWhereAttached_BaseFrm").useMe)
        {
            observationsPerRodLeg.GetObs("rodLegWhereAttached_BaseFrm").SetOnAgent(observie, frm, logger, dbgLog);
        }
        if (observationsPerRodLeg.GetObs("rodLegIsGrounded").useMe)
        {
            observationsPerRodLeg.GetObs("rodLegIsGrounded").SetOnAgent(observie, frm, logger, dbgLog);
        }
        if (observationsPerRodLeg.GetObs("rodLegForce_BaseFrm").useMe)
        {
            observationsPerRodLeg.GetObs("rodLegForce_BaseFrm").SetOnAgent(observie, frm, logger, dbgLog);
        }
        if (observationsPerRodLeg.GetObs("rodLegTorque_BaseFrm").useMe)
        {
            observationsPerRodLeg.GetObs("rodLegTorque_BaseFrm").SetOnAgent(observie, frm, logger, dbgLog);
        }
        if (observationsPerRodLeg.GetObs("rodLegFootPos_BaseFrm").useMe)
        {
            observationsPerRodLeg.GetObs("rodLegFootPos_BaseFrm").SetOnAgent(observie, frm, logger, dbgLog);
        }
        if (observationsPerRodLeg.GetObs("rodLegFootPosMotorStrength").useMe)
        {
            observationsPerRodLeg.GetObs("rodLegFootPosMotorStrength").SetOnAgent(observie, frm, logger, dbgLog);
        }
    }


    ///<summary>Collects world observations: center of mass motion, heading and ground raycasts.</summary>
    public void CollectWorldObservations(
                                MapMultiBodyBaseToRefModel physicsRig,
                                InertialReferenceFrame baseFrm,
                                BugObservationsScriptableObject observationsWorld,
                                ObservationsDataSO.ObservationData obsData,
                                Vector3 bugControllerBodyFwd_wld,
                                IAgentObserver observie,
                                BugObservationsScriptableObject.ObservationLogger logger,
                                int frm)
    {

        // This block produces a unit heading in the base frame's horizontal plane, plus the full
        // center-of-mass speed used for comSpeed.
        Vector3 comHeadingVelocityBaseFrm;
        float maxCOMSpeedHeadingRelGround;
        {
            Vector3 plansarCOMVeloHeadingGrndRel_BaseFrm = baseFrm.TrnsWldDir2BaseFrmDir(baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(frm), frm);

            comHeadingVelocityBaseFrm = plansarCOMVeloHeadingGrndRel_BaseFrm;
            // Flattening removes the vertical part, but the speed on the next line uses the
            // unflattened vector. For example, (3,4,0) gives a heading of (1,0,0) and a speed of
            // 5.
            comHeadingVelocityBaseFrm.y = 0;
            maxCOMSpeedHeadingRelGround = plansarCOMVeloHeadingGrndRel_BaseFrm.magnitude;
            // Below the threshold, the body's forward direction stands in for the heading, and the
            // speed stays near zero.
            if (maxCOMSpeedHeadingRelGround < 0.000001f)
            {
                // pointless to normalize, the agent is not moving.
                // use the agent facing direction.
                comHeadingVelocityBaseFrm = baseFrm.TrnsWldDir2BaseFrmDir(bugControllerBodyFwd_wld, frm);
            }
            else
            {
                comHeadingVelocityBaseFrm.Normalize();
            }
        }

        // Center-of-mass angular velocity from the rig, turned into base-frame axes and later
        // divided by ObsMaxAngularVelocity.
        Vector3 comAngularVelocityBaseFrm = baseFrm.TrnsWldDir2BaseFrmDir(physicsRig.GetCenterOfMassAngularVelocity_wldFrm(frm), frm);
        observationsWorld.ObsExists_DEPR("heading");
        observationsWorld.ObsExists_DEPR("heightFromFootCentroid");
        observationsWorld.ObsExists_DEPR("groundNormalFromFootRaycasts");

        // Set on every call. The heading provider must therefore be assigned.
        observationsWorld.GetObs("heading").SetVector3Value(baseFrm.TrnsWldDir2BaseFrmDir(providerHeading_wld(), frm), frm);
        // Runs the three ground rays and writes heightFromGround and the deprecated ground slots
        // into the world asset before the rest are set.
        groundRaycasterTriple.DoGroundRaycastsAndAddObservations(sharedData.bugController, perBrainData, observationsWorld, frm);
        if (observationsWorld.ObsExists_DEPR("heightFromFootCentroid"))
        {
            observationsWorld.GetObs("heightFromFootCentroid").SetFloatValue(providerHeightFromFootCentroid(), frm);
        }
        if (observationsWorld.ObsExists_DEPR("groundNormalFromFootRaycasts"))
        {
            observationsWorld.GetObs("groundNormalFromFootRaycasts").SetVector3Value(baseFrm.TrnsWldDir2BaseFrmDir(providerGroundNormalFromFootRaycasts_wld(), frm), frm);
        }

        observationsWorld.GetObs("comVelocityHeadingBaseFrm").SetVector3Value(comHeadingVelocityBaseFrm, frm);
        // Maps speed from the range 0 to ObsMaxSpeed onto -1 to 1. For example, half the maximum
        // gives 0, standing still gives -1, and speeds above the maximum exceed 1.
        observationsWorld.GetObs("comSpeed").SetFloatValue(NormalizeToNegOnePosOnRange(0, obsData.ObsMaxSpeed, maxCOMSpeedHeadingRelGround), frm);
        observationsWorld.GetObs("comAngularVelocityBaseFrm").SetVector3Value(comAngularVelocityBaseFrm / obsData.ObsMaxAngularVelocity, frm);
        // Apparent gravity strength, mapped the same way between 0 and ObsMaxApparentGravity.
        observationsWorld.GetObs("apparentGravityStrength").SetFloatValue(NormalizeToNegOnePosOnRange(0, obsData.ObsMaxApparentGravity, baseFrm.GetApparentGravityStrength(frm)), frm);
        observationsWorld.GetObs("jerk").SetVector3Value(baseFrm.GetJerk_BaseFrm(frm) / 15, frm);
        _ = observationsWorld.GetObs("visualGroundHeightmap").useMe;

        // BEGIN DEPRECATED OBSERVATIONS
        if (observationsWorld.ObsExists_DEPR("hips.rotation_BaseFrm") && observationsWorld.GetObs("hips.rotation_BaseFrm").useMe)
        {
            // Deprecated slots, when present and enabled, receive constant identity or zero values
            // rather than measured data.
            observationsWorld.GetObs("hips.rotation_BaseFrm").SetQuatValue(Quaternion.identity, frm);
        }
        if (observationsWorld.ObsExists_DEPR("comVelocityBaseFrm") && observationsWorld.GetObs("comVelocityBaseFrm").useMe)
        {
            observationsWorld.GetObs("comVelocityBaseFrm").SetVector3Value(Vector3.zero, frm);
        }
        // END DEPRECATED OBSERVATIONS

        observationsWorld.AssignObsToAgent(observie, frm, logger);
    }

    /// <summary>
    /// Updates the standing calculation for the current brain. It is skipped when no calculator has
    /// been assigned.
    /// </summary>
    public virtual void PreMyCollectObservations()
    {
        if (isStandingCalculator != null)
        {
            isStandingCalculator.CalcIsStanding(perBrainData, sharedData, stepTracker);
        }
    }

    ///<summary>Collect goals based observations for the given BugAgent.</summary>
    public static void CollectGoalObservations(BugCrawlerAgentPerBrainData perBrainData, BugObservationsScriptableObject observationsGoals, ObservationsDataSO.ObservationData obsData, InertialReferenceFrame baseFrm, IAgentObserver observie, BugObservationsScriptableObject.ObservationLogger logger, int frm)
    {
        // The reference heading is normalized in world space and then turned into the base frame.
        observationsGoals.GetObs("goalReferenceHeading").SetVector3Value(baseFrm.TrnsWldDir2BaseFrmDir(perBrainData.goals.GetReferenceHeading_wld_2D().normalized, frm), frm);
        observationsGoals.GetObs("goalReferenceVelocityHeading_BaseFrm").SetVector3Value(perBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(frm), frm);
        // Desired speed uses the same -1 to 1 mapping as comSpeed, so the two are directly
        // comparable.
        observationsGoals.GetObs("goalDesiredSpeed").SetFloatValue(NormalizeToNegOnePosOnRange(0, obsData.ObsMaxSpeed, perBrainData.goals.GetgoalDesiredSpeedGrndRel()), frm);
        // Turning rate divided by ObsMaxAngularVelocity, matching the scale of the center-of-mass
        // angular velocity.
        observationsGoals.GetObs("goalTurnSpeed").SetFloatValue(perBrainData.goalData.GetTurningAngularVelocity(frm) / obsData.ObsMaxAngularVelocity, frm);

        // The head-look slots, when present, receive the constant forward and up directions.
        if (observationsGoals.ObsExists_DEPR("goalHeadLookForward_BaseFrm"))
        {
            observationsGoals.GetObs("goalHeadLookForward_BaseFrm").SetVector3Value(Vector3.forward, frm);
        }
        if (observationsGoals.ObsExists_DEPR("goalHeadLookUp_BaseFrm"))
        {
            observationsGoals.GetObs("goalHeadLookUp_BaseFrm").SetVector3Value(Vector3.up, frm);
        }

        if (observationsGoals.ObsExists_DEPR("goalOneHotDesireJump"))
        {
            // Jump desire is encoded as exactly 1 or 0.
            observationsGoals.GetObs("goalOneHotDesireJump").SetFloatValue(perBrainData.goalData.GetDesireJump(frm) ? 1.0f : 0, frm);
        }

        // Brain configs with a version below 900 that still have the groundNormal_BaseFrm slot
        // receive a constant up vector here.
        if (
            perBrainData.brainConfig.versionNumber < 900
            && observationsGoals.ObsExists_DEPR("groundNormal_BaseFrm")
            && observationsGoals.GetObs("groundNormal_BaseFrm").useMe)
        {
            observationsGoals.GetObs("groundNormal_BaseFrm").SetVector3Value(Vector3.up, frm);
        }

        observationsGoals.AssignObsToAgent(observie, frm, logger);
    }

    public virtual void MyCollectObservations()
    {
        // The frame number is read once so every part of this collection is computed for the same
        // frame.
        int frm = stepTracker.frameCounter;

        // Resets the logger before anything is pushed, so logged entries line up with this step's
        // vector.
        logger.ResetCursor();

        BugAgentGoals baseGoals = perBrainData.goals;
        BugController bugController = sharedData.bugController;
        MapMultiBodyBaseToRefModel physicsRig = sharedData.referenceModelCompare;
        _frameCollectedObs = stepTracker.frameCounter;

        // Goals are handed over first and world values second. This order, followed by hip,
        // body-part, effector, rod-leg and pose-duration values, is the layout of the observation
        // vector.
        CollectGoalObservations(perBrainData, observationsGoals, obsData, perBrainData.GetBaseFrame(frm), observie, logger, frm);

        CollectWorldObservations(
                        physicsRig,
                        perBrainData.GetBaseFrame(frm),
                        observationsWorld,
                        obsData,
                        bugController.GetBodyForward_wld(),
                        observie,
                        logger,
                        frm);

        // Hips transform. Its inverse rotation turns world directions into hips axes for the next
        // two slots.
        UnityEngine.Transform trans_hips = ((Component)bugController.hips).transform;
        Quaternion inverseHips = Quaternion.Inverse(trans_hips.rotation);

        // The apparent gravity direction from the base frame, expressed in hips axes.
        this.observationsPerBodyPart.GetObs("gravityUp_hipFrm").SetVector3Value((inverseHips) * perBrainData.baseFrm.GetApparentGravityDirectionWld(stepTracker.frameCounter), frm);
        // Vector3.forward, rotated by the inverse hips rotation.
        observationsPerBodyPart.GetObs("baseFrmForward_HipFrm").SetVector3Value(inverseHips * Vector3.forward, frm);

        if (observationsPerBodyPart.GetObs("gravityUp_hipFrm").useMe)
        {
            this.observationsPerBodyPart.GetObs("gravityUp_hipFrm").SetOnAgent(observie, frm, logger, "gravityUp_hipFrm");
        }
        if (observationsPerBodyPart.GetObs("baseFrmForward_HipFrm").useMe)
        {
            observationsPerBodyPart.GetObs("baseFrmForward_HipFrm").SetOnAgent(observie, frm, logger, "baseFrmForward_HipFrm");
        }

        if (this.observationsPerBodyPart.GetObs("gravityUp_hipFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("gravityUp_hipFrm");
        }
        if (observationsPerBodyPart.GetObs("baseFrmForward_HipFrm").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("baseFrmForward_HipFrm");
        }
        // Only the name is recorded here. The pose-duration values themselves are appended after
        // the rod legs.
        if (observationsPerBodyPart.GetObs("howLongHaveWeHeldThisPose").useMe)
        {
            observationsPerBodyPart.obsUsedObservationNames.Add("howLongHaveWeHeldThisPose");
        }


        // The brain version selects which limb angular-velocity limit scales the per-part angular
        // velocity.
        float dynamicMaxLimbAngularVelo;
        if (perBrainData.brainConfig.versionNumber < 900)
        {
            dynamicMaxLimbAngularVelo = obsData.ObsMaxLimbAngularVelocity;
        }
        else
        {
            dynamicMaxLimbAngularVelo = obsData.ObsMaxLimbAngularVelocity2;
        }
        // Brains below version 900 start at index 1 and so skip the first body-part mass. Newer
        // brains start at index 0.
        for (int bodyPartMassIdx = perBrainData.brainConfig.versionNumber < 900 ? 1 : 0; bodyPartMassIdx < sharedData.referenceModelCompare.bodyPartMasses.Length; bodyPartMassIdx++)
        {
            // Only parts whose role is in the set built by Init are observed.
            if (rolesWeCollectBodyPartObsFor.Contains(sharedData.referenceModelCompare.bodyPartMasses[bodyPartMassIdx].role))
            {
                // Reads the raycast role list and the per-body-part asset from the brain config,
                // rather than from this object's fields.
                CollectPoseObservationBodyPartPose(
                                    perBrainData.brainConfig.observationsCollector.bodyPartsWeDoRaycastsFor,
                                    perBrainData.brainConfig.observationsCollector.observationsPerBodyPart,
                                    ((Component)sharedData.bugController.hips).transform,
                                    perBrainData.baseFrm,
                                    sharedData.referenceModelCompare.bodyPartMasses[bodyPartMassIdx],
                                    perBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter),
                                    physicsRig.GetCenterOfMassAngularVelocity_wldFrm(stepTracker.frameCounter),
                                    dynamicMaxLimbAngularVelo,
                                    obsData.ObsMaxSpeed,
                                    perBrainData.brainConfig.poweredRagdollProfiles.articulatedBodySettings.maxRotSpringStrength,
                                    observie,
                                    logger,
                                    frm);
            }
        }
        // Every effector on the reference model is observed, with no role filter.
        ObservationEffectorBodyPart[] observeableRigidbodies_effectors = physicsRig.observationEffectors;
        for (int effectorIdx = 0; effectorIdx < observeableRigidbodies_effectors.Length; effectorIdx++)
        {
            CollectEffectorObservationBodyPartInBaseFrame(perBrainData.baseFrm, perBrainData.baseFrm.GetBaseFramePivot_wld(frm), perBrainData.baseFrm.GetBaseFrame2WldRot(frm), observeableRigidbodies_effectors[effectorIdx], frm);
        }
        // When a rod-leg asset exists, every leg of the bug controller is observed, in array
        // order.
        if (observationsPerRodLeg != null)
        {
            for (int legIdx = 0; legIdx < sharedData.bugController.legs.Length; legIdx++)
            {
                CollectRodLegPerLegObservations(perBrainData.baseFrm, sharedData.bugController.legs[legIdx], frm);
            }
        }
        // Pose-duration values go straight to AddVectorObs as raw floats, bypassing the slot and
        // logger path.
        if (observationsPerBodyPart.GetObs("howLongHaveWeHeldThisPose").useMe)
        {
            float[] poseObs = poseDurationCalculator.GetPoseDurationObs(frm);
            for (int humanoidPoseDurIdx = 0; humanoidPoseDurIdx < poseObs.Length; humanoidPoseDurIdx++)
            {
                observie.AddVectorObs(poseObs[humanoidPoseDurIdx]);
            }
        }

        // Runs after every push so that each asset's recorded names are complete. The rod-leg
        // asset is not verified.
        observationsWorld.VerifyAllConfigObsWereUsed();
        observationsPerBodyPart.VerifyAllConfigObsWereUsed();
        observationsGoals.VerifyAllConfigObsWereUsed();

        // The comparison runs only in the editor, and only until the flag has been set once.
        if (Application.isEditor && !didOnceCompareObsLog)
        {
            CompareObservationsLogIfEditor(perBrainData.brainConfig, logger, out didOnceCompareObsLog);
        }
    }


    /// <summary>
    /// Only sets the out flag to true, which keeps MyCollectObservations from calling it again.
    /// </summary>
    public static void CompareObservationsLogIfEditor(BrainConfigurationSO bc, BugObservationsScriptableObject.ObservationLogger logger, out bool didOnceCompareObsLog)
    {
        didOnceCompareObsLog = true;
    }


    ///<summary>Do some things immediately before agent reset.</summary>
    public virtual void PreOnAgentReset()
    {
    }

    ///<summary>Do some things immediately after agent reset.</summary>
    public virtual void PostOnAgentReset(RewarderSimpleComponent rj)
    {
    }


    /// <summary>
    /// Returns the normal from the most recent DoRaycasts, whatever frame that was. The frame
    /// argument is not used.
    /// </summary>
    public Vector3 GetSlopeNormal_Wld(int frm)
    {
        return groundRaycasterTriple.GetMeasuredNormal(frm);
    }


    /// <summary>
    /// Setting null turns off the standing update in PreMyCollectObservations.
    /// </summary>
    public void SetIsStandingCalculator(IsStandingCalculator c)
    {
        this.isStandingCalculator = c;
    }

    public IsStandingCalculator GetIsStandingCalculator()
    {
        return this.isStandingCalculator;
    }

    /// <summary>
    /// Required before collection whenever the howLongHaveWeHeldThisPose slot is enabled.
    /// </summary>
    public void SetPoseDurationCalculator(PoseDurationCalculator c)
    {
        this.poseDurationCalculator = c;
    }

    public PoseDurationCalculator GetPoseDurationCalculator()
    {
        return this.poseDurationCalculator;
    }


    /// <summary>
    /// Linear map of min to -1 and max to 1. For example, min 0, max 10 and val 2.5 give 0.25 × 2 −
    /// 1 = −0.5. Values outside the range fall outside -1 to 1, and equal min and max divide by
    /// zero.
    /// </summary>
    public static float NormalizeToNegOnePosOnRange(float min, float max, float val)
    {
        return ((val - min) / (max - min)) * 2 - 1;
    }

    public BugObservationsScriptableObject.ObservationLogger GetLogger()
    {
        return logger;
    }

    /// <summary>
    /// Draws the three most recent ground rays in the scene view.
    /// </summary>
    public virtual void DoDrawGizmos()
    {
        groundRaycasterTriple.DoDrawGizmos();
    }

    /// <summary>
    /// Callbacks assigned to the public provider fields to supply values that this class reads
    /// without computing.
    /// </summary>
    public delegate float FloatProvider();
    public delegate Quaternion QuaternionProvider();
    public delegate Vector3 Vector3Provider();

    /// <summary>
    /// Casts one ray straight down and two tilted rays forward and to each side from the higher of
    /// chest or hips. From these it derives the height above ground and a ground normal. The debug
    /// arrays are indexed 0 for the down ray, 1 for A and 2 for B.
    /// </summary>
    protected class GetHeightFromGroundAndNormalThreeRaycasts
    {
        /// <summary>
        /// Debug record per ray, read only by DoDrawGizmos.
        /// </summary>
        private bool[] db_raycastFailed = new bool[3];
        private Vector3[] db_castOrigin = new Vector3[3];
        private Vector3[] db_castDir = new Vector3[3];
        private float[] db_castdist = new float[3];
        private Vector3[] db_hits = new Vector3[3];
        public GetHeightFromGroundAndNormalThreeRaycasts(ObservationsDataSO.ObservationData modelDims)
        {
            // Ray geometry scales with the standing capsule height. For example, a height of 2
            // gives a length of 1.5 and aim points at (±0.225, 0, 0.375) in the base frame.
            float length = modelDims.capsuleHeightStand * 0.75f;
            Vector3 ignoreContactPoint = Vector3.up * (length * .75f); // bring in "head" some so it doesn't hit the ground, and ignoe the top bits of hte head too as they will usually be in.
            castToPointA_baseFrm = Vector3.forward * (length * .25f) + Vector3.right * (length * .15f);
            castToPointB_baseFrm = Vector3.forward * (length * .25f) + Vector3.right * (-length * .15f);
            // Each tilt rotates straight down onto the direction from the raised point to its aim
            // point. Applied to Vector3.down, it gives that ray's direction.
            tiltA_baseFrm = Quaternion.FromToRotation(Vector3.down, (castToPointA_baseFrm - ignoreContactPoint).normalized);
            tiltB_baseFrm = Quaternion.FromToRotation(Vector3.down, (castToPointB_baseFrm - ignoreContactPoint).normalized);
        }

        /// <summary>
        /// A missed ray is drawn at its full cast length. A hit ray is drawn to its hit point, with
        /// a small sphere marking that point.
        /// </summary>
        public void DoDrawGizmos()
        {
            bool anyRaycastsFailed = db_raycastFailed[0] || db_raycastFailed[1] || db_raycastFailed[2];
            Gizmos.color = Color.cyan;
            for (int i = 0; i < 3; i++)
            {
                if (db_raycastFailed[i])
                {
                    Gizmos.DrawLine(db_castOrigin[i], db_castOrigin[i] + db_castDir[i] * db_castdist[i]);
                }
                else
                {
                    Gizmos.DrawLine(db_castOrigin[i], db_hits[i]);
                    Gizmos.DrawWireSphere(db_hits[i], 0.02f);
                }
            }
        }

        /// <summary>
        /// Aim points and tilts are fixed at construction. The cast origin, hit results, normal and
        /// height are refreshed by each DoRaycasts call.
        /// </summary>
        private Vector3 castToPointA_baseFrm;
        private Vector3 castToPointB_baseFrm;
        private Vector3 castOrigin_wld;
        private CastResult hitDown;
        private CastResult hitA;
        private CastResult hitB;
        private Vector3 calculatedNormal_wld;
        private float heightFromGround;
        /// <summary>
        /// Frame of the last DoGroundRaycastsAndAddObservations call.
        /// </summary>
        private int frameStampDidRaycasts;
        private Quaternion tiltA_baseFrm;
        private Quaternion tiltB_baseFrm;

        /// <summary>
        /// Result of one ray. On a miss it holds an up normal, a zero point and zero distance.
        /// </summary>
        private struct CastResult
        {
            public bool didHit;
            public Vector3 hitPoint;
            public Vector3 hitNormal;
            public float distance;
        }

        /// <summary>
        /// Computes the origin, casts the three rays, and then derives the normal and height from
        /// whichever rays hit.
        /// </summary>
        private void DoRaycasts(BugController bugController, BugCrawlerAgentPerBrainData perBrainData, int frm)
        {
            float capsuleHeightStand = perBrainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand;
            LayerMask groundLayers = perBrainData.brainConfig.groundLayers;
            Vector3 upWld = perBrainData.baseFrm.GetApparentGravityUpWld(frm);


            // Chest and hips collider centers are compared in the base frame, so "higher" follows
            // the base frame's up rather than world up.
            Vector3 chestPos_baseFrm = perBrainData.baseFrm.TrnsWldPoint2BaseFrmPoint(bugController.GetSpine().GetColliderBoundsCenter_wld(), frm);
            Vector3 hipsPos_baseFrm = perBrainData.baseFrm.TrnsWldPoint2BaseFrmPoint(bugController.hips.GetColliderBoundsCenter_wld(), frm);


            Vector3 castOrigin_baseFrm;
            string dbgLog;
            // The higher of chest and hips becomes the ray origin. For example, when a crawler
            // pitches nose-up, the chest is chosen.
            if (chestPos_baseFrm.y > hipsPos_baseFrm.y)
            {
                castOrigin_baseFrm = chestPos_baseFrm;
                var chestRa = bugController.GetSpine().myColliderBoundsMinDimension;
                dbgLog = "Using RaycastFromChest\n";
            }
            else
            {
                castOrigin_baseFrm = hipsPos_baseFrm;
                var hipsRa = bugController.hips.myColliderBoundsMinDimension;
                dbgLog = "Using RacastFromHips\n";
            }
            castOrigin_wld = perBrainData.baseFrm.TrnsBaseFrmPoint2WldPnt(castOrigin_baseFrm, frm);
            if (!Physics.CheckSphere(castOrigin_wld, .001f, groundLayers))
            {

                Collider[] cols = Physics.OverlapSphere(castOrigin_wld, .001f, groundLayers);
                if (cols.Length > 0)
                {
                    cols[0].ToString();
                }
            }
            // Records which origin was used, for the per-brain debug log.
            perBrainData.db_ObsCollectorLog = dbgLog;

            Vector3 castDir_baseFrm = Vector3.down;

            // Tilted directions are built in the base frame and then turned into world space along
            // with the down ray.
            Vector3 castDirA_baseFrm = tiltA_baseFrm * Vector3.down;
            Vector3 castDirB_baseFrm = tiltB_baseFrm * Vector3.down;

            Vector3 castDir_wld = perBrainData.baseFrm.TrnsBaseFrmDir2WldDir(castDir_baseFrm, frm);
            Vector3 castDirA_wld = perBrainData.baseFrm.TrnsBaseFrmDir2WldDir(castDirA_baseFrm, frm);
            Vector3 castDirB_wld = perBrainData.baseFrm.TrnsBaseFrmDir2WldDir(castDirB_baseFrm, frm);

            // All three rays reach four standing capsule heights.
            float castDist = perBrainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand * 4;
            _doRaycast(bugController, groundLayers, 0, castOrigin_wld, castDir_wld, castDist, out hitDown);
            _doRaycast(bugController, groundLayers, 1, castOrigin_wld, castDirA_wld, castDist, out hitA);
            _doRaycast(bugController, groundLayers, 2, castOrigin_wld, castDirB_wld, castDist, out hitB);

            // If any ray missed, the normal falls back to the first hit in the order down, A, B.
            // With no hits at all it becomes Gravity.up, and in the editor an error is logged.
            if (!hitDown.didHit || !hitA.didHit || !hitB.didHit)
            {
                if (hitDown.didHit)
                {
                    calculatedNormal_wld = hitDown.hitNormal;
                }
                else if (hitA.didHit)
                {
                    calculatedNormal_wld = hitA.hitNormal;
                }
                else if (hitB.didHit)
                {
                    calculatedNormal_wld = hitB.hitNormal;
                }
                else
                {
                    if (Application.isEditor)
                    {
                        var trainingPrefab = bugController.GetComponentInParent<TrainingPrefabRoot>();
                        if (trainingPrefab != null)
                        {
                            Debug.LogError("All three raycasts missed for some reason. " + trainingPrefab.name);
                        }
                    }
                    calculatedNormal_wld = Gravity.up;
                }
            }
            else
            {
                // The three hits span a plane, and their cross product gives its normal. The order
                // B, A makes the normal point up, out of the ground.
                calculatedNormal_wld = Vector3.Cross(hitB.hitPoint - hitDown.hitPoint, hitA.hitPoint - hitDown.hitPoint).normalized;
            }
            // Height is updated only when the down ray hits. Otherwise it keeps its previous
            // value.
            if (hitDown.didHit)
            {
                bool checkWithOutGrounderInfo = false;
                // When the first torso part touches ground, the height is reported as zero
                // regardless of the ray distance.
                if (bugController.torsoBodyParts[0].myGroundContact.touchingGround)
                {
                    checkWithOutGrounderInfo = true;
                }
                if (checkWithOutGrounderInfo)
                {
                    heightFromGround = 0;
                }
                else
                {
                    // Ray distance minus the hips' half height, clamped at zero. For example, a
                    // distance of 0.8 with a half height of 0.3 gives 0.5.
                    heightFromGround = hitDown.distance - bugController.hips.GetEncapsulatingColliderBounds_wld().extents.y;
                    if (heightFromGround < 0)
                    {
                        heightFromGround = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Casts one ray against the ground layers and stores the origin, direction and length for
        /// gizmos under rayIdx.
        /// </summary>
        private void _doRaycast(BugController bugController, LayerMask groundLayers, int rayIdx, Vector3 origin_wld, Vector3 dir_wld, float castDist, out CastResult hitResult_wld)
        {
            RaycastHit hit = new RaycastHit();
            hit.distance = 1000;
            hit.normal = Gravity.up;
            db_castOrigin[rayIdx] = origin_wld;
            db_castDir[rayIdx] = dir_wld;
            db_castdist[rayIdx] = castDist;

            // On a miss, the result holds an up normal, a zero point and zero distance, and
            // db_hits keeps its older value.
            if (!Physics.Raycast(origin_wld, dir_wld, out hit, castDist, groundLayers))
            {
                db_raycastFailed[rayIdx] = true;
                hitResult_wld.hitNormal = Gravity.up;
                hitResult_wld.hitPoint = Vector3.zero;
                hitResult_wld.distance = 0f;

                hitResult_wld.didHit = false;
                return;
            }
            db_raycastFailed[rayIdx] = false;
            hitResult_wld.hitNormal = hit.normal;
            hitResult_wld.hitPoint = hit.point;
            hitResult_wld.distance = hit.distance;
            hitResult_wld.didHit = true;
            db_hits[rayIdx] = hit.point;
        }

        ///<summary>Add raycast based observations.
        /// Does the raycasts
        /// and enters raycast based observations to the sensor.
        /// This does include observations about the floor (so 
        /// we do not have to enter the floor as an observation,
        /// which is why it is nonstandard.</summary>
        public void DoGroundRaycastsAndAddObservations(BugController bugController, BugCrawlerAgentPerBrainData currentBrainData, BugObservationsScriptableObject observationsWorld, int frm)
        {
            // Stamps the frame, then casts, so all values written below come from this frame's
            // rays.
            frameStampDidRaycasts = frm;
            DoRaycasts(bugController, currentBrainData, frm);

            // Height is written only when the world asset defines the slot.
            if (observationsWorld.ObsExists_DEPR("heightFromGround"))
            {
                observationsWorld.GetObs("heightFromGround").SetFloatValue(heightFromGround, frm);
            }
            // BEGIN DEPRECATED OBSERVATIONS
            observationsWorld.GetObs("groundNormal_BaseFrm").SetVector3Value(currentBrainData.baseFrm.TrnsWldDir2BaseFrmDir(hitDown.hitNormal, frm), frm);
            // The normal derived from the three hits, or the fallback normal, in base-frame axes.
            observationsWorld.GetObs("groundNormalInStepDir_BaseFrm").SetVector3Value(currentBrainData.baseFrm.TrnsWldDir2BaseFrmDir(calculatedNormal_wld, frm), frm);
            // Height of ray A's hit relative to the base-frame pivot, along the base frame's
            // vertical axis. Ray B feeds the next slot the same way. A missed ray contributes a
            // zero world point.
            observationsWorld.GetObs("rightFootLandDeltaFromFlatPlane").SetFloatValue(currentBrainData.baseFrm.TrnsWldDir2BaseFrmDir(hitA.hitPoint - currentBrainData.baseFrm.GetBaseFramePivot_wld(frm), frm).y, frm);
            observationsWorld.GetObs("leftFootLandDeltaFromFlatPlane").SetFloatValue(currentBrainData.baseFrm.TrnsWldDir2BaseFrmDir(hitB.hitPoint - currentBrainData.baseFrm.GetBaseFramePivot_wld(frm), frm).y, frm);
            // END DEPRECATED OBSERVATIONS
        }

        /// <summary>
        /// Returns the last computed world normal. The frame argument is not used.
        /// </summary>
        public Vector3 GetMeasuredNormal(int frm)
        {
            return calculatedNormal_wld;
        }
    }

    /// <summary>
    /// Single-ray variant: casts from the spine against apparent gravity and keeps a height and a
    /// base-frame ground normal.
    /// </summary>
    protected class GetHeightFromGroundAndGroundNormalSingleRaycast
    {
        float heightFromGround;
        Vector3 groundNormal_baseFrm;
        public float GetHeightFromGround()
        {
            return this.heightFromGround;
        }
        public Vector3 GetGroundNormal_BaseFrm()
        {
            return this.groundNormal_baseFrm;
        }

        /// <summary>
        /// Does the ray cast.
        /// </summary>
        private void DoRaycasts(BugController bugController, BugCrawlerAgentPerBrainData perBrainData, int frm)
        {
            // Each call starts from zero height and an up normal, so a miss leaves those values in
            // place.
            RaycastHit hit = new RaycastHit();
            hit.distance = 1000;
            hit.normal = Gravity.up;
            heightFromGround = 0;
            groundNormal_baseFrm = Gravity.up;

            // Direction is the opposite of the base frame's apparent gravity up, so the ray
            // follows apparent gravity rather than world down.
            Vector3 castDirWld = -perBrainData.GetBaseFrame(frm).GetApparentGravityUpWld(frm);
            // A miss within 1000 units logs an error and returns, leaving the defaults set above.
            if (!Physics.Raycast(bugController.GetSpine().transform.position, castDirWld, out hit, 1000, perBrainData.brainConfig.groundLayers))
            {
                Debug.LogError("RaycastHitMissedGround when observing cast from: " + bugController.GetSpine().transform.position);
                return;
            }

            // When the first torso part touches ground, the height is forced to zero.
            bool checkWithOutGrounderInfo = false;
            if (bugController.torsoBodyParts[0].myGroundContact.touchingGround)
            {
                checkWithOutGrounderInfo = true;
            }

            if (checkWithOutGrounderInfo)
            {
                heightFromGround = 0;
            }
            else
            {
                // Ray distance minus the hips' half height, clamped so it never goes below zero.
                heightFromGround = hit.distance - bugController.hips.GetEncapsulatingColliderBounds_wld().extents.y;
                if (heightFromGround < 0)
                {
                    heightFromGround = 0;
                }
            }

            Vector3 groundNormalInBodyFrame = perBrainData.baseFrm.GetWld2BaseFrameRot(frm) * hit.normal;
            // The hit normal, turned into base-frame axes.
            groundNormal_baseFrm = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(hit.normal, frm);
        }
        /// <summary>
        /// Runs the ray and then writes both height and normal unconditionally, so the world asset
        /// must define both slots.
        /// </summary>
        public void DoGroundRaycastsAndAddObservations(BugController bugController, BugCrawlerAgentPerBrainData perBrainData, int frm, BugObservationsScriptableObject observationsWorld)
        {
            DoRaycasts(bugController, perBrainData, frm);

            observationsWorld.GetObs("heightFromGround").SetFloatValue(GetHeightFromGround(), frm);
            observationsWorld.GetObs("groundNormal_BaseFrm").SetVector3Value(GetGroundNormal_BaseFrm(), frm);
        }
    }
}
