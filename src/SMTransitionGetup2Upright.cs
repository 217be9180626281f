/*
 * One-way edge from getup to upright that fires when the goal controller reports its goal as
 * completed.
 */
using UnityEngine;

public class SMTransitionGetup2Upright : SMTransition {

    SMStateGetup getupState;

    /// <summary>
    /// Stores whichever endpoint is SMStateGetup; if neither is, getupState stays null, and
    /// CheckTransition does not read it.
    /// </summary>
    public SMTransitionGetup2Upright(SMState aa, SMState bb) : base(aa, bb) {
        if (aa is SMStateGetup) {
            this.getupState = (SMStateGetup)aa;
        } else if (bb is SMStateGetup) {
            this.getupState = (SMStateGetup)bb;
        }
    }

    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {

        if (fromState.brainData.goals.goalController.IsCompleted()) {
            reason = " should be standing now.";
            return true;
        }

        reason = "";
        return false;
    }

    public override bool IsInvertable() {
        return false;
    }
}
