/*
 * Edge from getup to jump that fires once the base frame reports the body airborne for the current
 * step of the state being left.
 */
using UnityEngine;

public class SMTransitionGetup2Jump : SMTransition {

    SMStateGetup getupState;
    SMStateJump jumpState;

    public SMTransitionGetup2Jump(SMStateGetup aa, SMStateJump bb) : base(aa, bb) {
        this.getupState = aa;
        this.jumpState = bb;
    }

    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {

        int frm = fromState.stepTracker.frameCounter;
        // IsAirbourne receives half the standing capsule height from the observation data, along
        // with the frame counter of the state being left.
        float capsuleHStand = getupState.brainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand * 0.5f;
        if (getupState.brainData.GetBaseFrame(frm).IsAirbourne(capsuleHStand, frm)) {
            reason = "baseframe says we are airbourne.";
            return true;
        }

        reason = "";
        return false;
    }
}
