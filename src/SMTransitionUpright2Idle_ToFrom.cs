/*
 * Two-way edge between idle and one other state. It enters idle only when the desired speed, the
 * ground-relative centre-of-mass velocity and the centre-of-mass-over-feet test all show the body
 * settled. It leaves idle as soon as any one of them fails, so the two directions are exact
 * complements.
 */
using UnityEngine;

public class SMTransitionUpright2Idle_ToFrom : SMTransition {

    SMStateIdle idleState;
    SMState nonIdleState;

    /// <summary>
    /// Whichever argument is SMStateIdle becomes idleState; if neither is, nonIdleState stays null
    /// and every check runs the leave-idle branch.
    /// </summary>
    public SMTransitionUpright2Idle_ToFrom(SMState aa, SMState bb) : base(aa, bb) {

        if (aa is SMStateIdle) {
            nonIdleState = bb;
            idleState = (SMStateIdle)aa;

        } else if (bb is SMStateIdle) {
            nonIdleState = aa;
            idleState = (SMStateIdle)bb;
        }
    }

    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {

        // Reference comparison: true means the body is in the non-idle state and is checking
        // whether to settle into idle.
        bool shouldStand = fromState == this.nonIdleState;

        int frm_tr = fromState.stepTracker.frameCounter;
        Vector3 comWld = fromState.data.referenceModelCompare.GetCenterOfMassPos_wldFrm(frm_tr);

        bool bmIsOverFeet = fromState.data.bugController.IsCOMOverFootbox(fromState.brainData.baseFrm, comWld, frm_tr);
        Vector3 grndRelBaseVelo = fromState.brainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(frm_tr);

        // The absolute value is used, so a desired speed of -0.1 counts as slow, while a velocity
        // of exactly 1.5 does not.
        bool goalSpd_slow = Mathf.Abs(fromState.brainData.goals.GetgoalDesiredSpeedGrndRel()) < 0.2f;
        bool goalVelo_slow = grndRelBaseVelo.magnitude < 1.5f;


        if (shouldStand) {
            if (goalSpd_slow && goalVelo_slow && bmIsOverFeet) {
                reason = string.Format("isCOMOverFeet:{0} goalSlow:{1} ({2}) grndVeloSlow:{3}", bmIsOverFeet, goalSpd_slow, fromState.brainData.goals.GetgoalDesiredSpeedGrndRel().ToString("f3"), goalVelo_slow);
                return true;
            }
        } else {
            if (goalSpd_slow == false || goalVelo_slow == false || bmIsOverFeet == false) {
                reason = string.Format("isCOMOverFeet:{0} goalSlow:{1} ({2}) grndVeloSlow:{3}", bmIsOverFeet, goalSpd_slow, fromState.brainData.goals.GetgoalDesiredSpeedGrndRel().ToString("f3"), goalVelo_slow);
                return true;
            }
        }


        reason = "";
        return false;
    }

    public override bool IsInvertable() {
        return true;
    }
}
