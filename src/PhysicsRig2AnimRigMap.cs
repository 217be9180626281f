using UnityEngine;

/// <summary>
/// Maps each physics bone to an animated bone and precomputes rest rotations. The physics rig can
/// then be posed from the animation.
/// </summary>
public class PhysicsRig2AnimRigMap : MonoBehaviour
{
    /// <summary>
    /// One physics/anim bone pair. The quaternions are filled by CalcRotations from the rest pose
    /// and are identity for a root.
    /// </summary>
    [System.Serializable]
    public class LimbMapping
    {
        public MultiBodyBodyPartMass physicsBone;

        public MultiBodyBodyPartMass physicsBoneParent;
        public Transform animBone;

        public Transform animBoneParent;

        public Quaternion animBoneDefaultLocalRot;

        public Quaternion physicsBoneDefaultLocalRot;

        public Quaternion animParent2PhysicsParent_animParent;

        public Quaternion animParent2PhysicsParent_physParent;

        //debug
        public Vector3 db_animBoneDefaultLocalRot;
        public Vector3 db_physicsBoneDefaultLocalRot;
        public Vector3 db_anim2physicsRotPhysEuler;
        public Vector3 db_anim2pysicsrotEuler;

        //assuming that the physics and anim models are at the same initial orientation,
        //given some change to the anim model's orientation this returns the same
        //orientation for the physics model
        public Quaternion GetPhysicsBodyLocalRotationThatMatchesAnimBody()
        {

            // Heart of the algorithm is here, find the local rotation for the physics bone, such that, when qpb1 * qlocal = qpb2
            // (where qpb2 is the desired physics bone rotation) the anim rotation of qab2 naturally results from the
            // same procedure.
            // This is basically solving qpb1 * qlocal = qpb2

            //work out the orientation we'll have to move the parent to get it the same as the anim limb
            Quaternion animParentRotateTo = animBone.rotation * Quaternion.Inverse(animBoneParent.rotation);

            //use this orientation to do a similar rotation on the physics limb
            Quaternion localSpaceAnimParentRotateTo = Quaternion.Inverse(animBoneParent.rotation) * animParentRotateTo * animBoneParent.rotation;
            Quaternion localSpaceLimbRotateTo = localSpaceAnimParentRotateTo * Quaternion.Inverse((animBoneDefaultLocalRot));

            //the rotation we just calculated is in the correct space relative to the anim bone (i.e. it is in the correct orientation)
            //but not the correct handedness. We use the parent rotation relationship to correct the hand-edness.
            //Basically this transformation moves us to a new _coordinate system_, in which we can calculate the rotation we need
            //when we return to the original coordinate system.
            Quaternion localSpaceLimbRotate_coordinateCorrected = Quaternion.Inverse(animParent2PhysicsParent_animParent) * localSpaceLimbRotateTo *
                                                                  animParent2PhysicsParent_animParent * physicsBoneDefaultLocalRot;
            return localSpaceLimbRotate_coordinateCorrected;
        }

        /// <summary>
        /// Sets a world rotation relative to the joint's connected body. It needs myJoint and a
        /// non-null connectedBody, so a root mapping cannot be posed.
        /// </summary>
        public void PosePhysicsBodyRotToMatchAnimBody()
        {
            Quaternion q1 = GetPhysicsBodyLocalRotationThatMatchesAnimBody();
            physicsBone.transform.rotation = physicsBone.myJoint.connectedBody.transform.rotation * q1;  
        }
    }

    public MapMultiBodyBaseToRefModel physicsRig;
    public LimbMapping[] limbMappings;
    public GPlanConfigs planConfigs;

    [Header("Loadie Pose Mask")]
    public GPlanPoseMask loadieGPlanPoseMask;

    [System.NonSerialized]
    public LimbMapping hips;

    public Transform testTarget;

    void Awake()
    {
        // The first entry is taken as the hips, so limbMappings must be ordered with the root
        // first.
        hips = limbMappings[0];
    }

