/*
 * One-way edge from jump to a second state that fires when the jump state's goal controller
 * reports completion.
 */
using UnityEngine;

public class SMTransitionJump2Upright : SMTransition {

    SMStateJump jumpState;
    SMState otherState;

    public SMTransitionJump2Upright(SMStateJump aa, SMState bb) : base(aa, bb) {
        this.jumpState = aa;
        this.otherState = bb;
    }

    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {

        // Reads the jump state's goals rather than fromState's, so the answer is the same
        // whichever state asks.
        if (this.jumpState.brainData.goals.goalController.IsCompleted()) {
            reason = "Jump landed";
            return true;
        }


        reason = "";
        return false;
    }

    public override bool IsInvertable() {
        return false;
    }
}
