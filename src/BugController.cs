/*
 * Drives a jointed bug body made of a hips part, a chain of torso parts and several legs, each leg
 * handled by a BugLegMotor. Init checks the hierarchy against the MapMultiBodyBaseToRefModel
 * ordering, sizes the spine buffers from the torso joints, sets joint drives and solver
 * iterations, and turns off collisions among the hips and the leg roots. Each step,
 * ConvertNNOutputVectorToJointTargetAnglesV2 splits a flat action vector across the rig's body
 * parts in bodyPartMasses order. ApplyTargetRotsAndStrengthsToJoints then pushes the results to
 * the joints, torso first and then legs. Other methods derive body-level velocity, heading and
 * foot-support measures from the parts.
 */
using System.Collections.Generic;
using UnityEngine;

public class BugController : MonoBehaviour
{
    //-----\/    HIERARCHY AND BODY PART REFERENCES    \/ ---------------------------------------------------
    public MultiBodyBodyPartMass hips;

    /// <summary>
    /// Feet and toes are read by index, and DistCOMOverFootBox treats feet[0] as the left foot and
    /// feet[1] as the right, so at least two feet are needed there.
    /// </summary>
    public MultiBodyBodyPartMass[] feet;
    public MultiBodyBodyPartMass[] toes;
    public MultiBodyBodyPartMass[] torsoBodyParts;

    /// <summary>
    /// legs holds every leg, and leftLegs and rightLegs split those same motors by side. Validate
    /// requires the two side arrays to be free of repeats, to share no leg, and together to match
    /// the number of distinct legs.
    /// </summary>
    public BugLegMotor[] legs;
    public BugLegMotor[] leftLegs;
    public BugLegMotor[] rightLegs;

    //-----/\    HIERARCHY AND BODY PART REFERENCES    /\ -------------------------------------------------

    private ConfigurableJoint[] joints;

    /// <summary>
    /// Scratch buffers that Init sizes to one slot per rig body part.
    /// </summary>
    Vector4[] _scratchRawRots;
    float[] _scratechRawNNJntStr;


    /// <summary>
    /// Frame number passed to the last ConvertNNOutputVectorToJointTargetAnglesV2 call; -1 until
    /// the first conversion.
    /// </summary>
    int frameStampConvertedNNOutput = -1;

    /// <summary>
    /// -1 marks an action-vector size not yet computed; Init resets both to -1 before recomputing.
    /// </summary>
    int _cachedNumInActionVectorNoAngVelo = -1;
    int _cachedNumInActionVector = -1;

