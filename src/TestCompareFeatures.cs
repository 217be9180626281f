/*
 * Play-mode harness comparing a physics model (A) with a reference animation sampler (B) and a
 * second sampler. With DoTestCompare set, each FixedUpdate runs Compare. Compare initialises once,
 * advances both animations a frame, computes their base frames and features, copies B's pose onto
 * the second sampler and recomputes. It then updates A's frames and B's imitation reward, measures
 * per-part differences and keeps the largest rotation gap. Context-menu methods run one-off
 * checks, and gizmos draw both rigs' rotations, angular velocities, centres of mass and end
 * effectors.
 */
#define USE_PD_LimbFeature_RewardModule
#define DO_SET_POWER_DURING_DECISION

using System.Diagnostics.Contracts;
using System.Linq;
using Google.Protobuf.WellKnownTypes;
using UnityEngine;
using UnityEngine.Assertions;
using static UnityEngine.Debug;
using Quaternion = UnityEngine.Quaternion;

public class TestCompareFeatures : MonoBehaviour
{
	public MapMultiBodyBaseToRefModel A;
	public ReferenceAnimatorSampler B;
	public ReferenceAnimatorSampler extraRefSampler;
    /// <summary>
    /// Added to B's raw world time when Compare starts, and passed in Start as the start offset of
    /// the second sampler's animation.
    /// </summary>
    public float extraAnimOffset;

	public bool DoTestCompare;

	public bool GizmosDrawRotations;
	public bool GizmosDrawAngVelocity;
	public bool GizmosDrawCOM;
	public bool GizmosDrawEffector;

    /// <summary>
    /// Largest per-part rotation difference, in degrees above 1 degree, from the last Compare; 0
    /// when none is larger.
    /// </summary>
    public float angleBetweenMaxAngle_physModel_refModel;
    /// <summary>
    /// Compare initialises only once; compareFrm counts Compare calls since then.
    /// </summary>
    private bool startedCompare = false;
    private int compareFrm = 0;


	private void Start()
	{

        extraRefSampler.GetComponent<DoAnimation>().SetStartTimeOffset(extraAnimOffset);
		
	}

	private void FixedUpdate()
	{
		if (DoTestCompare)
		{
			Compare();
		}
	}

	[ContextMenu("Do Test Ground Penetration")]
	private void DoTestGroundPenetration()
	{
		// Init and posing act on live scene components, so the check runs only in play mode.
		if (!Application.isPlaying)
		{
			Debug.LogError("Must be playing");
			return;
		}


		Debug.LogError("TODO FIX THIS");

		A.Init(null, null);
		B.Init(null);

		float startTime = B.timeRemapper.startTime;
		float endTime = B.timeRemapper.endTime;
		Debug.Log("Testing penetration from " + startTime + " to " + endTime);
		DoAnimation doAnimate = B.GetComponent<DoAnimation>();
		// Starts as a zero-size box at the origin, so the reported max is never below zero on any
		// axis.
		Bounds dPen = new Bounds();
		// Sweeps B's clip from start to end time, logging each time at which A penetrates and
		// growing dPen to cover every hit.
		while (startTime <= endTime)
		{
			// startTime is in seconds; it is posed at its normalized place in the clip.
			doAnimate.PoseNormalizedTime((startTime - B.timeRemapper.startTime) / B.timeRemapper.duration, -1);
			B.SetSameAsTargModelToReference(1, Vector3.zero, 1.0f, 1.0f);

			Bounds pen;
			if (A.CheckForPenetration(out pen))
			{
				dPen.Encapsulate(pen);
				Debug.Log("Penetration at: " + startTime);
			}

			// Steps half a fixed timestep, for example 0.01 s for a 0.02 s step, so each physics
			// step is sampled twice.
			startTime += Time.fixedDeltaTime * 0.5f;
		}

		Debug.Log("Done max depenetration " + dPen.max.ToString("f5"));
	}

