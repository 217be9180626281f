/*
 * Context-menu test of the pose reward. It poses the reference animation at normalizedTime,
 * computes its base frame and features, and copies the pose onto the physics model. It can then
 * offset the model, updates the model's frames and can recompute the reference. Finally it logs
 * the pose scores and rewards and pauses the editor.
 */
using Google.Protobuf.WellKnownTypes;
using UnityEngine;
using UnityEngine.Assertions;
using static UnityEngine.Debug;

public class TestPoseRewards : MonoBehaviour
{
    public float normalizedTime = 0.5f;
    public bool useRotAndPosOffset;
    public Vector3 rotationOffsetEuler;
    public Vector3 positionOffset;
    public bool doPoseRefDifferentFromModel;
    public float otherRawWorldTime = 0.75f;
    [ContextMenu("Test Pose Reward")]
    void TestPoseReward()
    {
        ReferenceAnimatorSampler refAnim = GetComponent<ReferenceAnimatorSampler>();
        MapMultiBodyBaseToRefModel model = refAnim.physicsModel;
        BugCrawlerAgent bca = model.GetComponent<BugCrawlerAgent>();
        DoAnimation doAnim = refAnim.GetComponent<DoAnimation>();
        
        // The physics model must carry a BugCrawlerAgent, since its step-tracker frame and brain
        // config are read throughout.
        doAnim.PoseNormalizedTime(normalizedTime, bca.stepTracker.frameCounter);
        refAnim.CalculateBaseFramePivotAndRotation(bca.currentBrainData.brainConfig.groundLayers, Vector3.down,
            bca.stepTracker.frameCounter);
        refAnim.CollectAndCalculateFeatures(bca.stepTracker.frameCounter);
        refAnim.SetSameAsTargModelToReference(bca.stepTracker.frameCounter, Vector3.zero, 1.0f, 1.0f);

        if (useRotAndPosOffset)
        {
            // Applied after the copy so the model differs from the reference by a known offset.
            model.DebugRotateAndOffset(positionOffset, Quaternion.Euler(rotationOffsetEuler));
        }


        // Apparent gravity and the base frame are updated before the world-space data, the same
        // order as the other tests.
        bca.currentBrainData.goals.PreCollectObservations_UpdateApparentGravityFrameAndBaseFrame();
        model.CalculateWorldSpaceData(bca.stepTracker.frameCounter);
        Debug.LogError("TODO split CalcWorldSpaceData into two functions one calcs after baseframe has been calced");

        if (doPoseRefDifferentFromModel)
        {
            // Reposes at the same normalizedTime and recomputes the reference features after the
            // model's data.
            doAnim.PoseNormalizedTime(normalizedTime, bca.stepTracker.frameCounter);
            refAnim.CalculateBaseFramePivotAndRotation(bca.currentBrainData.brainConfig.groundLayers, Vector3.down, bca.stepTracker.frameCounter);
            refAnim.CollectAndCalculateFeatures(bca.stepTracker.frameCounter);
        }
        Debug.LogError("TODO need pose rewards.");

        // Scores and rewards come back through out parameters for rotation, angular velocity,
        // effectors and centre of mass.
        refAnim.poseRewards.CompareWithReferenceReward(0,
            null, out float rotScore,
            out float angVelScore,
            out float effScore,
            out float rotReward,
            out float angVelReward, out float effReward, out float comScore, out float comReward);

        Debug.Log("Posed model at time: " + doAnim.rawWorldTime);
        Debug.LogFormat("Scores:  rot {0} angVel {1} effector {2} COM {3}", rotScore, angVelScore, effScore, comScore);
        Debug.LogFormat("Rewards: pose {0} vel {1} effecor{2} COM {3}", rotReward, angVelReward, effReward, comReward);
        Debug.Break();
    }
}
