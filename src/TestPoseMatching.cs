/*
 * Poses a reference animation rig at a chosen normalized time and marks where the computed
 * root-motion velocity carries the pelvis afterwards. Start initializes the animation sampler, the
 * physics rig and the bug controller's body parts against the ground layers. The "Pose Ref Rig"
 * context action then poses the clip, derives its base frame and features, records the pelvis
 * position, computes the root-motion velocity and pauses the editor. From then on, each physics
 * step advances the marker by that velocity, and a red gizmo sphere draws it.
 */
using UnityEngine;
using System;

public class TestPoseMatching : MonoBehaviour
{


    public LayerMask groundLayers;


    [Range(0f, 1f)]
    public float poseTime = 0f;


    public ReferenceAnimatorSampler animRig;
    public MapMultiBodyBaseToRefModel physRig;

    public Vector3 rootMotionVeloCheckPos;
    public Vector3 rootMotionVelo;
    float rootMotionAngVelo;

    [Multiline(10)]
    public string NOTES = "HOW TO USE:\n" +
            "\n" +
            "Drag a training prefab into the scene and unpack.\n" +
            "Delete everything except physics rig and one ReferenceAnimSampler\n" +
            "Remove BugCrawlerAgent component\n" +
            "Assign animRig and physRig to me.\n" +
            "Set ground layer mask.\n" +
            "Press play. \n"+
            "Context Menu Pose Ref Rig.\n";


    private void Start()
    {
        animRig.Init(null);

        var bugCtrl = physRig.GetComponent<BugController>();

        physRig.Init(null,null);

        bugCtrl.Init();

        // Body parts are set up with the joint drive controller found on the physics rig's own
        // object, and with the ground mask used for contact.
        bugCtrl.SetUpBodyParts(physRig.GetComponent<BugJointDriveController>(), groundLayers);


        rootMotionVeloCheckPos = Vector3.zero;
        didPose = false;
    }





    [ContextMenu("Pose Ref Rig")]
    void PoseRefRig()
    {

        //the reference model does the animation.
        //pose it.

        animRig.GetDoAnimation().PoseNormalizedTime(poseTime, Time.frameCount);
        animRig.GetDoAnimation().doAnimate = true;

        //Using info from animation, setup ref model.
        animRig.CalculateBaseFramePivotAndRotation
            (groundLayers, Vector3.down, Time.frameCount);


        //we can use data from references anim
        animRig.CollectAndCalculateFeatures(Time.frameCount);


        animRig.SetSameAsTargModelToReference(Time.frameCount, Vector3.zero, 1f, 1f);


        // The marker starts at the pelvis position of the posed frame.
        rootMotionVeloCheckPos = animRig.animRigBasePelvis.position;

        RewardConfigSourceRefClips.CalcBlendTreeValuesForSingleClip
                (animRig.GetDoAnimation().rootMotionCurves, out rootMotionAngVelo, out rootMotionVelo);


        didPose = true;

        // Pauses the editor so the pose can be inspected; the marker moves again once play
        // resumes.
        Debug.Break();

    }

    /// <summary>
    /// Gates both FixedUpdate and the gizmo, so the marker stays still and hidden until the rig has
    /// been posed.
    /// </summary>
    bool didPose = false;

    private void FixedUpdate()
    {
        if (didPose)
        {
            // Integrates the constant velocity, e.g. (1,0,0) with a fixed step of 0.02 moves the
            // marker 0.02 per step and one unit after 50 steps.
            rootMotionVeloCheckPos += rootMotionVelo * Time.fixedDeltaTime;
        }
    }

    private void OnDrawGizmos()
    {
        if(didPose)
        {
            Gizmos.color = Color.red;

            Gizmos.DrawWireSphere(rootMotionVeloCheckPos, 0.1f);
        }
    }


}
