/*
 * One-way edge from jump to tumbling that reuses the tumbling edge's fall test, fed with the
 * apparent gravity of the jump state's base frame.
 */
using UnityEngine;

public class SMTransitionJump2Tumbling : SMTransition {

    SMStateJump jumpState;
    SMStateTumbling tumblingState;

    public SMTransitionJump2Tumbling(SMStateJump aa, SMStateTumbling bb) : base(aa, bb) {
        this.jumpState = aa;
        this.tumblingState = bb;
    }

    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {

        Vector3 apparentGravityUpWld = jumpState.brainData.GetBaseFrame(jumpState.stepTracker.frameCounter).GetApparentGravityUpWld(jumpState.stepTracker.frameCounter);
        // Passing null brain data skips the value-estimate lookup; the result then rests on
        // whether any body part other than feet, toes and the two lowest leg segments touches
        // ground.
        if (SMTransitionTumbling2Upright_ToFrom.HaveWeFallenOrAreFalling(jumpState.data, apparentGravityUpWld, null, jumpState.stepTracker.frameCounter, out reason)) {
            return true;
        }

        reason = "";
        return false;
    }

    public override bool IsInvertable() {
        return false;
    }
}
