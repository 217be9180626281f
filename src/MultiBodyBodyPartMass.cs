/*
 * Drives one articulated body part of a physics ragdoll from a slice of neural-network output.
 * Validate checks the drive type against the declared degrees of freedom. Init must run before
 * anything else: it caches the Rigidbody, colliders, ConfigurableJoint and rod-leg controller,
 * reads the joint limits, measures collider extents around the centre of mass, captures the
 * joint-space frame and sizes rawNNOutputBuffer. A caller then fills rawNNOutputBuffer,
 * MapRawNNOutputToJointTargets turns it into a target rotation, spring strengths and an optional
 * rod extension, and ApplyNNOutputToJoint writes those into the joint drives. The collider
 * measurements also feed a sphere cast that measures distance to the ground.
 */
using System;
using MLAgents;
using UnityEngine;
using UnityEngine.Serialization;

public class MultiBodyBodyPartMass : MonoBehaviour
{
    /// <summary>
    /// Selects how many rotational axes the network drives and whether a translational rod
    /// extension along local z is driven as well; GetNumRotDOFForJointType and GetNumInActionVector
    /// derive their counts from it.
    /// </summary>
    public enum JointDriveType
    {
        quaternion_3DOF,
        quaternion_2DOF,
        quaternion_1DOF,
        noJoint,
        rodExt_and_quaternion_3DOF
    }

    public bool isEndEffector;

//!!!!!!!!!!!!!!!!!!!Start Abandoned Stuff
    [FormerlySerializedAs("strengthFactor")]
    public float DEPR_strengthFactor = 1f;
//!!!!!!!!!!!!!!!!!!!End Abandoned Stuff

    public ReferenceBodyPartMass.Role role;
    public ReferenceBodyPartMass.SymetryRole symetryRole;
    /// <summary>
    /// Index into jointSettings.jnts for this part's strength factors, and into a RewardPoseMask's
    /// limbs when pose duration is scored.
    /// </summary>
    public int idxInBodyPartList;

    //NOTE: This one actually affects collisions:
    public Collider[] collidersToIgnore;

    public float db_jointStrRaw;
    public float db_jointStr;
    /// <summary>
    /// In this code only Validate reads it: it must be 1 to 3, at least 2 for quaternion_3DOF and 3
    /// for rodExt_and_quaternion_3DOF; the drive logic itself goes by jointDriveType.
    /// </summary>
    public int numJntDegreesOfFreedom;
    public JointDriveType jointDriveType;
    /// <summary>
    /// Filled by Init from the ConfigurableJoint, with one entry per rotational DOF in x, y, z
    /// order.
    /// </summary>
    [HideInInspector]
    public BugLegMotor.Limit[] jointLimits;
    
    /// <summary>
    /// Results of MapRawNNOutputToJointTargets, held until ApplyNNOutputToJoint copies them into
    /// the joint; the target rotation is assigned to targetRotation as it stands.
    /// </summary>
    [HideInInspector]
    public Quaternion NNOutput_JntTargetRot;
    [HideInInspector]
    public float NNOutput_JntRotStr;
    [HideInInspector]
    public float NNOutpu_JntRodExtension;
    [HideInInspector]
    public float NNOutput_JntExtensionStr;

    /// <summary>
    /// Last spring values written by SetRotJointStrength and SetTransJointStrength.
    /// </summary>
    [HideInInspector]
    public float currentRotSpringStrength;
    [HideInInspector]
    public float currentTransSpringStrength;

    /// <summary>
    /// Scale for the network's angle output; Init only ever raises it to the largest absolute joint
    /// limit, so a serialized value above all limits is kept.
    /// </summary>
    public float maxRotationLimit_deg;    
    /// <summary>
    /// Last angle in degrees produced by ConvertAngleAxisNNOutput2QuatRot for this part.
    /// </summary>
    public float db_targetRotationFromDefault_jntSpc;
    
    [System.NonSerialized] [HideInInspector]
    public Rigidbody myRigidbody;
    [System.NonSerialized] [HideInInspector]
    public FootRewardInfo myFootRewardInfo;
    /// <summary>
    /// Set by InitJointSpace; LocalToJointSpace places a local rotation between this and
    /// toJointSpaceDefault.
    /// </summary>
    [HideInInspector]
    public Quaternion toJointSpaceInverse;

