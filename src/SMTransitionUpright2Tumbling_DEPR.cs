/*
 * One-way edge into tumbling. Its static HaveWeFallenOrAreFalling matches the tumbling edge's
 * ground-contact test and adds a trigger for a low value estimate combined with strong tilt,
 * measured between apparent gravity up and the hip-to-spine vector.
 */
using UnityEngine;

public class SMTransitionUpright2Tumbling_DEPR : SMTransition {
    SMStateTumbling tumblingState;

    /// <summary>
    /// Stores whichever endpoint is the tumbling state; CheckTransition does not read it.
    /// </summary>
    public SMTransitionUpright2Tumbling_DEPR(SMState aa, SMState bb) : base(aa, bb) {
        if (aa is SMStateTumbling) {
            this.tumblingState = (SMStateTumbling)aa;
        } else if (bb is SMStateTumbling) {
            this.tumblingState = (SMStateTumbling)bb;
        }

    }


    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {


        Vector3 apparentGravityUpWld = fromState.brainData.GetBaseFrame(fromState.stepTracker.frameCounter).GetApparentGravityUpWld(fromState.stepTracker.frameCounter);

        return HaveWeFallenOrAreFalling(fromState.data, apparentGravityUpWld, fromState.brainData, fromState.stepTracker.frameCounter, out reason);
    }

    public override bool IsInvertable() {
        return false;
    }

    public static bool HaveWeFallenOrAreFalling(BugCrawlerAgentSharedReferences data, Vector3 apparentGravityUp, BugCrawlerAgentPerBrainData walkBrainData, int frm, out string reason) {
        bool fallenMass = false;

        MultiBodyBodyPartMass fallent_mb = null;

        Vector3 torsoForward = data.bugController.GetSpine().transform.position - data.bugController.hips.transform.position;

        reason = "";

        // Tilt is the angle in degrees between apparent up and the direction from hips to spine.
        float ag = Vector3.Angle(apparentGravityUp, torsoForward.normalized);
        float val01 = 1f;
        if(walkBrainData != null) {
            val01 = walkBrainData.GetValueEstimateFromLastFrame01(frm);
        }


        // For example, a value of 0.1 with a tilt of 60 degrees counts as fallen, while 0.1 with a
        // tilt of 30 does not; with null brain data val01 stays 1, so this branch never fires.
        if (val01 < 0.18f && ag > 45f) {
            fallenMass = true;
            reason =walkBrainData+ " value estimate is very low. ValueEst: " + val01.ToString("f3") + "  tiltFromVert:" + ag;
        }

        // A ground-touching part outside the leg roles replaces the low-value reason with that
        // part's name, and the scan stops at the first such part.
        for (int i = 0; i < data.jdController.bodyPartsList.Count; i++) {
            ReferenceBodyPartMass.Role role = data.referenceModelCompare.bodyPartMasses[i].role;
            if (role == ReferenceBodyPartMass.Role.Foot) {
                continue;
            } else if (role == ReferenceBodyPartMass.Role.Toe) {
                continue;
            } else if (role == ReferenceBodyPartMass.Role.Leg0FromFoot) {
                continue;
            } else if (role == ReferenceBodyPartMass.Role.Leg1FromFoot) {
                continue;
            }

            if (data.jdController.bodyPartsList[i].groundContact.touchingGround) {
                fallenMass = true;
                fallent_mb = data.referenceModelCompare.bodyPartMasses[i];
                reason = "A body part was touching the ground: " + fallent_mb.name;
                break;
            }

        }

        return fallenMass;
    }

}
