/*
 * One-way edge from tumbling to jump that fires when the body is airborne, touches ground with no
 * body part, and has a predicted projectile path for the hip capsule that is clear of the ground
 * layers.
 */
using UnityEngine;

public class SMTransitionTumbling2Jump : SMTransition {

    SMStateJump jumpState;

    /// <summary>
    /// Keeps whichever endpoint is the jump state; CheckTransition dereferences jumpState, so one
    /// endpoint must be SMStateJump.
    /// </summary>
    public SMTransitionTumbling2Jump(SMState aa, SMState bb) : base(aa, bb) {
        if (aa is SMStateJump) {
            this.jumpState = (SMStateJump)aa;
        } else if (bb is SMStateJump) {
            this.jumpState = (SMStateJump)bb;
        }
    }

    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {

        // The hip centre is the hip collider's local bounds centre moved into world space; it is
        // passed together with the torso up vector to CheckCapsuleIsClean.
        Vector3 hipCOMWld = a.data.bugController.hips.transform.TransformPoint(a.data.bugController.hips.myColliderBoundsCenter_local);
        Vector3 up = a.data.bugController.GetBodyTorsoUp();
        bool predClean = this.jumpState.GetObservationsCollectorJump().GetProjectileCapsulePredictor().CheckCapsuleIsClean(hipCOMWld, up, base.a.brainData.brainConfig.groundLayers);
        bool touchingGround01 = a.data.referenceModelCompare.touchingGroundAnyBodyPart;
        bool baseIsAir = fromState.brainData.GetBaseFrame(fromState.stepTracker.frameCounter).IsAirbourne(jumpState.brainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand*0.5f, fromState.stepTracker.frameCounter);

        // All three must hold: a clear prediction, an airborne base frame, and no ground contact
        // on any body part.
        if (predClean && baseIsAir && !touchingGround01) {
            reason = " became airbourne, no longer over ground.";
            return true;
        }

        reason = "";
        return false;
    }

    public override bool IsInvertable() {
        return false;
    }
}