    [HideInInspector]
    public Quaternion toJointSpaceDefault;

    /// <summary>
    /// Rotation relative to the connected body, captured when InitJointSpace ran; it is the rest
    /// pose that joint targets are measured from.
    /// </summary>
    [HideInInspector]
    public Quaternion defaultLocalRotation;
    [HideInInspector]
    public BugBodyPart myBodyPart;
    
    [HideInInspector]
    public GroundContact myGroundContact;

    //Other action vector positions...
    public int DEPR_ActionVectIdxRot;
    public int DEPR_ActionVectIdxJntStr;
    public int DEPR_ActionVectIdxAV;

    [System.NonSerialized] [HideInInspector]
    private Collider[] myColliders;

    


    [NonSerialized] [HideInInspector]
    public ConfigurableJoint myJoint;
    
    [NonSerialized] [HideInInspector]
    public GiantBugRodLegController myRodLegController;
    
    // BIG NOTE: Do not access this.rawNNOutputBuffer[] until after calling Init()
    public float[] rawNNOutputBuffer;
    /// <summary>
    /// Overwritten by CalcColliderBoundsMinDimensionAndCenter; the centre is in this transform's
    /// local space and the two dimensions are in world units.
    /// </summary>
    public Vector3 myColliderBoundsCenter_local = new Vector3(1e15f, 1e15f, 1e15f);
    public float myColliderBoundsMinDimension = -1;
    public float myColliderBoundsMaxDimension = -1;
    
    /// <summary>
    /// Only logs failed assertions. Hands are exempt from the rule that only the pelvis may be
    /// noJoint. It also caches myRodLegController, which Init looks up again.
    /// </summary>
    public void Validate()
    {
        bool isjoint = GetComponent<ConfigurableJoint>() != null;
        if (role != ReferenceBodyPartMass.Role.Hand)
        {
            Debug.Assert(jointDriveType != JointDriveType.noJoint || role == ReferenceBodyPartMass.Role.Pelvis,
                $"Only the pelvis should be a noJoint type: {gameObject.name} {name}");
        }
        Debug.Assert(numJntDegreesOfFreedom <= 3, "Max Num DOF: 3");
        Debug.Assert(numJntDegreesOfFreedom >= 1 || jointDriveType == JointDriveType.noJoint, "Min Num DOF: 1");
        Debug.Assert(numJntDegreesOfFreedom >= 2 || !(jointDriveType == JointDriveType.quaternion_3DOF || jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF),
            "Num DOF incompatible with joint type");
        Debug.Assert(numJntDegreesOfFreedom >= 3 || !(jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF),
            "Num DOF incompatible with joint type");
        
        Debug.Assert(numJntDegreesOfFreedom >= 3 || jointDriveType != JointDriveType.rodExt_and_quaternion_3DOF, 
            "Joint type rodExt_and_quaternion_3DOF must have DOF = 3.");

        myRodLegController = GetComponent<GiantBugRodLegController>();
        
        if (jointDriveType != JointDriveType.rodExt_and_quaternion_3DOF)
        {
            Debug.Assert(myRodLegController == null, "GiantBodyRodLegController is expected for RodExt joints. " + gameObject.name);
        }
    }

