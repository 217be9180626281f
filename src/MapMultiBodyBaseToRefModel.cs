/*
 * Collects the per-step physical state of a multi-body creature from its body parts' rigidbodies.
 * Init must run first: it indexes every part, collects end effectors, sizes the per-part and
 * per-effector arrays, and finds feet components. CalculateWorldSpaceData then refreshes, each
 * step, the ground-contact flags, each part's centre-of-mass pose and velocities in pelvis space,
 * the mass-weighted centre of mass with its linear and angular velocity, and effector distances
 * and rotations. The getters return those stored values and ignore their frame argument.
 * CheckForPenetration separately tests every part's colliders against the ground layers.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public class MapMultiBodyBaseToRefModel : MonoBehaviour
{
    public LayerMask groundLayers;

    public Rigidbody phyRigBasePelvis; // the root and its reference model representation
    public PhysicsUtils.Axis pelvisAxisUp;
    public PhysicsUtils.Axis pelvisAxisForward = PhysicsUtils.Axis.forward;

    public MultiBodyBodyPartMass[] bodyPartMasses;         // flat list of body parts that holds the physical component, the reference model and a link to map both.
    public MultiBodyBodyPartMass[] effectors;                // Bodyparts we meature height from and use for rewards and targets etc 
    public ObservationEffectorBodyPart[] observationEffectors;         // Bodyparts we meature height from and use for rewards and targets etc 
    [HideInInspector] public FootRewardInfo[] feet;
    [HideInInspector] public Vector3[] position_comPelvisFrame;
    [HideInInspector] public Quaternion[] rotation_comPelvisFrame;
    [HideInInspector] public Vector3[] velocity_comPelvisFrame;
    [HideInInspector] public Vector3[] angularVelocity_comPelvisFrame;
    /// <summary>
    /// One entry per effector, in the same order as effectors. Refreshed in
    /// CalculateWorldSpaceData.
    /// </summary>
    [HideInInspector] Quaternion[] effectorRot_PelvisFrm; //Useful feature ...
    [HideInInspector] float[] effectorDistFromPelvisPivot;

    /// <summary>
    /// -2 until CalculateWorldSpaceData first runs; after that it holds the frame number passed in.
    /// </summary>
    public int frameCalcedWldSpaceStamp = -2;

    Vector3 centerOfMassPos_wldFrm;
    Vector3 centerOfMassVelocity_wldFrm;
    Vector3 centerOfMassAngularVelocity_wldFrm;

    [HideInInspector] public bool touchingGroundAnyBodyPart;

    [HideInInspector] public bool touchingGroundEffector;

    [HideInInspector] public bool touchingGroundFootOrToe;

    [HideInInspector] public bool touchingGroundAboveKnees;

    [HideInInspector] public bool touchingGroundAboveLegs;

    [HideInInspector] public bool touchingGroundHand;

    public Quaternion[] GetEffectorRot_PelvisFrm(int frm)
    {
        return effectorRot_PelvisFrm;
    }

    public float[] GetEffectorDistFromPelvisPivot(int frm)
    {
        return effectorDistFromPelvisPivot;
    }

    public Vector3 GetCenterOfMassPos_wldFrm(int frm)
    {
        return centerOfMassPos_wldFrm;
    }

    public Vector3 GetCenterOfMassVelocity_wldFrm(int frm)
    {
        return centerOfMassVelocity_wldFrm;
    }

    public Vector3 GetCenterOfMassAngularVelocity_wldFrm(int frm)
    {
        return centerOfMassAngularVelocity_wldFrm;
    }

    [ContextMenu("Validate")]
    public void Validate()
    {
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            bodyPartMasses[i].Validate();
        }
    }

    /// <summary>
    /// Init allocates the arrays that CalculateWorldSpaceData writes into, so it must run before
    /// that method.
    /// </summary>
    [ContextMenu("INit")]
    public void Init(BugCrawlerAgentSharedReferences data, BugCrawlerAgentPerBrainData pbd)
    {
        frameCalcedWldSpaceStamp = -2;
        position_comPelvisFrame = new Vector3[bodyPartMasses.Length];
        rotation_comPelvisFrame = new Quaternion[bodyPartMasses.Length];
        velocity_comPelvisFrame = new Vector3[bodyPartMasses.Length];
        angularVelocity_comPelvisFrame = new Vector3[bodyPartMasses.Length];

        var effectorList = new List<MultiBodyBodyPartMass>();
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            var bp = bodyPartMasses[i];

            //Generic init, creates anchor joints etc
            bp.Init();
            // This index lets CalculateWorldSpaceData look up an effector's rotation in the
            // per-part arrays.
            bp.idxInBodyPartList = i;
            if (bp.isEndEffector)
            {
                effectorList.Add(bp);
            }
        }
        var fingerAngToTouchAngConvMap = new Dictionary<ReferenceBodyPartMass.Role, float>();

        //Prepare a range mapping for ragdoll for finger touch mapping to finger angle
        if (pbd != null)
        for (int j = 0; j < pbd.brainConfig.poweredRagdollProfiles.jointSets.Length; j++)
        {
            fingerAngToTouchAngConvMap.Clear();

            //here is a JS
            var jointSet = pbd.brainConfig.poweredRagdollProfiles.jointSets[j];

            //This list has 1 elem per bodypart
            for (int k = 0; k < bodyPartMasses.Length; k++)
            {
                // jnts is read with the body-part index, so each joint set needs at least as many
                // entries as bodyPartMasses. When a role repeats, the first part with that role
                // wins.
                if (!fingerAngToTouchAngConvMap.ContainsKey(bodyPartMasses[k].role))
                {
                    fingerAngToTouchAngConvMap.Add(bodyPartMasses[k].role, jointSet.jnts[k].strengthRot_01);
                }
            }
        }

        effectors = effectorList.ToArray();
        effectorRot_PelvisFrm = new Quaternion[effectors.Length];
        effectorDistFromPelvisPivot = new float[effectors.Length];

        // Requires a BugController on the same object. Each feet entry is that controller's foot
        // with the FootRewardInfo on it, in the same order.
        var toolierFeet = GetComponent<BugController>();
        feet = new FootRewardInfo[toolierFeet.feet.Length];
        for (int i = 0; i < feet.Length; i++)
        {
            feet[i] = toolierFeet.feet[i].GetComponent<FootRewardInfo>();
        }

        var fList = GetComponentsInChildren<FootRewardInfo>();
        for (int i = 0; i < fList.Length; i++)
        {
            // Child FootRewardInfo components are initialised only when per-brain data is given,
            // and in that case data supplies the ground camera.
            if (pbd != null)
            {
                fList[i].Init(data.groundCam, pbd.brainConfig.observationsCollector.observationsData.data.ObsMaxModelDim, groundLayers, pbd);
            }
        }
    }

    ColliderDepenetrationHelper _depenetrationHelper;
    /// <summary>
    /// Returns true if any capsule, box or sphere under any body part overlaps the ground layers.
    /// Capsules count only when the vertical depenetration exceeds 0.001, while boxes and spheres
    /// count on any overlap.
    /// </summary>
    public bool CheckForPenetration(out Bounds maxDepenetration)
    {
        if (_depenetrationHelper == null)
        {
            _depenetrationHelper = new ColliderDepenetrationHelper();
        }

        bool anyIntersection = false;
        // A default Bounds sits at the origin with zero size, so Encapsulate always keeps the
        // origin. One depenetration of (0,0.02,0) gives min (0,0,0) and max (0,0.02,0).
        maxDepenetration = new Bounds();

        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            var colliders = bodyPartMasses[i].GetComponentsInChildren<Collider>();
            for (int j = 0; j < colliders.Length; j++)
            {
                if (colliders[j] is CapsuleCollider)
                {
                    var col = (CapsuleCollider)colliders[j];

                    PhysicsCapsuleUtils.CalcHeadAndFoot(col.center, col.transform.position, col.transform.rotation, col.direction, col.radius, col.height, out Vector3 head, out Vector3 foot);

                    dbgHead = head;
                    dbgFoot = foot;
                    dbgRad = col.radius;

                    if (Physics.CheckCapsule(head, foot, col.radius, groundLayers.value))
                    {
                        _depenetrationHelper.ComputeDepenetration(col, col.transform.rotation, col.transform.position, groundLayers, out Vector3 depen);
                        if (Mathf.Abs(depen.y) > 0.001f)
                        {
                            Debug.LogError("INTERSECTION " + col + " depen " + depen.ToString("f5"));
                            maxDepenetration.Encapsulate(depen);
                            anyIntersection = true;
                        }
                    }
                }
                else if (colliders[j] is BoxCollider)
                {
                    var col = (BoxCollider)colliders[j];
                    if (Physics.CheckBox(col.transform.TransformPoint(col.center), col.size * 0.5f, col.transform.rotation, groundLayers.value))
                    {
                        _depenetrationHelper.ComputeDepenetration(col, col.transform.rotation, col.transform.position, groundLayers, out Vector3 depen);
                        maxDepenetration.Encapsulate(depen);
                        Debug.LogError("INTERSECTION box " + col + " depen " + depen.ToString("f5"));
                        anyIntersection = true;
                    }
                }
                else if (colliders[j] is SphereCollider)
                {
                    var col = (SphereCollider)colliders[j];
                    if (Physics.CheckSphere(col.transform.TransformPoint(col.center), col.radius, groundLayers.value))
                    {
                        _depenetrationHelper.ComputeDepenetration(col, col.transform.rotation, col.transform.position, groundLayers, out Vector3 depen);
                        maxDepenetration.Encapsulate(depen);
                        Debug.LogError("INTERSECTION sphere " + col + " depen " + depen.ToString("f5"));
                        anyIntersection = true;
                    }
                }
                else
                {
                    Debug.LogError("Unsupported collider type. " + colliders[j]);
                }
            }
        }

        return anyIntersection;
    }

    public MultiBodyBodyPartMass GetLowestBodyPart()
    {
        // Needs at least one body part. It compares transform y positions, and on a tie the
        // earlier part is kept.
        var lowest = bodyPartMasses[0];
        for (int i = 1; i < bodyPartMasses.Length; i++)
        {
            if (bodyPartMasses[i].transform.position.y < lowest.transform.position.y)
            {
                lowest = bodyPartMasses[i];
            }
        }

        return lowest;
    }

    public Rigidbody[] GetRigidbodies()
    {
        // Builds a new array on each call, in bodyPartMasses order.
        var rigidbodies = new Rigidbody[bodyPartMasses.Length];
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            rigidbodies[i] = bodyPartMasses[i].GetComponent<Rigidbody>();
        }
        return rigidbodies;
    }


    [ContextMenu("Collect Features")]
    public void CalculateWorldSpaceData(int frame)
    {
        frameCalcedWldSpaceStamp = frame;

        //Which joints do we want to take into account std reinforce grounded
        touchingGroundAnyBodyPart = false;
        touchingGroundEffector = false;
        touchingGroundFootOrToe = false;
        touchingGroundAboveKnees = false;
        touchingGroundAboveLegs = false;
        touchingGroundHand = false;

        //B4 we get going
        for (int j = 0; j < bodyPartMasses.Length; j++)
        {
            var o = bodyPartMasses[j];
            if (o.myGroundContact.touchingGround)
            {
                touchingGroundAnyBodyPart = true;

                if(o.isEndEffector)
                    touchingGroundEffector = true;

                if (o.role == ReferenceBodyPartMass.Role.Foot || o.role == ReferenceBodyPartMass.Role.Toe)
                    touchingGroundFootOrToe = true;

                // A part counts as above the knees unless it is a foot, toe or Leg0FromFoot. Above
                // the legs also excludes Leg1FromFoot, so a Leg1FromFoot contact sets only the
                // first of these two flags.
                if (!(o.role == ReferenceBodyPartMass.Role.Foot || o.role == ReferenceBodyPartMass.Role.Toe || o.role == ReferenceBodyPartMass.Role.Leg0FromFoot))
                    touchingGroundAboveKnees = true;

                if (!(o.role == ReferenceBodyPartMass.Role.Foot || o.role == ReferenceBodyPartMass.Role.Toe || o.role == ReferenceBodyPartMass.Role.Leg0FromFoot || o.role == ReferenceBodyPartMass.Role.Leg1FromFoot))
                    touchingGroundAboveLegs = true;

                if (o.role == ReferenceBodyPartMass.Role.Hand)
                    touchingGroundHand = true;
            }
        }

        var anchorRoot = phyRigBasePelvis.transform;
        // Computed once before the loop and reused for each part's rotation.
        var anchorRootRotationInv = Quaternion.Inverse(anchorRoot.rotation);

        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            var bodyPartRigidbody = bodyPartMasses[i].GetComponent<Rigidbody>();
            // Moves the rigidbody's local centre of mass to world space, then into the pelvis
            // transform's local space, which includes its scale.
            position_comPelvisFrame[i] = anchorRoot.InverseTransformPoint(bodyPartMasses[i].transform.TransformPoint(bodyPartRigidbody.centerOfMass));
            rotation_comPelvisFrame[i] = anchorRootRotationInv * bodyPartMasses[i].transform.rotation;
            // Only rotated into pelvis axes, with no pelvis motion subtracted, so these are world
            // velocities seen along pelvis axes.
            velocity_comPelvisFrame[i] = anchorRoot.InverseTransformDirection(bodyPartRigidbody.velocity);
            angularVelocity_comPelvisFrame[i] = anchorRoot.InverseTransformDirection(bodyPartRigidbody.angularVelocity);
        }

        //Create some useful summary features
        {
            centerOfMassPos_wldFrm = CalcCenterOfMass(bodyPartMasses);
            CalcVelocityCOM(bodyPartMasses, centerOfMassPos_wldFrm, out centerOfMassVelocity_wldFrm, out centerOfMassAngularVelocity_wldFrm);

            //Calced every frame == cheap
            for (int i = 0; i < effectors.Length; i++)
            {
                effectorDistFromPelvisPivot[i] = Vector3.Distance(effectors[i].transform.position, phyRigBasePelvis.position);
                // Reuses the pelvis-frame rotation computed above, found through the index Init
                // assigned.
                effectorRot_PelvisFrm[i] = rotation_comPelvisFrame[effectors[i].idxInBodyPartList];
            }
        }
    }

    /// <summary>
    /// Mass-weighted mean of each part's world centre of mass. Masses 1 at x=0 and 3 at x=4 give
    /// 12/4 = 3. A zero mass is logged but still summed.
    /// </summary>
    [ContextMenu("Calc Center Of Mass")]
    public static Vector3 CalcCenterOfMass(MultiBodyBodyPartMass[] bodyPartMasses)
    {
        var centerOfMassPos = Vector3.zero;
        float collectiveMass = 0.0f;
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            var bodyPartRigidbody = bodyPartMasses[i].myRigidbody;
            if(bodyPartRigidbody.mass == 0.0f)
            {
                Debug.LogError("BodyPartMass was zero " + bodyPartMasses[i]);
            }
            centerOfMassPos += bodyPartRigidbody.mass * bodyPartMasses[i].transform.TransformPoint(bodyPartRigidbody.centerOfMass);
            collectiveMass += bodyPartRigidbody.mass;
        }

        return centerOfMassPos / collectiveMass;
    }

    /// <summary>
    /// Linear velocity is total momentum divided by total mass. The angular estimate averages, over
    /// the parts, the cross product of each part's offset from the given centre of mass with its
    /// velocity relative to the centre-of-mass velocity, divided by the squared offset. For
    /// example, an offset of (1,0,0) and relative velocity (0,2,0) give (0,0,2).
    /// </summary>
    public static void CalcVelocityCOM(MultiBodyBodyPartMass[] bodyPartMasses, Vector3 freshlyCalcedCOMPos_wld, out Vector3 velocityCOM_wld, out Vector3 angularVelocity_wld)
    {
        float collectiveMass = 0.0f;
        var velocityCOM = Vector3.zero;
        var angularVelocitySum = Vector3.zero;
        float sumDist = 0f;
        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            var r = bodyPartMasses[i].myRigidbody;
            Vector3 momentum = r.velocity * r.mass;
            velocityCOM += momentum;
            collectiveMass += r.mass;
        }
        velocityCOM_wld = velocityCOM / collectiveMass;

        // With a single part there is no offset to measure from, so that part's own angular
        // velocity is used instead.
        if (bodyPartMasses.Length > 1)
        {
            for (int i = 0; i < bodyPartMasses.Length; i++)
            {
                var r = bodyPartMasses[i].myRigidbody;
                Vector3 pdiff = r.transform.position - freshlyCalcedCOMPos_wld;
                float magnitude = pdiff.magnitude;
                sumDist += magnitude;
                Vector3 angularMomentum = Vector3.Cross(pdiff, r.velocity - velocityCOM_wld) / (magnitude * magnitude);
                angularVelocitySum += angularMomentum;
            }
        }
        else
        {
            angularVelocitySum = bodyPartMasses[0].myRigidbody.angularVelocity;
        }
        // The sum is divided by the part count, not by mass, so every part has equal weight.
        angularVelocity_wld = angularVelocitySum / bodyPartMasses.Length;
    }

    public void DebugRotateAndOffset(Vector3 offset, Quaternion rotate)
    {
        // ToAngleAxis gives degrees, which is the unit RotateAround expects.
        rotate.ToAngleAxis(out float angle, out Vector3 axis);

        // The pivot is read once before the loop, so moving parts (possibly including the pelvis
        // itself) does not shift it partway through.
        var pRb_Pos = phyRigBasePelvis.position;

        for (int i = 0; i < bodyPartMasses.Length; i++)
        {
            bodyPartMasses[i].transform.RotateAround(pRb_Pos, axis, angle);
            bodyPartMasses[i].transform.position += offset;
        }
    }

    void OnDrawGizmos()
    {
    }

    Vector3 dbgHead;
    Vector3 dbgFoot;
    float dbgRad;

    public bool debugGizmosShowCOMs;
}
