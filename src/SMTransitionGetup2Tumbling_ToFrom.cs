/*
 * Two-way edge between getup and tumbling, driven by two timers of accumulated fixed-step time:
 * one grows while the body moves fast and the other while it is slow. Leaving getup needs
 * sustained fast motion together with a low value estimate; leaving tumbling needs a sustained
 * stall.
 */
using UnityEngine;

public class SMTransitionGetup2Tumbling_ToFrom : SMTransition {
    SMStateGetup getupState;
    SMStateTumbling tumblingState;

    public SMTransitionGetup2Tumbling_ToFrom(SMStateGetup aa, SMStateTumbling bb) : base(aa, bb) {
        this.getupState = aa;
        this.tumblingState = bb;
    }

    /// <summary>
    /// Each check zeroes one timer while it grows the other, so at most one is nonzero; both are
    /// zeroed in OnTransitionedToState.
    /// </summary>
    float movingFastTimer = 0f;
    float stalledTimer = 0f;

    public override void OnTransitionedToState(SMState toState, SMState fromState) {
        movingFastTimer = 0f;
        stalledTimer = 0f;
    }

    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {

        bool goingToSleepTumbling = fromState == getupState;

        int frm_tr = fromState.stepTracker.frameCounter;
        Vector3 vel = fromState.brainData.GetBaseFrame(fromState.stepTracker.frameCounter).TrnsWldDir2BaseFrmDir(fromState.brainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(frm_tr), frm_tr);
        // Speed is the horizontal, ground-relative centre-of-mass velocity expressed in the base
        // frame.
        vel.y = 0;// ignore jumping upand downward velo.
        float v = vel.magnitude;
        float av = fromState.data.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(frm_tr).magnitude;

        // For example, v=2.5 or av=5 counts as fast and adds one fixed timestep to
        // movingFastTimer.
        if (v >= 2.4f || av >= 4.5f) {
            movingFastTimer += Time.fixedDeltaTime;
            stalledTimer = 0;
        } else {
            stalledTimer += Time.fixedDeltaTime;
            movingFastTimer = 0;
        }

        

        if (goingToSleepTumbling) {
            float hfVal = this.getupState.brainData.GetValueEstimateFromLastFrame(frm_tr);
            // Fires after more than 0.35 s of continuous fast motion while the getup value
            // estimate is under 40; the flags in the reason use the lower cutoffs 1.6 and 3.
            if(movingFastTimer > 0.35f && hfVal < 40f) {
                bool vFast = v >= 1.6f;
                bool avFast = av >= 3;
                reason = " Getup failed movingfast v="+vFast+" av="+avFast;
                return true;
            }

        } else { // going to be in Getup
            // The stall must last more than 0.3 s of accumulated fixed steps.
            if (stalledTimer > 0.3f) {
                reason = " Tumbling stalled, switch to getup. ";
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