	[ContextMenu("Test Sample Animation Once")]
	private void DoSampleAnimOnce()
	{
		float v = 0.75f;
		Debug.Log("============= testing ============= " + v);

		Debug.LogError("TODO FIX THIS");
		A.Init(null, null);
		B.Init(null);

		B.GetComponent<DoAnimation>().PoseNormalizedTime(0.28f, 1);
		var bca = A.GetComponent<BugCrawlerAgent>();
		// The base frame is computed before the features, the order every caller here follows.
		B.CalculateBaseFramePivotAndRotation(bca.currentBrainData.brainConfig.groundLayers, Vector3.down, bca.stepTracker.frameCounter);
		B.CollectAndCalculateFeatures(bca.stepTracker.frameCounter);

		B.SetSameAsTargModelToReference(1, Vector3.zero, 1.0f, 1.0f);


		bca.currentBrainData.goals.PreCollectObservations_UpdateApparentGravityFrameAndBaseFrame();
		A.CalculateWorldSpaceData(bca.stepTracker.frameCounter);
		Debug.LogError("TODO split CalcWorldSpaceData into two functions one calcs after baseframe has been calced");

		Debug.Log(bca.data.bugController.hips.GetComponent<Rigidbody>().angularVelocity);

		// Pauses the editor so the posed state can be inspected.
		Debug.Break();
	}


	[ContextMenu("Test Sample Many Times")]
	private void DoSampleFiveTimes()
	{
		Debug.LogError("TODO FIX THIS");
		A.Init(null, null);
		B.Init(null);
		var stepTracker = A.GetComponent<BugCrawlerAgent>().stepTracker;

		for (int i = 0; i < 100; i++)
		{
			// Raw world time runs from 0 to 29.7 s in 0.3 s steps.
			float v = i * 0.3f;
			Debug.Log("============= testing ============= " + v);
			B.GetComponent<DoAnimation>().rawWorldTime = v;

			B.CalculateBaseFramePivotAndRotation(A.groundLayers, Vector3.down, stepTracker.frameCounter);
			B.CollectAndCalculateFeatures(stepTracker.frameCounter);
		}
		// Prints the sampler's maxVelDist and maxAngVelDeist after all samples.
		Debug.Log("MaxDist v:" + B.maxVelDist + " av:" + B.maxAngVelDeist);
	}

	private void OnDrawGizmos()
	{
		// The arrays read below are filled by the play-mode Init calls, so nothing is drawn in
		// edit mode.
		if (!Application.isPlaying)
		{
			return;
		}

		if (DoTestCompare)
		{
			if (GizmosDrawRotations)
			{
				for (int b = 0; b < A.bodyPartMasses.Length; b++)
				{
					Gizmos.color = Color.magenta;
					// A's part rotation turns forward into a pelvis-frame direction, which the
					// pelvis transform maps to world; the ray is drawn from the part's centre of
					// mass.
					Vector3 vA = A.phyRigBasePelvis.transform
						.TransformDirection(A.rotation_comPelvisFrame[b] * Vector3.forward);
					Rigidbody rbA = A.bodyPartMasses[b].GetComponent<Rigidbody>();
					Gizmos.DrawRay(A.bodyPartMasses[b].transform.TransformPoint(rbA.centerOfMass), vA);

					Gizmos.color = Color.green;
					Vector3 vB = B.animRigBasePelvis.transform
						.TransformDirection(B.rotation_comPelvisFrm[b] * Vector3.forward);
					// B's ray is offset by 0.005 on each axis so it stays visible where it
					// overlaps A's.
					Gizmos.DrawRay(B.rbCOM[b].transform.position + Vector3.one * 0.005f, vB);
				}
			}

			if (GizmosDrawAngVelocity)
			{
				for (int b = 0; b < A.bodyPartMasses.Length; b++)
				{
					Gizmos.color = Color.red;
					Vector3 vA = A.phyRigBasePelvis.transform.TransformDirection(A.angularVelocity_comPelvisFrame[b]);
					Rigidbody rbA = A.bodyPartMasses[b].GetComponent<Rigidbody>();
					Gizmos.DrawRay(A.bodyPartMasses[b].transform.TransformPoint(rbA.centerOfMass), vA);

					Gizmos.color = Color.cyan;
					Vector3 vB = B.animRigBasePelvis.transform.TransformDirection(B.angularVelocity_comPelvisFrm[b]);
					Gizmos.DrawRay(B.rbCOM[b].transform.position + Vector3.one * 0.005f, vB);
				}
			}

			if (GizmosDrawCOM)
			{
				Gizmos.color = Color.blue;
				Gizmos.DrawWireSphere(A.GetCenterOfMassPos_wldFrm(0), 0.03f);

				Gizmos.color = Color.magenta;
				// A slightly larger sphere than A's so both show when they coincide.
				Gizmos.DrawWireSphere(B.centerOfMass_wldFrm, 0.035f);
			}

			if (GizmosDrawEffector)
			{
				// Loops over A's part count but reads B's parts. Only end effectors are drawn,
				// their twin in blue and B's part in magenta.
				for (int bidx = 0; bidx < A.bodyPartMasses.Length; bidx++)
				{
					ReferenceBodyPartMass rbpmB = B.bodyPartMasses[bidx];
					if (rbpmB.isEndEffector)
					{
						Gizmos.color = Color.blue;
						Gizmos.DrawWireSphere(rbpmB.twin.transform.position, 0.03f);
						Gizmos.color = Color.magenta;
						Gizmos.DrawWireSphere(B.bodyPartMasses[bidx].transform.position, 0.035f);
					}
				}
			}
		}
	}


