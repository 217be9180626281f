/*
 * One-way edge into the jump state. It fires when a jump is requested while a foot or toe touches
 * ground and the walk cycle is at a launch phase, or when the body is airborne with a clear
 * projectile prediction and no foot contact, as when stepping off a ledge. The tests are public
 * and static, and they also report which foot launches.
 */
using UnityEngine;

public class SMTransitionUpright2Jump : SMTransition {

    SMStateJump jumpState;

    public SMTransitionUpright2Jump(SMState aa, SMState bb) : base(aa, bb) {
        if (aa is SMStateJump) {
            this.jumpState = (SMStateJump)aa;
        } else if (bb is SMStateJump) {
            this.jumpState = (SMStateJump)bb;
        }
    }

	/// <summary>
	/// notApplicable marks the airborne case and the case where no jump starts.
	/// </summary>
	public enum Launchfoot {
		notApplicable, bothFeet, left, right
	}


	public override bool CheckTransition(SMMachine engine, SMState fromState, out string reason) {
		// The launch foot is discarded here; only the decision and its reason are returned.
		return IsJumppingOrSteppedOffCliff(fromState.brainData, jumpState.brainData, fromState.data, fromState.stepTracker, out Launchfoot lf, out reason);
	}



	// more lenient to aid transitioning into jump.
	public static bool IsJumppingOrSteppedOffCliff(BugCrawlerAgentPerBrainData fromState, BugCrawlerAgentPerBrainData jumpState, BugCrawlerAgentSharedReferences sharedData, LifecycleTracker stepTracker, 
		out Launchfoot launchFoot, out string reason) {


		// Only foot or toe contact counts here, whereas the tumbling-to-jump edge looks at any
		// body part.
		bool touchingGround01 = sharedData.referenceModelCompare.touchingGroundFootOrToe;


		if (fromState.goalData.GetDesireJump(stepTracker.frameCounter) && touchingGround01 && IsWalkCycleReadyToJump2(fromState, jumpState.brainConfig, out launchFoot)) {
			reason = " jump user input launchFoot:"+launchFoot;
			return true;
		}

		Vector3 hipCOMWld = sharedData.bugController.hips.transform.TransformPoint(sharedData.bugController.hips.myColliderBoundsCenter_local);
		Vector3 up = sharedData.bugController.GetBodyTorsoUp();
		// Casts the jump brain's observation collector to ObservationCollectorJumpImpl, so a
		// collector of any other type raises InvalidCastException.
		bool predClean = ((ObservationCollectorJumpImpl)jumpState.observationCollector).GetProjectileCapsulePredictor().CheckCapsuleIsClean(hipCOMWld, up, fromState.brainConfig.groundLayers);


		bool baseIsAir = fromState.GetBaseFrame(stepTracker.frameCounter).IsAirbourne(jumpState.brainConfig.observationsCollector.observationsData.data.capsuleHeightStand*0.5f, stepTracker.frameCounter);

		if (predClean && baseIsAir && !touchingGround01) {
			reason = " became airbourne (fell or stepped off cliff), no longer over ground.";
			Debug.Log("todo remove, transition to jump " + reason+" frm "+stepTracker.frameCounter);

			launchFoot = Launchfoot.notApplicable;

			return true;
		}

		reason = "";
		launchFoot = Launchfoot.notApplicable;
		return false;
	}

	public static bool IsWalkCycleReadyToJump2(BugCrawlerAgentPerBrainData runWalkPerBrainData, BrainConfigurationSO jumpBrain, out Launchfoot launchFoot) {

		// An idle brain launches off both feet at once, with no phase check.
		if (runWalkPerBrainData.brainConfig.stateType == BrainConfigurationSO.BrainStateType.idle) {
			launchFoot = Launchfoot.bothFeet;
			return true;
		} // this is the first step and no extra actions..

		// Takes the first extra action vector of the cycle-time type.
		ExtraActionVector_CycleNormalizedTime2D lwalk = null;
		for (int i = 0; i < runWalkPerBrainData.extraActionVectors.Length; i++) {
			if (runWalkPerBrainData.extraActionVectors[i] is ExtraActionVector_CycleNormalizedTime2D) {
				lwalk = (ExtraActionVector_CycleNormalizedTime2D)runWalkPerBrainData.extraActionVectors[i];
				break;
			}
		}




		// Phases are compared as angles so the cycle wraps: time 0.98 against a target of 0.02
		// gives 352.8 and 7.2 degrees, a DeltaAngle of 14.4, which is under 15, so the left foot
		// launches.
		if (Mathf.Abs(Mathf.DeltaAngle(lwalk.GetCycleNormalizedTime01() * 360f, jumpBrain.jumpData.left_cycleNormTimeToSwitchBrains*360f))<15f) {
			launchFoot = Launchfoot.left;
			return true;
			
		}

		// The window is plus or minus 15 degrees, about 0.042 of a cycle; the left window is
		// tested first, so it wins where the two windows overlap.
		if (Mathf.Abs(Mathf.DeltaAngle(lwalk.GetCycleNormalizedTime01() * 360f, jumpBrain.jumpData.right_cycleNormTimeToSwitchBrains*360f))<15f) {
			launchFoot = Launchfoot.right;
			return true;
		}

		launchFoot = Launchfoot.notApplicable;
		return false;
	}



	public override bool IsInvertable() {
        return false;
    }

}