    /// <summary>
    /// Must run before network output is mapped, because it fills the cached components and sizes
    /// rawNNOutputBuffer from jointDriveType; changing the drive type afterwards needs another
    /// Init.
    /// </summary>
    public void Init()
    {
        if (myGroundContact == null)
        {
            myGroundContact = GetComponent<GroundContact>();
        }
        // A GroundContact is added when none is assigned or found, so every initialised part has
        // one.
        if (myGroundContact == null)
        {
            myGroundContact = gameObject.AddComponent<GroundContact>();
        }
        
        myRigidbody = GetComponent<Rigidbody>();
        myColliders = GetComponentsInChildren<Collider>();
        myJoint = GetComponent<ConfigurableJoint>();
        myFootRewardInfo = GetComponent<FootRewardInfo>();
        myRodLegController = GetComponent<GiantBugRodLegController>();

        // Every collider on this object and its children ignores every listed collider; an empty
        // list changes nothing.
        for (int i = 0; i < collidersToIgnore.Length; i++)
        {
            for (int j = 0; j < myColliders.Length; j++)
            {
                Physics.IgnoreCollision(myColliders[j], collidersToIgnore[i]);
            }
        }

        // The pelvis and parts without a ConfigurableJoint leave jointLimits and
        // maxRotationLimit_deg as they were.
        if (myJoint != null && role != ReferenceBodyPartMass.Role.Pelvis)
        {
            ConfigurableJoint physJ = myJoint;
            int numDOF = GetNumRotDOFForJointType();
            // Sized by the rotational DOF of the drive type; a noJoint part that still has a
            // ConfigurableJoint gets a zero-length array here, so index 0 is written only when
            // numDOF > 0.
            jointLimits = new BugLegMotor.Limit[numDOF];
            BugLegMotor.Limit limit;
            limit = new BugLegMotor.Limit();
            limit.low = physJ.lowAngularXLimit.limit;
            limit.high = physJ.highAngularXLimit.limit;
            if (numDOF > 0)
                jointLimits[0] = limit;

            if (numDOF > 1)
            {
                limit = new BugLegMotor.Limit();
                // ConfigurableJoint's Y and Z limits are symmetric, so low is the negated limit.
                limit.low = -physJ.angularYLimit.limit;
                limit.high = physJ.angularYLimit.limit;
                jointLimits[1] = limit;
            }

            if (numDOF > 2)
            {
                limit = new BugLegMotor.Limit();
                limit.low = -physJ.angularZLimit.limit;
                limit.high = physJ.angularZLimit.limit;
                jointLimits[2] = limit;
            }

            // Example: X limits of -40 to 70 and a Y limit of 30, with a stored value of 0, give
            // maxRotationLimit_deg = 70.
            if (numDOF >= 1)
            {
                limit = jointLimits[0];
                maxRotationLimit_deg = Mathf.Max(maxRotationLimit_deg, Mathf.Abs(limit.low), Mathf.Abs(limit.high));
            }

            if (numDOF >= 2)
            {
                limit = jointLimits[1];
                maxRotationLimit_deg = Mathf.Max(maxRotationLimit_deg, Mathf.Abs(limit.low), Mathf.Abs(limit.high));
            }
            
            if (numDOF >= 3)
            {
                limit = jointLimits[2];
                maxRotationLimit_deg = Mathf.Max(maxRotationLimit_deg, Mathf.Abs(limit.low), Mathf.Abs(limit.high));
            }
        }
        // Bounds and joint space are recomputed on every Init, and the joint frame is taken from
        // the pose the part has at that moment.
        CalcColliderBoundsMinDimensionAndCenter();
        
        InitJointSpace();

        // The length equals GetNumInActionVector: for example 5 for quaternion_3DOF, 7 for
        // rodExt_and_quaternion_3DOF and 0 for noJoint.
        rawNNOutputBuffer = new float[GetNumInActionVector()];
    }
    
    
    