    /// <summary>
    /// Run in the rest pose with both rigs aligned. Every stored rotation is measured from the
    /// current transforms.
    /// </summary>
    [ContextMenu("Calc Rotations Setup")]
    public void CalcRotations()
    {
        //enumerate all joints
        for (int i = 0; i < limbMappings.Length; i++)
        {
            var map = limbMappings[i];
            map.physicsBone.myJoint = map.physicsBone.GetComponent<ConfigurableJoint>();
        }

        //determine parents
        for (int i = 0; i < limbMappings.Length; i++)
        {
            var map = limbMappings[i];
            LimbMapping parentMap = null;
            // A bone with no joint, or with the Pelvis role, is a root. It keeps null parents and
            // gets identity rotations below.
            if (map.physicsBone.myJoint == null || map.physicsBone.role == ReferenceBodyPartMass.Role.Pelvis)
            {
                //no parent
            }
            else
            {
                //has parent, find it
                for (int j = 0; j < limbMappings.Length; j++)
                {
                    if (map.physicsBone.myJoint.connectedBody.transform == limbMappings[j].physicsBone.transform)
                    {
                        parentMap = limbMappings[j];
                    }
                }
                map.physicsBoneParent = parentMap.physicsBone;
                map.animBoneParent = parentMap.animBone;
            }
        }

        //calc rotations
        for (int i = 0; i < limbMappings.Length; i++)
        {
            var lm = limbMappings[i];
            if (lm.physicsBoneParent == null)
            {
                lm.animBoneDefaultLocalRot = Quaternion.identity;
                lm.physicsBoneDefaultLocalRot = Quaternion.identity;

                lm.animParent2PhysicsParent_animParent = Quaternion.identity;
                lm.animParent2PhysicsParent_physParent = Quaternion.identity;
            }
            else
            {
                // World rotation that takes the anim parent onto the physics parent, measured at
                // rest.
                Quaternion animParentRotateTo = lm.physicsBoneParent.transform.rotation * Quaternion.Inverse(lm.animBoneParent.rotation);

                //anim info
                lm.animBoneDefaultLocalRot = Quaternion.Inverse(lm.animBoneParent.rotation) * (lm.animBone.rotation * Quaternion.Inverse(lm.animBoneParent.rotation)) * lm.animBoneParent.rotation;

                //physics info
                lm.physicsBoneDefaultLocalRot = Quaternion.Inverse(lm.physicsBoneParent.transform.rotation) * (lm.physicsBone.transform.rotation * Quaternion.Inverse(lm.physicsBoneParent.transform.rotation)) * lm.physicsBoneParent.transform.rotation;

                //convert the anim parent info to physical parent frame
                lm.animParent2PhysicsParent_animParent = Quaternion.Inverse(lm.physicsBoneParent.transform.rotation) * animParentRotateTo * lm.physicsBoneParent.transform.rotation;

                lm.animParent2PhysicsParent_physParent = Quaternion.Inverse(lm.animBoneParent.rotation) * animParentRotateTo * lm.animBoneParent.rotation;


                lm.db_animBoneDefaultLocalRot = lm.animBoneDefaultLocalRot.eulerAngles;
                lm.db_physicsBoneDefaultLocalRot = lm.physicsBoneDefaultLocalRot.eulerAngles;
                lm.db_anim2physicsRotPhysEuler = lm.animParent2PhysicsParent_animParent.eulerAngles;
                lm.db_anim2pysicsrotEuler = lm.animParent2PhysicsParent_physParent.eulerAngles;
            }
        }
    }


    /// <summary>
    /// Fills the mask with one unset entry per body part, named after it. Any entries already there
    /// are discarded.
    /// </summary>
    [ContextMenu("Load Pose Mask")]
    public void LoadPoseMask()
    {
        loadieGPlanPoseMask.mask = new GPlanPoseMask.LimbMask[physicsRig.bodyPartMasses.Length];
        for (int i = 0; i < physicsRig.bodyPartMasses.Length; i++)
        {
            loadieGPlanPoseMask.mask[i] = new GPlanPoseMask.LimbMask();
            loadieGPlanPoseMask.mask[i].name = physicsRig.bodyPartMasses[i].name;
        }
    }


    [ContextMenu("Test")]
    public void Test()
    {
        // Uses fixed indices, so this needs at least 17 mappings and a run of CalcRotations first.
        var map = limbMappings[16];
        map.physicsBone.myJoint = map.physicsBone.GetComponent<ConfigurableJoint>();
        map.PosePhysicsBodyRotToMatchAnimBody();
        Debug.Break();
    }

    [ContextMenu("Test2")]
    public void Test2()
    {
        for (int i = 0; i < limbMappings.Length; i++)
        {
            var map = limbMappings[i];
            var cj = map.physicsBone.GetComponent<ConfigurableJoint>();
            if (cj != null)
            {
                if (map.physicsBone.role == ReferenceBodyPartMass.Role.Arm0FromHand || map.physicsBone.role == ReferenceBodyPartMass.Role.Hand || map.physicsBone.role == ReferenceBodyPartMass.Role.Arm1FromHand)
                {
                    Debug.Log("Posing " + cj.name);
                    var q1 = map.GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                    Debug.Log("Measured q " + q1.eulerAngles + "  " + q1 + " should be close to ");
                    map.physicsBone.myJoint = map.physicsBone.GetComponent<ConfigurableJoint>();
                    map.PosePhysicsBodyRotToMatchAnimBody();
                }
            }
        }
    }

    [ContextMenu("Test3")]
    public void Test3()
    {
        var map = limbMappings[13];
        map.physicsBone.myJoint = map.physicsBone.GetComponent<ConfigurableJoint>();
        map.physicsBone.myJoint.targetRotation = Quaternion.Euler(70, 0, 0);
        map = limbMappings[17];
        map.physicsBone.myJoint = map.physicsBone.GetComponent<ConfigurableJoint>();
        map.physicsBone.myJoint.targetRotation = Quaternion.Euler(70, 0, 0);
        Debug.Break();
    }
}
