/*
 * Test component with two inspector context-menu commands. Each builds a
 * ProjectileCapsulePredictor and runs its WalkCurveDoingCasts, either from a random launch or from
 * the current state of an assigned RewarderJump's agent. OnDrawGizmos then draws whatever the last
 * run produced.
 */
using UnityEngine;

public class ProjectileCapsule : MonoBehaviour
{
    public Vector3 startPos, heading;
    public float initialVelocity, elevationAngle_deg;

    public Vector3 startUp, startForward;
    public Vector3 angularVelo;

    public LayerMask myLayerMask;

    private ProjectileCapsulePredictor predictor;

    public RewarderJump rewarderJump;

    [ContextMenu("Do Test")]
    public void DoTest()
    {
        // Random speed is 0 to 30. The elevation uses Random.Range's integer overload, so it is a
        // whole number from −90 to 89 degrees.
        initialVelocity = Random.Range(0f, 30f);
        elevationAngle_deg = Random.Range(-90, 90);
        heading = Vector3.right;
        startPos = Vector3.zero;
        // startForward is not set here, so it keeps its inspector value.
        startUp = Vector3.up;
        // The angular velocity has a random direction and a magnitude from 0 to 30.
        angularVelo = Random.onUnitSphere * (Random.Range(0.0f, 30f));

        predictor = new ProjectileCapsulePredictor(1.5f, .25f, 1f, 3f, 2f);
        predictor.WalkCurveDoingCasts(
            Vector3.down,
            startUp,
            startForward,
            startPos, heading, initialVelocity, elevationAngle_deg, angularVelo,
            2.50f, myLayerMask, 1);
    }

    private void OnDrawGizmos()
    {
        // predictor is private and only set by the context-menu commands, so nothing is drawn
        // until one of them has run.
        if(predictor != null)
        {
            predictor.OnDrawGizmos(1);
        }
    }

    [ContextMenu("Projectile Capsule For Jump")]
    public void CopyFromRewarderJump()
    {
        // Needs rewarderJump and its observer, agent, data and brain data chain to be filled in. A
        // missing link throws.
        var jp = rewarderJump.observerJump.projectilePredictor;

        predictor = new ProjectileCapsulePredictor(
            jp.measureJumpProgressTimeWindow,
            jp.safeHipColliderRadius,
            jp.idealDims.radius,
            jp.desiredStep,
            jp.idealDims.halfHeightDown + jp.idealDims.halfHeightUp);

        var lifecycle = rewarderJump.agent.stepTracker;
        var d = rewarderJump.agent.data;
        var bd = rewarderJump.agent.currentBrainData;

        var bodyForward = d.bugController.GetBodyForward_wld();
        var bodyTorsoUp = d.bugController.GetBodyTorsoUp();

        // The context string combines frame counter, training root name, start clip name and steps
        // since reset. It is also passed again as the final argument of the walk.
        predictor.debugContextString =
            "frm: " + lifecycle.frameCounter
            + " " + d.bugController.GetComponentInParent<TrainingPrefabRoot>().name
            + " startClip " + bd.rewardComponent.randomStartPoseChooser.randomStartPoseClip.clip.name
            + " stepsSinceReset: " + lifecycle.stepsSinceAgentReset;

        predictor.WalkCurveDoingCasts(
            Vector3.down, //cast dir
            // tail capped
            bodyTorsoUp,
            bodyForward,
            d.bugController.hips.GetColliderBoundsCenter_wld(),
            d.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(lifecycle.frameCounter),
            bd.goals.GetReferenceHeading_wld_2D(),
            d.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(lifecycle.frameCounter),
            1.5f, //vel target ratio
            myLayerMask, 0, predictor.debugContextString);
    }
}