    /// <summary>
    /// Can also be run from the component's context menu. It measures around the Rigidbody's centre
    /// of mass. The max dimension is the distance from that point to the farthest corner of any
    /// collider's world box. The min dimension is the radius of a lone capsule, otherwise 0.6 times
    /// the smallest half-extent of a box holding the centre and every collider box.
    /// </summary>
    [ContextMenu("CalcColliderBoundsMinDimensionAndCenter")]
    public void CalcColliderBoundsMinDimensionAndCenter()
    {
        myRigidbody = GetComponent<Rigidbody>();
        myColliderBoundsMinDimension = float.MaxValue;
        myColliderBoundsMaxDimension = -1f;

        // Rigidbody.centerOfMass is relative to the transform, which is why it is stored as the
        // local centre and converted to world space below.
        myColliderBoundsCenter_local = myRigidbody.centerOfMass;
        
        Vector3 myColliderBoundsCenter_wld = transform.TransformPoint(myColliderBoundsCenter_local);
        Collider[] colliders = GetComponentsInChildren<Collider>();
        
        
        //The center will be myColliderBoundsCenter_local
        Bounds localBound = new Bounds((myColliderBoundsCenter_wld), Vector3.zero);
        for (int i = 0; i < colliders.Length; i++)
        {
            // Collider.bounds is a world-space axis-aligned box; its eight corners are min, max
            // and the six mixed corners built below.
            Bounds worldBound = colliders[i].bounds;
            localBound.Encapsulate(worldBound);
            
            // World bound points.
            Vector3 w1 = worldBound.min;
            Vector3 w2 = worldBound.max;
            
            Vector3 w3 = new Vector3(w1.x, w1.y, w2.z);
            Vector3 w4 = new Vector3(w1.x, w2.y, w1.z);
            Vector3 w5 = new Vector3(w2.x, w1.y, w1.z);
            Vector3 w6 = new Vector3(w1.x, w2.y, w2.z);
            
            Vector3 w7 = new Vector3(w2.x, w1.y, w2.z);
            Vector3 w8 = new Vector3(w2.x, w2.y, w1.z);
        
            myColliderBoundsMaxDimension = (Mathf.Max(Vector3.Distance(w1, myColliderBoundsCenter_wld), myColliderBoundsMaxDimension));
            myColliderBoundsMaxDimension = (Mathf.Max(Vector3.Distance(w2, myColliderBoundsCenter_wld), myColliderBoundsMaxDimension));
            myColliderBoundsMaxDimension = (Mathf.Max(Vector3.Distance(w3, myColliderBoundsCenter_wld), myColliderBoundsMaxDimension));
            myColliderBoundsMaxDimension = (Mathf.Max(Vector3.Distance(w4, myColliderBoundsCenter_wld), myColliderBoundsMaxDimension));
            myColliderBoundsMaxDimension = (Mathf.Max(Vector3.Distance(w5, myColliderBoundsCenter_wld), myColliderBoundsMaxDimension));
            
            myColliderBoundsMaxDimension = (Mathf.Max(Vector3.Distance(w6, myColliderBoundsCenter_wld), myColliderBoundsMaxDimension));
            myColliderBoundsMaxDimension = (Mathf.Max(Vector3.Distance(w7, myColliderBoundsCenter_wld), myColliderBoundsMaxDimension));
            myColliderBoundsMaxDimension = (Mathf.Max(Vector3.Distance(w8, myColliderBoundsCenter_wld), myColliderBoundsMaxDimension));
        }

        if (colliders.Length == 1 && colliders[0] is CapsuleCollider)
        {
            myColliderBoundsMinDimension = ((CapsuleCollider) colliders[0]).radius;
        }
        else
        {
            // Example: half-extents of (0.2, 0.5, 0.1) give 0.1 * 0.6 = 0.06.
            myColliderBoundsMinDimension = (Mathf.Min(localBound.extents.x, localBound.extents.y, localBound.extents.z));
            myColliderBoundsMinDimension *= 0.6f;//feet nice and tiny to better simulate distance.            
        }
    }

    public Collider[] GetColliders()
    {
        return myColliders;
    }
    
    
    /// <summary>
    /// Union of the world boxes of the colliders cached by Init, so it needs Init first and at
    /// least one collider.
    /// </summary>
    public Bounds GetEncapsulatingColliderBounds_wld()
    {
        if (myColliders.Length == 1)
        {
            return (myColliders[0].bounds);            
        }
        
        Bounds euler = myColliders[0].bounds;
        for (int i = 1; i < myColliders.Length; i++)
        {
            euler.Encapsulate(myColliders[i].bounds);
        }

        return euler;
    }

    /// <summary>
    /// Convenience overload that discards the hit normal.
    /// </summary>
    public float MeasureHeightUsingSphereCast(LayerMask groundLayers, Vector3 castDir)
    {
        Vector3 ignore;
        return MeasureHeightUsingSphereCast(groundLayers, castDir, out ignore);
    }
    /// <summary>
    /// Sweeps a sphere of radius myColliderBoundsMinDimension from the collider bounds centre along
    /// castDir, up to 1000 units, against groundLayers only. On a hit it returns the straight
    /// distance from the centre to the contact point, not the sweep distance, along with the
    /// surface normal. On a miss it returns 1000 with normal -castDir.
    /// </summary>
    public float MeasureHeightUsingSphereCast(LayerMask groundLayers, Vector3 castDir, out Vector3 normal)
    {        
        Vector3 wldCenter = GetColliderBoundsCenter_wld();
        float wldRadius = myColliderBoundsMinDimension;
        
        RaycastHit wldResult = new RaycastHit();
        float wldDiam = 1000;
        wldResult.distance = wldDiam;
        wldResult.normal = -castDir;
        if (Physics.SphereCast(wldCenter, wldRadius, castDir, out wldResult, wldDiam, groundLayers) == false)
        {
            normal = -castDir;
            return wldDiam;
        }
        normal = wldResult.normal;
        return Vector3.Distance(wldResult.point, wldCenter);
    }