    [ContextMenu("Validate")]
    public void Validate()
    {
        // The rig's bodyPartMasses must list the hips at index 0, followed by each torso part in
        // chain order, because later code walks that array by index.
        var physRig = GetComponent<MapMultiBodyBaseToRefModel>();
        Debug.Assert(physRig.bodyPartMasses[0] == hips);
        for(int i =0; i < torsoBodyParts.Length; ++i)
        {
            Debug.Assert(physRig.bodyPartMasses[1+i] == torsoBodyParts[i],
                "Bodyparts in the MapMultiBodyBaseToRefModel must be in the order in which"+
                "they are connected in a kinematic chain.");
        }
        // Counts the torso parts plus every joint of every leg; the rig is expected to total
        // exactly 19 such bodies.
        int cnt = 0;
        for (int i = 0; i < torsoBodyParts.Length; ++i)
        {
            ++cnt;
        }
        for (int i = 0; i < legs.Length; ++i)
        {
            legs[i].Validate();
            for(int j = 0; j < legs[i].joints.Length; ++j)
            {
                ++cnt;
            }
        }
        Debug.Assert(cnt == 19, "Expected 19 bodies, got "+cnt+" instead.");
        // The union must match the number of distinct legs. After IntersectWith, the left set
        // holds only legs listed on both sides, which must be none.
        var everyLeg = new HashSet<BugLegMotor>(legs);
        var leftLegs = new HashSet<BugLegMotor>(this.leftLegs);
        var rightLegs = new HashSet<BugLegMotor>(this.rightLegs);

        var allInL_R_Set = new HashSet<BugLegMotor>();
        allInL_R_Set.UnionWith(leftLegs);
        allInL_R_Set.UnionWith(rightLegs);


        leftLegs.IntersectWith(rightLegs);

        // The local leftLegs set has already been narrowed by IntersectWith, so the left array's
        // uniqueness is checked against a fresh set.
        Debug.Assert(new HashSet<BugLegMotor>(this.leftLegs).Count == this.leftLegs.Length,
                "leftLegs must have unique references to BugLegMotor objects. Found repeated array entry.");
        Debug.Assert(rightLegs.Count == this.rightLegs.Length,
                "leftLegs must have unique references to BugLegMotor objects. Found repeated array entry.");
        Debug.Assert(allInL_R_Set.Count == everyLeg.Count);
        Debug.Assert(leftLegs.Count == 0);


        // Every foot and toe needs a myFootRewardInfo, since the foot-centroid and foot-box
        // methods read centers and radii from it.
        for (int i = 0; i < feet.Length; ++i)
        {
            Debug.Assert(feet[i].myFootRewardInfo != null, "foot indexed in slot "+i+" requires a " +
                    "FoodRewardInfoPhysxController attatched to do the foot placement reward calculation.");
        }
        for (int i = 0; i < toes.Length; ++i)
        {
            Debug.Assert(toes[i].myFootRewardInfo != null, "foot indexed in slot "+i+" requires a " +
                    "FoodRewardInfoPhysxController attatched to do the foot placement reward calculation.");
        }
    }
     /// <summary>
     /// Init replaces these arrays with ones sized from the number of torso joints.
     /// </summary>
     private BugLegMotor.Limit[] spineLimits = new BugLegMotor.Limit[6];
     private float[] spineJointGoals = new float[2];
     private float[] spineJointGoalsStrength = new float[2];
     private Quaternion[] spineJointTargetAngles = new Quaternion[2];
     private float[] spineJointTargetAngularVelocities = new float[2];


    /// <summary>
    /// Must run before the action and joint methods. It sets physicsRig, validates, fills joints
    /// and the spine buffers, and computes the action-vector size.
    /// </summary>
    [ContextMenu("Init")]
    public void Init()
    {
        _initialized = true;
        physicsRig = GetComponent<MapMultiBodyBaseToRefModel>();
        Debug.LogError("TODO each BodyPartMass should know how to get its forward and up.");
        Validate();
        for(int i = 0; i < feet.Length; ++i)
        {
        }
        // Slot 0 stays null because the first torso part is the chain root and has no joint to
        // drive; every loop over joints starts at 1.
        joints = new ConfigurableJoint[torsoBodyParts.Length];
        for (int i = 1; i < torsoBodyParts.Length; ++i)
        {
            joints[i] = torsoBodyParts[i].GetComponent<ConfigurableJoint>();
        }

        // Each of the joints.Length-1 spine joints gets one limit and one goal per axis, stored as
        // X, Y, Z triples. For example, 4 torso parts give 3 joints, so these arrays get 9 entries
        // while the per-joint strength and rotation arrays get 3.
        spineLimits = new BugLegMotor.Limit[(joints.Length-1) * 3];
        spineJointGoals = new float[(joints.Length-1) * 3];
        spineJointGoalsStrength = new float[0+(joints.Length-1)];
        spineJointTargetAngles = new Quaternion[0+(joints.Length-1)];
        spineJointTargetAngularVelocities = new float[(joints.Length-1) * 3];
        _scratchRawRots = new Vector4[physicsRig.bodyPartMasses.Length];
        _scratechRawNNJntStr = new float[physicsRig.bodyPartMasses.Length];

        for (int i = 1; i < joints.Length; ++i)
        {
            var lim = new BugLegMotor.Limit();
            // X keeps the joint's own low and high limits, which may differ in size. Y and Z use a
            // single symmetric limit, so they span -limit to +limit.
            lim.low = joints[i].lowAngularXLimit.limit;
            lim.high = joints[i].highAngularXLimit.limit;
            spineLimits[(i-1) * 3] = lim;

            lim = new BugLegMotor.Limit();
            lim.low = -joints[i].angularYLimit.limit;
            lim.high = joints[i].angularYLimit.limit;
            spineLimits[(i-1) * 3 + 1] = lim;

            lim = new BugLegMotor.Limit();
            lim.low = -joints[i].angularZLimit.limit;
            lim.high = joints[i].angularZLimit.limit;
            spineLimits[(i-1) * 3 + 2] = lim;


            // The same stiff drive is written to the X, YZ and slerp drives, so the joint is
            // driven alike whichever rotation drive mode it uses.
            JointDrive jd;
            jd = new JointDrive();
            jd.maximumForce = 3000.0f;
            jd.positionSpring = 1000.0f;
            jd.positionDamper = 50.0f;
            joints[i].angularXDrive = jd;
            joints[i].angularYZDrive = jd;
            joints[i].slerpDrive = jd;
        }
        // Solver iteration counts come from Gravity and are applied to every Rigidbody below this
        // object, as Awake also does.
        var rBodies = GetComponentsInChildren<Rigidbody>();
        for (int i = 0; i < rBodies.Length; ++i)
        {
            rBodies[i].solverIterations = Gravity.solverIterations;
            rBodies[i].solverVelocityIterations = Gravity.velocitySolverIterations;
        }

        for (int i = 0; i < legs.Length; ++i)
        {
            legs[i].Init(1000f);
        }

        // Clearing both caches makes GetNumInActionVector recount from the current rig.
        _cachedNumInActionVector = -1;
        _cachedNumInActionVectorNoAngVelo = -1;
        GetNumInActionVector();

        // Colliders under the hips and under each leg's first joint are gathered, and every pair
        // is told to ignore collisions, so the body and the leg roots do not push on each other.
        // Each pair is set twice, once in each order.
        var allParticipants = new List<Collider>();

        allParticipants.AddRange(hips.GetComponentsInChildren<Collider>());
        for (int i = 0; i < legs.Length; ++i)
        {
            allParticipants.AddRange(legs[i].joints[0].GetComponentsInChildren<Collider>());
        }
        for (int i = 0; i < allParticipants.Count; ++i)
        {
            for (int j = 0; j < allParticipants.Count; ++j)
            {
                if (i == j) continue;
                Physics.IgnoreCollision(allParticipants[i], allParticipants[j], true);
            }
        }
    }