	[ContextMenu("TestCompareFeatures")]
	private void Compare()
	{
		// One-time setup. Automatic animation is turned off so Compare advances both samplers
		// itself, and the second sampler starts extraAnimOffset ahead of B.
		if (!startedCompare)
		{
			B.Init(null);
			extraRefSampler.Init(null);

            Debug.LogError("TODO FIX THIS");
			if (A != null)
			{
				A.Init(null, null);
			}

			DoAnimation doAnimB = B.GetComponent<DoAnimation>();
			DoAnimation doAnimExt = extraRefSampler.GetComponent<DoAnimation>();
			doAnimB.doAnimate = false;
			doAnimExt.doAnimate = false;
			doAnimExt.rawWorldTime = doAnimB.rawWorldTime + extraAnimOffset;
			

			startedCompare = true;
			compareFrm = 0;
		}

		compareFrm++;


			B.GetComponent<DoAnimation>().AdvanceOneFrame(-1);
            extraRefSampler.GetComponent<DoAnimation>().AdvanceOneFrame(-1);

			var bca = A.GetComponent<BugCrawlerAgent>();
			var rewarder = A.GetComponent<RewarderSimpleComponent>();

			// First pass computes base frames and features for both samplers at the new frame.
			B.CalculateBaseFramePivotAndRotation(A.groundLayers, Vector3.down, bca.stepTracker.frameCounter);
			B.CollectAndCalculateFeatures(bca.stepTracker.frameCounter);
			extraRefSampler.CalculateBaseFramePivotAndRotation(A.groundLayers, Vector3.down,
				bca.stepTracker.frameCounter);
			extraRefSampler.CollectAndCalculateFeatures(bca.stepTracker.frameCounter);
			

			float rawWorldTime = B.GetComponent<DoAnimation>().rawWorldTime;


			int animFrmA;
			float t;
			B.timeRemapper.MapTime(rawWorldTime, out animFrmA, out t);



			// this sets the extraRefSampler to be the same rotations and local positions as the other sampler
			extraRefSampler.SetSameAsTargModelToReference(1, Vector3.zero, 1.0f, 1.0f);


			// Second pass, needed because the pose copy above changed the second sampler.
			B.CalculateBaseFramePivotAndRotation(A.groundLayers, Vector3.down, bca.stepTracker.frameCounter);
			B.CollectAndCalculateFeatures(bca.stepTracker.frameCounter);
			extraRefSampler.CalculateBaseFramePivotAndRotation(A.groundLayers, Vector3.down,
				bca.stepTracker.frameCounter);
			extraRefSampler.CollectAndCalculateFeatures(bca.stepTracker.frameCounter);
			


			if (A != null)
			{
				// B's heading is handed to the goals before apparent gravity and the base frame
				// are updated, so A's world-space data uses it.
				bca.currentBrainData.goals.SetReferenceHeadingFOR_TESTING(B.GetBaseHeading(bca.stepTracker.frameCounter));
				bca.currentBrainData.goals.PreCollectObservations_UpdateApparentGravityFrameAndBaseFrame();
				A.CalculateWorldSpaceData(bca.stepTracker.frameCounter);
				Debug.LogError("TODO split CalcWorldSpaceData into two functions one calcs after baseframe has been calced");
				B.RewardImitation(rewarder.rewardConstants.GetConstSet(), bca.stepTracker.frameCounter);
			}

			angleBetweenMaxAngle_physModel_refModel = 0.0f;
			// Rotation gaps at or below 1 degree are ignored.
			float thresholdForMaxAngle = 1.0f;

			for (int i = 0; i < B.bodyPartMasses.Length; i++)
			{
				float a_angVelDist = 0.0f;
				if (A != null)
				{
					float a_posDist = Vector3.Distance(A.position_comPelvisFrame[i], B.position_comPelvisFrm[i]);
					float a_angleDist = Quaternion.Angle(A.rotation_comPelvisFrame[i], B.rotation_comPelvisFrm[i]);
					float a_veloDist = Vector3.Distance(A.velocity_comPelvisFrame[i], B.velocity_comPelvisFrm[i]);
					a_angVelDist = Vector3.Distance(A.angularVelocity_comPelvisFrame[i], B.angularVelocity_comPelvisFrm[i]);

					// The relative angular-velocity distance divides by the larger magnitude. For
					// example, magnitudes 2 and 1.5 with a distance of 0.5 give 0.25. When both
					// magnitudes are below 1e-4 it stays absolute.
					float maxAngVel =  Mathf.Max(A.angularVelocity_comPelvisFrame[i].magnitude, B.angularVelocity_comPelvisFrm[i].magnitude);
					float a_angVelRelativeDist = a_angVelDist;
					if (maxAngVel > 0.0001f)
					{
						a_angVelRelativeDist /= maxAngVel;
					}
				}

				// These locals compare B's per-part debug rigidbody velocities and per-part
				// pelvis-frame data with the sampler's arrays; none of them is stored.
				Vector3 angVelDiffWorldSpace_BvsEverything
					= B.bodyPartMasses[i].debug_rbAngularVelocity_world - B.angularVelocity_comPelvisFrm[i];
				float angVelDiffWorldSpace_BvsEverythingMag = angVelDiffWorldSpace_BvsEverything.magnitude;

				Vector3 angVelDiffBasisSpace_BvsEverything
					= B.bodyPartMasses[i].debug_rbVelocity_world - B.velocity_comPelvisFrm[i];
				float angVelDiffBasisSpace_BvsEverythingMag = angVelDiffBasisSpace_BvsEverything.magnitude;


				Vector3 posVelDiffWorldSpace_BvsEverything
					= B.bodyPartMasses[i].debug_rbVelocity_world - B.bodyPartMasses[i].velocity_comPelvisFrm;
				float posVelDiffWorldSpace_BvsEverythingMag = posVelDiffWorldSpace_BvsEverything.magnitude;


				Vector3 angVelDiffWorldSpace_rbBvsB
					= B.bodyPartMasses[i].debug_rbAngularVelocity_world - B.bodyPartMasses[i].angularVelocity_comPelvisFrm;
				float angVelDiffWorldSpace_rbBvsBMag = angVelDiffWorldSpace_rbBvsB.magnitude;


				float bodyPartVsPhysMagDiff = Vector3.Distance(B.bodyPartMasses[i].velocity_comPelvisFrm,B.velocity_comPelvisFrm[i]);
				float bodyPartVsPhysAngMagDiff = Vector3.Distance(B.bodyPartMasses[i].angularVelocity_comPelvisFrm,B.angularVelocity_comPelvisFrm[i]);

				// Quaternion.Angle gives degrees; the largest value above the threshold is kept.
				float angleDist = Quaternion.Angle(A.rotation_comPelvisFrame[i], B.rotation_comPelvisFrm[i]);
				if (angleDist > thresholdForMaxAngle && angleDist > angleBetweenMaxAngle_physModel_refModel)
				{
					angleBetweenMaxAngle_physModel_refModel = angleDist;
				}
			}
	}
}