    public Vector3 GetColliderBoundsCenter_wld()
    {
        return (transform.TransformPoint(myColliderBoundsCenter_local));
    }

    /// <summary>
    /// Builds the joint frame from axis (x) and secondaryAxis: z = axis × secondary and y = z ×
    /// axis, both normalised, and LookRotation(z, y) maps that frame into local space. Without a
    /// joint or connected body all three rotations become identity, and LocalToJointSpace then
    /// returns only the inverse of its input.
    /// </summary>
    public void InitJointSpace()
    {
        myJoint = GetComponent<ConfigurableJoint>();

        if (myJoint != null && myJoint.connectedBody != null)
        {
            defaultLocalRotation = localRotationRelToJntParent;

            Vector3 zVec = Vector3.Cross(myJoint.axis, myJoint.secondaryAxis).normalized;
            Vector3 yVec = Vector3.Cross(zVec, myJoint.axis).normalized;
            Quaternion oldToNew = Quaternion.LookRotation(zVec, yVec);

            toJointSpaceInverse = Quaternion.Inverse(oldToNew);
            toJointSpaceDefault = defaultLocalRotation * oldToNew;
        }
        else
        {
            defaultLocalRotation = Quaternion.identity;
            toJointSpaceInverse = Quaternion.identity;
            toJointSpaceDefault = Quaternion.identity;
        }
    }

    /// <summary>
    /// This body's rotation relative to the connected body; it needs myJoint and its connectedBody
    /// to be set.
    /// </summary>
    Quaternion localRotationRelToJntParent
    {
        get
        {
            return (Quaternion.Inverse(myJoint.connectedBody.rotation) * transform.rotation);
        }
    }

    /// <summary>
    /// Converts a rotation relative to the connected body into targetRotation space; passing
    /// defaultLocalRotation gives identity, which is the rest pose.
    /// </summary>
    public void SetJointTargetRotation_local(Quaternion localRot)
    {
        myJoint.targetRotation =
            LocalToJointSpace(localRot);
    }

    Quaternion LocalToJointSpace(Quaternion localRot)
    {
        return (toJointSpaceInverse * Quaternion.Inverse(localRot) * toJointSpaceDefault);
    }

    /// <summary>
    /// Returns -1, after logging, only for a value outside the enum's five members.
    /// </summary>
    public int GetNumRotDOFForJointType()
    {
        if (jointDriveType == JointDriveType.noJoint)
            return 0;
        
        if (jointDriveType == JointDriveType.quaternion_1DOF)
            return 1;
        
        if (jointDriveType == JointDriveType.quaternion_2DOF)
            return 2;
        
        if (jointDriveType == JointDriveType.quaternion_3DOF)
            return 3;

        if (jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF)
            return 3;
        
        Debug.LogError("Unhandled joint drive type.");
        return -1;
    }
    
    //For each bodyPartMass, this tells us how many rawNNOutput[] will be used to drive its joints and keep alive
    public int GetNumInActionVector()
    {
        // This is the layout MapRawNNOutputToJointTargets reads: one axis component per rotational
        // DOF, one angle and one rotation strength. For example, quaternion_2DOF gives 2 + 1 + 1 =
        // 4.
        if (jointDriveType == JointDriveType.quaternion_1DOF ||
            jointDriveType == JointDriveType.quaternion_2DOF ||
            jointDriveType == JointDriveType.quaternion_3DOF )
        {
            int ankleRotDim = GetNumRotDOFForJointType();
            int ankleJntStrDim = 1;
            int ankleAnimSpeedDim = 1;
            return ankleRotDim + ankleJntStrDim + ankleAnimSpeedDim;       
        }

        // For the rod type the values are the x, y, z axis and angle (4), then rotation strength,
        // extension and translational strength, 7 in all.
        if (jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF)
        {
            int ankleRotDim = 4;
            int extToggleDim = 1;
            int transStrJntStrDim = 1;
            int ankleAnimSpeedDim = 1;

            //Throw in an extra, because we are ignoring animation speed right now and it's turned off by default:
            return ankleRotDim + extToggleDim + transStrJntStrDim + ankleAnimSpeedDim;       
        }
        
        // noJoint parts take no network output.
        return 0;
    }
    
    