    public void CheckSetup()
    {
        for (int i = 0; i < legs.Length; i++)
        {
            for (int j = legs[i].joints.Length - 1; j > 0; j--)
            {
            }
        }
    }



    /// <summary>
    /// The last torso part in the chain is treated as the head.
    /// </summary>
    public MultiBodyBodyPartMass GetHead()
    {
        return torsoBodyParts[torsoBodyParts.Length - 1];
    }

    /// <summary>
    /// Returns the second torso part when there are at least three, otherwise the first; for
    /// example, with 2 parts it returns index 0.
    /// </summary>
    public MultiBodyBodyPartMass GetSpine()
    {
        if (torsoBodyParts.Length > 2)
        {
            return torsoBodyParts[1];
        }
        return torsoBodyParts[0];
    }

    /// <summary>
    /// A plain average over the torso parts, not weighted by mass.
    /// </summary>
    public Vector3 GetBodyVelocity()
    {
        var velocity = Vector3.zero;
        for (int i = 0; i < torsoBodyParts.Length; ++i)
        {
            velocity += torsoBodyParts[i].myRigidbody.velocity;
        }
        return velocity / torsoBodyParts.Length;
    }

    public Vector3 GetBodyAngularVelocity()
    {
        var bodyAngVelo = Vector3.zero;
        for (int i = 0; i < torsoBodyParts.Length; ++i)
        {
            bodyAngVelo += torsoBodyParts[i].myRigidbody.angularVelocity;
        }
        return bodyAngVelo / torsoBodyParts.Length;
    }

    /// <summary>
    /// Fetched on first use by GetPhysicsRig, separately from the physicsRig field that Awake and
    /// Init set.
    /// </summary>
    MapMultiBodyBaseToRefModel _physicsRig;

    MapMultiBodyBaseToRefModel GetPhysicsRig()
    {
        if (_physicsRig == null)
        {
            _physicsRig = GetComponent<MapMultiBodyBaseToRefModel>();
        }
        return _physicsRig;
    }


