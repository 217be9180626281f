/*
 * Two-way edge between tumbling and upright. Leaving upright fires when any body part other than
 * feet, toes and the two leg segments nearest the foot touches ground. Leaving tumbling fires when
 * the goal is completed and the base frame is not airborne. The static HaveWeFallenOrAreFalling is
 * also called by the jump-to-tumbling edge.
 */
using UnityEngine;

public class SMTransitionTumbling2Upright_ToFrom : SMTransition {
    SMStateTumbling tumblingState;
    SMState uprightState;

	public SMTransitionTumbling2Upright_ToFrom(SMStateTumbling aa, SMState bb) : base(aa, bb) {
        this.tumblingState = aa;
        this.uprightState = bb;
    }

    public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {

        // Direction is decided by reference comparison with the stored upright state; any other
        // fromState is treated as tumbling.
        bool wakingUp = fromState == uprightState;

        // Computed for both directions but consulted only when leaving tumbling.
        bool baseIsAir = fromState.brainData.GetBaseFrame(fromState.stepTracker.frameCounter).IsAirbourne(tumblingState.brainData.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand* 0.5f, fromState.stepTracker.frameCounter);

        if (wakingUp) {
            Vector3 apparentGravityUpWld = fromState.brainData.GetBaseFrame(fromState.stepTracker.frameCounter).GetApparentGravityUpWld(fromState.stepTracker.frameCounter);

            if (HaveWeFallenOrAreFalling(fromState.data, apparentGravityUpWld, fromState.brainData, fromState.stepTracker.frameCounter, out reason)) {
                return true;
            }

        } else {
            // Both conditions are needed, so a completed goal while still in the air keeps the
            // body tumbling.
            if (fromState.brainData.goals.goalController.IsCompleted() && baseIsAir == false) {
                reason = " should be standing now.";
                return true;
            }
        }



        reason = "";
        return false;
    }

    public override bool IsInvertable() {
        return true;
    }

    public static bool HaveWeFallenOrAreFalling(BugCrawlerAgentSharedReferences data, Vector3 apparentGravityUp, BugCrawlerAgentPerBrainData walkBrainData, int frm, out string reason) {
        bool fallenMass = false;

        MultiBodyBodyPartMass fallent_mb = null;

        Vector3 torsoForward = data.bugController.GetSpine().transform.position - data.bugController.hips.transform.position;
        reason = "";

        float ag = Vector3.Angle(apparentGravityUp, torsoForward.normalized);

        float val01 = 1f;
        if(walkBrainData != null) {
            val01 = walkBrainData.GetValueEstimateFromLastFrame01(frm);
        }

        // Indexes bodyPartsList and bodyPartMasses with the same i, so the two lists must share
        // one order and bodyPartMasses must be at least as long.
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

            // The first counted part that touches ground sets the reason to its name and ends the
            // scan.
            if (data.jdController.bodyPartsList[i].groundContact.touchingGround) {
                fallenMass = true;
                fallent_mb = data.referenceModelCompare.bodyPartMasses[i];
                reason = "A body part was touching the ground: "+fallent_mb.name;
                break;
            }

        }

        // Returns false with an empty reason when no counted part touches ground.
        return fallenMass;
    }
}