    /// <summary>
    /// Reads rawNNOutputBuffer from index 0 in the order GetNumInActionVector counts: rotation
    /// values and rotation strength, then extension and translational strength for the rod type.
    /// Strengths map -1..1 onto 0..1 before scaling; for example, 0 with maxRotSpringStrength 1000
    /// and strengthRot_01 0.5 gives 250. Nothing is written to the joint here.
    /// </summary>
    public void MapRawNNOutputToJointTargets(float strengthScale, PoweredRagdollProfileSO.ArticulatedBodySettings articulatedBodySettings, PoweredRagdollProfileSO.JointStrengthSet jointSettings)
    {
        int rawIdx = 0;
        if (jointDriveType == JointDriveType.quaternion_1DOF ||
            jointDriveType == JointDriveType.quaternion_2DOF ||
            jointDriveType == JointDriveType.quaternion_3DOF ||
            jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF)
        {
            NNOutput_JntTargetRot = MapRawNNOutputToJointTargetRots(ref rawIdx);

            float ndbJntStr = rawNNOutputBuffer[rawIdx++];
            NNOutput_JntRotStr = (ndbJntStr * 0.5f + 0.5f) * articulatedBodySettings.maxRotSpringStrength * jointSettings.jnts[idxInBodyPartList].strengthRot_01;
        }
        
        if (jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF)
        {
            float extToggle = rawNNOutputBuffer[rawIdx++];
            // The extension is not remapped: it is the raw value times maxDeltaLength, so a
            // negative output gives a negative target along z. It needs myRodLegController, which
            // Init finds.
            NNOutpu_JntRodExtension = extToggle * myRodLegController.maxDeltaLength;
            
            float transStr = rawNNOutputBuffer[rawIdx++];
            NNOutput_JntExtensionStr = (transStr * 0.5f + 0.5f) * articulatedBodySettings.maxTransZSpringStrength * jointSettings.jnts[idxInBodyPartList].strengthTransZ_01;
        }
    }

    /// <summary>
    /// Writes the values from the last MapRawNNOutputToJointTargets call; the rod extension goes to
    /// the z of targetPosition and its drive is zDrive.
    /// </summary>
    public void ApplyNNOutputToJoint(PoweredRagdollProfileSO.ArticulatedBodySettings articulatedBodySettings, PoweredRagdollProfileSO.JointStrengthSet jointSettings)
    {
        if (jointDriveType == JointDriveType.quaternion_1DOF ||
            jointDriveType == JointDriveType.quaternion_2DOF ||
            jointDriveType == JointDriveType.quaternion_3DOF ||
            jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF)
        {
            myJoint.targetRotation = NNOutput_JntTargetRot;
            SetRotJointStrength(NNOutput_JntRotStr, articulatedBodySettings, jointSettings);
        }
        
        if (jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF)
        {
            myJoint.targetPosition = new Vector3(0, 0, NNOutpu_JntRodExtension);
            SetTransJointStrength(NNOutput_JntExtensionStr, articulatedBodySettings, jointSettings);
        }    
        
        
    }

    /// <summary>
    /// Reads x, then y and z only for 2 and 3 DOF, then the angle, advancing idx past each value;
    /// axis components that are not read stay 0, so with 1 DOF the axis lies along x.
    /// </summary>
    Quaternion MapRawNNOutputToJointTargetRots(ref int idx)
    {
        float y, z;
        y = z = 0;

        float x = rawNNOutputBuffer[idx++];
        
        int numRotDataRawNNOutput = GetNumRotDOFForJointType();
        if (numRotDataRawNNOutput >= 2)
        {
            y = rawNNOutputBuffer[idx++];
        }
        if (numRotDataRawNNOutput >= 3)
        {
            z = rawNNOutputBuffer[idx++];
        }

        float angle11 = rawNNOutputBuffer[idx++];

        float debug_y = numRotDataRawNNOutput >= 2 ? y : 0;
        float debug_z = numRotDataRawNNOutput >= 3 ? z : 0;
        
        return (ConvertAngleAxisNNOutput2QuatRot(x, debug_y, debug_z, angle11, maxRotationLimit_deg, ref db_targetRotationFromDefault_jntSpc));
    }

   