    /// <summary>
    /// Sums the pelvis-forward axis of every torso part except the last (the head) and normalizes;
    /// with a single torso part, only part 0 contributes.
    /// </summary>
    public Vector3 GetBodyForward_wld()
    {
        var rig = GetPhysicsRig();
        var fwd = PhysicsUtils.GetAxis(this.torsoBodyParts[0].transform, rig.pelvisAxisForward);
        for (int i = 1; i < torsoBodyParts.Length - 1; ++i)
        {
            fwd += PhysicsUtils.GetAxis(torsoBodyParts[i].transform, rig.pelvisAxisForward);
        }
        return fwd.normalized;
    }

    /// <summary>
    /// Direction from the hips to the head, so it follows the bend of the whole body rather than
    /// any single part's axis.
    /// </summary>
    public Vector3 GetBodyTorsoUp()
    {
        var up = GetHead().transform.position - hips.transform.position;
        return up.normalized;
    }

    /// <summary>
    /// True when the COM lies within the larger foot radius of the segment joining the two feet on
    /// the ground plane. For example, a distance of 0.05 with a radius of 0.1 gives a ratio of 0.5
    /// and returns true.
    /// </summary>
    public bool IsCOMOverFootbox(InertialReferenceFrame baseFrame,
        Vector3 comPos, int frm)
    {
        Vector3 footboxLoc_w;
        float boxRad;
        var dist = DistCOMOverFootBox(baseFrame, comPos, out footboxLoc_w, out boxRad, frm);
        if (dist/boxRad < 1)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Both foot centers and the COM are moved into the base frame and their y set to 0, so the
    /// distance is measured horizontally from the COM to the segment between feet[0] and feet[1].
    /// The out center is taken before y is zeroed, so it keeps the feet's average height. rad is
    /// the larger of the two foot radii.
    /// </summary>
    public float DistCOMOverFootBox(InertialReferenceFrame baseFrame,
        Vector3 com_wld, out Vector3 feetBoxCenter_baseFrm, out float rad, int frm)
    {
        var footLeft = feet[0];
        var footRight = feet[1];

        var planar_LFootPos_wld = baseFrame.TrnsWldPoint2BaseFrmPoint(
                footLeft.GetColliderBoundsCenter_wld(), frm);
        var planar_RFootPos_wld = baseFrame.TrnsWldPoint2BaseFrmPoint(
                footRight.GetColliderBoundsCenter_wld(), frm);

        feetBoxCenter_baseFrm = (planar_LFootPos_wld + planar_RFootPos_wld) * .5f;

        var com_baseFrm = baseFrame.TrnsWldPoint2BaseFrmPoint(com_wld, frm);
        planar_LFootPos_wld.y = planar_RFootPos_wld.y = com_baseFrm.y = 0f;

        float alpha;
        var dist = G_Utility.GetDistPointToLineSegment3D(planar_LFootPos_wld, planar_RFootPos_wld,
            com_baseFrm, out alpha);
        rad = Mathf.Max(footLeft.myFootRewardInfo.GetFootRadius(), footRight.myFootRewardInfo.GetFootRadius());
        return dist;
    }

    /// <summary>
    /// Adds the same world-space velocity to every body from GetAllBodies, so the parts' motion
    /// relative to each other is unchanged.
    /// </summary>
    public void BoostAllRBVelocitiesBy(Vector3 vCorrection_wld)
    {
        var rblist = GetAllBodies();
        for (int i = 0; i < rblist.Length; ++i)
        {
            rblist[i].velocity = rblist[i].velocity + vCorrection_wld;
        }
    }


    /// <summary>
    /// Picks a torso axis that should lie near horizontal and flattens it. Forward and up are
    /// summed over all torso parts but the head. If up is within 45 degrees of apparentGravityUp,
    /// or more than 135, forward is used. Between those angles, up is used, negated when forward is
    /// within 90 degrees of gravity-up. Example: a body pitched nose-up has forward near vertical,
    /// at less than 90 degrees, so -up, which then points ahead, serves as the heading.
    /// </summary>
    public Vector3 GetBaseFrameForwardEstimate_2Dwld(Vector3 apparentGravityUp_wld)
    {
        var rig = GetPhysicsRig();
        var fwd = PhysicsUtils.GetAxis(this.torsoBodyParts[0].transform, rig.pelvisAxisForward);
        var up = PhysicsUtils.GetAxis(this.torsoBodyParts[0].transform, rig.pelvisAxisUp);
        for (int i = 1; i < torsoBodyParts.Length - 1; ++i)
        {
            up += PhysicsUtils.GetAxis(torsoBodyParts[i].transform, rig.pelvisAxisUp);
            fwd += PhysicsUtils.GetAxis(torsoBodyParts[i].transform, rig.pelvisAxisForward);
        }

        var thetaErrUp = Vector3.Angle(apparentGravityUp_wld, up);
        var thetaErrFwd = Vector3.Angle(apparentGravityUp_wld, fwd);

        Vector3 out_ideallyParallelNormal_wld;

        if (thetaErrUp < 45)
        {
            out_ideallyParallelNormal_wld = fwd;
        }
        else if(thetaErrUp < 135)
        {
            if (thetaErrFwd > 90)
            {
                out_ideallyParallelNormal_wld = up;
            }
            else
            {
                out_ideallyParallelNormal_wld = -up;
            }
        }
        else
        {
            out_ideallyParallelNormal_wld = fwd;
        }
        // Dropping y projects the axis onto the world horizontal plane; if the chosen axis is
        // vertical, the normalized result is the zero vector.
        out_ideallyParallelNormal_wld.y = 0;
        return out_ideallyParallelNormal_wld.normalized;
    }

    /// <summary>
    /// Mean of the foot centers taken from each foot's reward info.
    /// </summary>
    public Vector3 CalcFootCentroid_wld()
    {
        var footCentroid_wld = Vector3.zero;
        for (int i = 0; i < feet.Length; ++i)
        {
            footCentroid_wld += feet[i].myFootRewardInfo.GetFootCenter_wld();
        }
        footCentroid_wld /= feet.Length;
        return footCentroid_wld;
    }

    /// <summary>
    /// Also writes each foot's center into outFootCenters, which needs at least feet.Length slots,
    /// and returns the largest foot radius through footRadius.
    /// </summary>
    public Vector3 CalcFootCentroid_wld(Vector3[] outFootCenters, out float footRadius)
    {
        var footCentroid_wld = Vector3.zero;
        footRadius = 0;
        for (int i = 0; i < feet.Length; ++i)
        {
            var c = Vector3.zero;
            var r = 0f;
            c += feet[i].myFootRewardInfo.GetFootCenter_wld();
            r += feet[i].myFootRewardInfo.GetFootRadius();

            outFootCenters[i] = c;
            footCentroid_wld += c;
            footRadius = Mathf.Max(footRadius, r);
        }
        footCentroid_wld /= feet.Length;
        return footCentroid_wld;
    }

    void DEPR_MapGoalsToTargetEulerRotations(bool doAxisAngle, float[] vectorAction)
    {
        if (doAxisAngle)
        {
            for (int i = 1, jntId = 0; i < joints.Length; ++i)
            {
                var maxBend = 0f;
                for (int j = 0; j < 3; ++j)
                {
                    var lim = spineLimits[jntId + j];
                    maxBend = Mathf.Max(maxBend, Mathf.Abs(lim.low), Mathf.Abs(lim.high));
                }
                var x_ = spineJointGoals[jntId];
                var y_ = spineJointGoals[jntId + 1];
                var z_ = spineJointGoals[jntId + 2];
                var rbType = physicsRig.bodyPartMasses[i];
                Debug.LogError("TODO this doesn't support Vector4");
                jntId += 3;
            }
            return;
        }
        // Each spine goal in -1..1 is mapped linearly onto that axis's limits, and the three
        // angles form spineJointTargetAngles[i-1]. For example, goal 0 with limits -30..60 gives t
        // = 0.5 and 15 degrees.
        for (int i = 1, jntId = 0; i < joints.Length; ++i)
        {
            var physObj = physicsRig.bodyPartMasses[i];
            var limX = spineLimits[jntId];
            var x_ = Mathf.Lerp(limX.low, limX.high, spineJointGoals[jntId] * .5f + .5f);
            var limY = spineLimits[jntId + 1];
            var y_ = Mathf.Lerp(limY.low, limY.high, spineJointGoals[jntId + 1] * .5f + .5f);
            var limZ = spineLimits[jntId + 2];
            var z_ = Mathf.Lerp(limZ.low, limZ.high, spineJointGoals[jntId + 2] * .5f + .5f);

            spineJointTargetAngles[i - 1] = Quaternion.Euler(
                x_,
                y_,
                z_);
            jntId += 3;
        }
    }

    [ContextMenu("Set to neutral")]
    void SetGoalsToNeutral()
    {
        // Fills every spine goal with .5.
        for (int i = 0; i < spineJointGoals.Length; ++i)
        {
            spineJointGoals[i] = .5f;
        }
    }

    [ContextMenu("Print num in action vector")]
    public void PrintNumInActionVector()
    {
        Debug.Log("num   " + GetNumInActionVector());
    }

    /// <summary>
    /// Sums the action inputs of every rig body part after the first, which has no joint.
    /// </summary>
    public int GetNumInActionVector()
    {
        if (_cachedNumInActionVectorNoAngVelo != -1)
        {
            return _cachedNumInActionVectorNoAngVelo;
        }
        var ms = physicsRig.bodyPartMasses;
        _cachedNumInActionVector = 0;
        //NOTE skip the first body part since it has no joint
        for (int i = 1; i < ms.Length; ++i)
        {
            var mass = ms[i];
            _cachedNumInActionVector += mass.GetNumInActionVector();
        }
        return _cachedNumInActionVector;
    }


    /// <summary>
    /// Splits vectorAction in bodyPartMasses order, skipping index 0. Each part copies as many
    /// floats as its rawNNOutputBuffer holds, starting where the previous part stopped, then maps
    /// them to joint targets. vectorAction must hold at least the sum of those buffer lengths; for
    /// example, buffers of 3 and 4 read entries 0-2 and then 3-6.
    /// </summary>
    public void ConvertNNOutputVectorToJointTargetAnglesV2(
        PoweredRagdollProfileSO.ArticulatedBodySettings articulatedRigidBodySettings,
        PoweredRagdollProfileSO.JointStrengthSet jointSettings,
        float[] vectorAction, float strengthScale,
        Quaternion[] jointTargetAngles_jntFrm,
        float[] jointStrength,
        Vector3[] jointTargetAngularVelos_jntFrm, int frm)
    {
        frameStampConvertedNNOutput = frm;
        int nextScratchCursor = 0;
        var ms = physicsRig.bodyPartMasses;
        //NOTE skip the first body part since it has no joint
        for (int i = 1; i < ms.Length; ++i)
        {
            var mass = ms[i];
            for (int rNNIdx = 0; rNNIdx < mass.rawNNOutputBuffer.Length; ++rNNIdx)
            {
                mass.rawNNOutputBuffer[rNNIdx] = vectorAction[nextScratchCursor++];
            }
            mass.MapRawNNOutputToJointTargets(strengthScale, articulatedRigidBodySettings, jointSettings);
        }
    }


    public static Vector3 ConvertAngleAxisNNOutput2AngVelo(float x, float y, float z, float maxExpectedAngVelo)
    {
        return new Vector3(x,y,z) * (Mathf.Sqrt(3) * maxExpectedAngVelo);
    }

    /// <summary>
    /// i starts at 1 and advances once for each torso part after the root, whether or not that part
    /// has a joint. It is then passed by ref so each leg continues the numbering. A torso part is
    /// applied only when its myBodyPart, which SetupUpBodyPart assigns, has a joint, so
    /// SetUpBodyParts must run first.
    /// </summary>
    public void ApplyTargetRotsAndStrengthsToJoints(
        PoweredRagdollProfileSO.ArticulatedBodySettings articulatedBodySettings,
        PoweredRagdollProfileSO.JointStrengthSet jointSettings, int frm)
    {
        int i = 1;
        for (int bi = i; bi < joints.Length; ++bi)
        {
            if (torsoBodyParts[bi].myBodyPart.joint != null)
            {
                torsoBodyParts[i].ApplyNNOutputToJoint(articulatedBodySettings, jointSettings);
            }
            ++i;
        }
        for (int j = 0; j < legs.Length; ++j)
        {
            legs[j].ApplyTargetRotsAndStrengthsToJoints(articulatedBodySettings,
                jointSettings,
                ref i);
        }
    }

    /// <summary>
    /// Registers the transform with the drive controller, then looks up the BodyPart stored for it
    /// in bodyPartsDict. It stamps that part's joint index and links it back to the part's
    /// MultiBodyBodyPartMass.
    /// </summary>
    public static void SetupUpBodyPart(BugJointDriveController jdController, Transform rbTransform,
        BugCrawlerAgent ag, LayerMask groundLayers, int jointIndex)
    {
        jdController.SetupBodyPart(rbTransform, ag, groundLayers);
        var bp = jdController.bodyPartsDict[rbTransform];
        var rbt = rbTransform.GetComponent<MultiBodyBodyPartMass>();
        bp.jointIndex = jointIndex;
        rbt.myBodyPart = bp;
    }

    /// <summary>
    /// Joint indices are handed out in sequence: torso parts take 0 to torsoBodyParts.Length-1,
    /// then each leg continues from the shared counter passed by ref.
    /// </summary>
    public void SetUpBodyParts(BugJointDriveController jdController, LayerMask groundLayers)
    {
        var ag = GetComponent<BugCrawlerAgent>();

        int i = 0;
        for (int j = 0; j < torsoBodyParts.Length; ++j)
        {
            SetupUpBodyPart(jdController, torsoBodyParts[j].transform, ag, groundLayers, i);

            ++i;
        }
        for (int j = 0; j < legs.Length; ++j)
        {
            legs[j].SetUpBodyParts(jdController, ag, groundLayers, ref i);
        }

        var rigCtrl = GetComponent<MapMultiBodyBaseToRefModel>();
        for (int i2 = 0; i2 < rigCtrl.bodyPartMasses.Length; ++i2)
        {
        }
    }

    /// <summary>
    /// Built on the first call, with the torso parts first and then each leg's joints in order, and
    /// reused afterwards, so bodies added later are not included.
    /// </summary>
    public Rigidbody[] GetAllBodies()
    {
        if (_cachedRigidBodies != null)
        {
            return _cachedRigidBodies;
        }
        var rigidBodies = new List<Rigidbody>();

        for (int i = 0; i < torsoBodyParts.Length; ++i)
        {
            rigidBodies.Add(torsoBodyParts[i].myRigidbody);
        }
        for (int i = 0; i < legs.Length; ++i)
        {
            for (int j = 0; j < legs[i].joints.Length; ++j)
            {
                rigidBodies.Add(legs[i].joints[j].GetComponent<Rigidbody>());
            }
        }
        _cachedRigidBodies = rigidBodies.ToArray();
        return _cachedRigidBodies;
    }


    private Rigidbody[] _cachedRigidBodies;

    /// <summary>
    /// Sets physicsRig and the solver iterations when the object loads; Init repeats both.
    /// </summary>
    public void Awake()
    {
        physicsRig = GetComponent<MapMultiBodyBaseToRefModel>();

        var rigidbodies = GetComponentsInChildren<Rigidbody>();
        for (int i = 0; i < rigidbodies.Length; ++i)
        {
            rigidbodies[i].solverIterations = Gravity.solverIterations;
            rigidbodies[i].solverVelocityIterations = Gravity.velocitySolverIterations;
        }
    }

    /// <summary>
    /// Logs the largest distance from the hips' collider center to any foot's collider center, or 0
    /// when there are no feet.
    /// </summary>
    [ContextMenu("Measure Leg Extension")]
    public void MeasureLegExtension()
    {
        var max = 0f;
        for (int i = 0; i < feet.Length; ++i)
        {
            var d = Vector3.Distance(hips.GetColliderBoundsCenter_wld(), feet[i].GetColliderBoundsCenter_wld());
            if (d > max)
            {
                max = d;
            }
        }
        Debug.Log("Max " + max);
    }

    /// <summary>
    /// Rig whose bodyPartMasses array sets the action-vector layout; Awake and Init assign it.
    /// </summary>
    MapMultiBodyBaseToRefModel physicsRig;
    bool _initialized;
}