    /// <summary>
    /// The axis is normalised, so only its direction counts, and angle_11 maps -1..1 onto
    /// 0..maxRotation_deg. Example: maxRotation_deg 60 with angle_11 0 gives 30°, while angle_11 -1
    /// gives 0° and so identity.
    /// </summary>
    public static Quaternion ConvertAngleAxisNNOutput2QuatRot(float x, float y, float z, float angle_11, float maxRotation_deg, ref float db_output)
    {
        Vector3 axis = new Vector3(x, y, z);
        axis.Normalize();
        
        float angle_deg = maxRotation_deg * (angle_11 * 0.5f + 0.5f); 
        db_output = angle_deg;
      
        if (angle_deg < (1e-6f))
        {
            return Quaternion.identity;
        }

        return QuaternionUtils.ConvertToSmallestPathAroundSphere(Quaternion.AngleAxis(angle_deg, axis));        
    }

    [HeaderAttribute("Testing =================")]
    public float[] test_NNOutputBuffer;
    
    /// <summary>
    /// Context-menu test: takes settings from the first brain and first joint set of the parent
    /// BugCrawlerAgent, runs Init, and copies test_NNOutputBuffer in, which must be at least as
    /// long as rawNNOutputBuffer. It then maps and applies the output.
    /// </summary>
    [ContextMenu("Test Set Leg Position")]
    public void Test_DriveLeg()
    {
        PoweredRagdollProfileSO.ArticulatedBodySettings articulatedBodySettings =
            GetComponentInParent<BugCrawlerAgent>().allBrains[0].brainConfig.poweredRagdollProfiles
                .articulatedBodySettings;
        PoweredRagdollProfileSO.JointStrengthSet jointSettings =
            GetComponentInParent<BugCrawlerAgent>().allBrains[0].brainConfig.poweredRagdollProfiles.jointSets[0];


        Init();
        
        for (int i = 0; i < rawNNOutputBuffer.Length; i++)
        {
            rawNNOutputBuffer[i] = test_NNOutputBuffer[i];
        }
        
        MapRawNNOutputToJointTargets(1f, articulatedBodySettings, jointSettings);
        ApplyNNOutputToJoint(articulatedBodySettings, jointSettings);
    }

    /// <summary>
    /// The spring is the given value and the damper is that value times springDamperFraction; for
    /// example, 200 with a fraction of 0.1 gives a damper of 20. Max force is the profile limit
    /// times this joint's strengthRot_01. Slerp mode sets only slerpDrive, and other modes set the
    /// X and YZ drives.
    /// </summary>
    public float SetRotJointStrength(float rawVal, PoweredRagdollProfileSO.ArticulatedBodySettings rigidBodySettings, PoweredRagdollProfileSO.JointStrengthSet jointSettings)
    {
        JointDrive jd = new JointDrive();
        jd.positionSpring = rawVal;
        jd.positionDamper = rawVal * rigidBodySettings.springDamperFraction;
        jd.maximumForce = rigidBodySettings.GetMaxRotJointForceLimit() * jointSettings.jnts[idxInBodyPartList].strengthRot_01;

        if (myJoint.rotationDriveMode == RotationDriveMode.Slerp)
        {
            myJoint.slerpDrive = jd;
        }
        else
        {
            myJoint.angularXDrive = jd;
            myJoint.angularYZDrive = jd;
        }
        
        currentRotSpringStrength = jd.positionSpring;
        return (currentRotSpringStrength);
    }

    /// <summary>
    /// Uses the same spring and damper rule on zDrive, but only for the rod type. Other types only
    /// log an error, yet currentTransSpringStrength is still updated.
    /// </summary>
    public float SetTransJointStrength(float rawVal, PoweredRagdollProfileSO.ArticulatedBodySettings rigidBodySettings, PoweredRagdollProfileSO.JointStrengthSet jointSettings)
    {
        JointDrive jd = new JointDrive();
        jd.positionSpring = rawVal;
        jd.positionDamper = rawVal * rigidBodySettings.springDamperFraction;
        jd.maximumForce = rigidBodySettings.GetMaxTransJointForceLimit() * jointSettings.jnts[idxInBodyPartList].strengthTransZ_01;

        if (jointDriveType == JointDriveType.rodExt_and_quaternion_3DOF)
        {
            myJoint.zDrive = jd;
        }
        else
        {
            Debug.LogError("Should not call this unless joint type has translation.");
        }
        
        currentTransSpringStrength = jd.positionSpring;
        return (currentTransSpringStrength);
    }

}
