using System;
using UnityEngine;

/// <summary>
/// This class could be a struct, but it refers to itself so it handles it better if its a class/ reference type
/// </summary>
[System.Serializable]
public class RandomStartPoseChooser
{
	#region Debugging
	[Header("Debugger")]
	public bool doForceAlwaysSampleOneClip;		
	public int clipIdx_doForceAlwaysSampleOneClip;
	#endregion
	#region Cofigable
	[Header("Configable")]
	public StartClip[] startClips;
	/// <summary>
	///  For imitation, the given speed defined by the goal clip should be given (even if the current velocity is the current velocity
	/// </summary>
	public bool forceChooseGoalClip;
	public bool addRadomVelocityToStartRig;
	public Vector3 startPoseRandomVelocity;
	[HideInInspector]
	public float startTime_01;
	public float maxRandomStartPoseSpeed = 5;
	public float speedMultiplier = 1;
	public float speedMultiplierAV = 1;
	#endregion
	#region Run time temp variables

	private int _clipIdxRaw;
	#endregion
	#region Choosing
	public delegate int ChooseStartPoseOverride();

	int frameStampChoseClip;
	int frameStampPosedClip;
	[HideInInspector]
	public RewarderSimpleComponent.RefClipRoot randomStartPoseClip { get; private set; }

	[System.NonSerialized]
	public StartClip startPoseNonTrainingClip = null;

	/// <summary>
	/// Note that the retuned IndexVaue is a flattened index, and clips have all of the reference clips first and then the start clips next. So any indexing into startClips need to start
	/// AFTER the reference clips.
	/// </summary>
	public ChooseStartPoseOverride chooseStartPoseOverride = null;

	private RewarderSimpleComponent rewarder;

	#endregion	
	public void Validate(string nm, BugCrawlerAgent agent)
	{

	}

	public void Init(RewarderSimpleComponent rr)
	{
		rewarder = rr;

		Validate(rr.transform.parent.name + " : " + rr.name, rr.agent);

		for(int i = 0; i< startClips.Length;i++)
		{
			startClips[i].clip.Init(rr);
		}

		startPoseNonTrainingClip = null;

	}

	/// <summary>
	/// This takes an array of already inited RefClipBase and picks one.
	/// </summary>
	/// <param name="srcClips"></param>
	/// <param name="startTime"></param>
	public int SampleRandomPart1_Choosing(RewarderSimpleComponent.SrcReferenceClip[] srcClips, RandomStartPoseChooser.StartClip[] myStartClips, int frm)
	{
		// Cleared before choosing so a source-clip pick never keeps the previous episode's start
		// clip.
		startPoseNonTrainingClip = null;
		int a = -1;

		// Priority order: override delegate, then the debug forced index, then the goal clip, then
		// a weighted random pick.
		if (chooseStartPoseOverride != null)
		{
			a = chooseStartPoseOverride();
		}
		else if (doForceAlwaysSampleOneClip)
		{
			a = clipIdx_doForceAlwaysSampleOneClip;
		}
		else if (forceChooseGoalClip == true)
		{
			// Stays -1 if the goal clip is not among srcClips; -1 is still below srcClips.Length,
			// so the indexing below would go out of range.
			a = -1;
			ReferenceAnimatorSampler chosenClip = rewarder.randomGoalPoseChooser.chosenClip;

			for (int i = 0; i < srcClips.Length; i++)
			{
				if (srcClips[i].clip == chosenClip)
				{
					a = i;
					break;
				}
			}
		}
		else
		{
			a = ChooseRandomClipIdxFromAllSrcAndStartClips(srcClips, myStartClips);

		}

		// Kept so Part2 and OnAgentReset can tell which list the flat index points into.
		_clipIdxRaw = a;

		// Flat index: 0..srcClips.Length-1 are reference clips, the rest are start clips. With 3
		// ref clips, index 4 means myStartClips[1].
		if (a < srcClips.Length)
		{
			randomStartPoseClip = srcClips[a];
			startPoseNonTrainingClip = null;
		}
		else
		{
			//The next N are the start clips
			var clp = myStartClips[a - srcClips.Length];
			randomStartPoseClip = clp;
			startPoseNonTrainingClip = clp;
		}

		rewarder.db.RandomStartPoseClipName = randomStartPoseClip.clip.name;

		frameStampChoseClip = frm;

		return a;
	}

	public void SampleRandomPart2_Sampling(RewarderSimpleComponent.SrcReferenceClip[] srcClips, RandomStartPoseChooser.StartClip[] myStartClips, Quaternion baseFrameRot, int frm)
	{
		// Uses the index stored by Part1, so Part1 must run first in the same reset.
		int a = _clipIdxRaw;
		if (a < srcClips.Length)
		{
			//Its a normal srcRefenceClp
			randomStartPoseClip.clip.GetDoAnimation().SampleRandomPose01(baseFrameRot, frm, srcClips[a].randomSampleScheme);
			startTime_01 = randomStartPoseClip.clip.GetDoAnimation().phase;
		}
		else
		{
			var clp = (RandomStartPoseChooser.StartClip)randomStartPoseClip;
			randomStartPoseClip.clip.GetDoAnimation().SampleRandomPose01(baseFrameRot, frm, clp.randomSampleScheme);
			// Draws this episode's random rotation and axis; RotateStartPoseHipsIfNecessary reads
			// them later.
			clp.PickRandomOnAcademyReset();
			if (clp.useSameStartTime_StartClip_And_RefClip == true)
			{
				startTime_01 = randomStartPoseClip.clip.GetDoAnimation().phase;
			}
			else
			{
				// Random.Range with floats includes both ends, so the window begin and end are
				// both possible start times.
				startTime_01 = UnityEngine.Random.Range(clp.refClipStartTimeWindowBegin, clp.refClipEndTimeWindowEnd);
			}
		}

		if (addRadomVelocityToStartRig == true)
		{
			// The speed is uniform in [0, max] and the heading is uniform about Gravity.up, so the
			// velocity stays horizontal relative to gravity.
			float mag = UnityEngine.Random.Range(0, maxRandomStartPoseSpeed);
			startPoseRandomVelocity = Quaternion.AngleAxis(UnityEngine.Random.Range(0, 360), Gravity.up) * Vector3.forward * mag;
		}
				
		rewarder.db.RandomStartPoseClipName = randomStartPoseClip.clip.name;

	}

	/// <summary>
	/// Note that the retuned IndexVaue is a flattened index, and clips have all of the reference clips first and then the start clips next. 
	/// So any indexing into startClips need to start AFTER the reference clips.
	/// This is static, because if for example we are choosing which frame szie we want to use before we have something to sample, we don't 
	/// </summary>
	/// <param name="srcClips"></param>
	/// <param name="myStartClips"></param>
	/// <returns></returns>
	public static int ChooseRandomClipIdxFromAllSrcAndStartClips(RewarderSimpleComponent.SrcReferenceClip[] srcClips, RandomStartPoseChooser.StartClip[] myStartClips)
	{
		int a = -1;
		int numRefClips = srcClips.Length;
		int numStartClips = myStartClips.Length;

		// Reference clips and start clips share one weight pool. For example, weights 1 and 1 plus
		// a start clip of weight 2 gives the start clip half the picks.
		float sumWeights = 0;

		for (int i = 0; i < srcClips.Length; i++)
		{
			sumWeights += srcClips[i].weight;
		}

		for (int i = 0; i < myStartClips.Length; i++)
		{
			sumWeights += myStartClips[i].weight;
		}

		// If every weight is zero, choice is 0 and the first clip whose running sum is >= 0 wins,
		// which is index 0.
		float choice = UnityEngine.Random.Range(0, sumWeights);
		float currentAccum = 0;

		//Get it from the srcClips
		a = -1;
		for (int i = 0; i < srcClips.Length; i++)
		{
			currentAccum += srcClips[i].weight;
			// Uses >=, so a zero-weight clip can still win when choice lands exactly on the
			// running total.
			if (currentAccum >= choice)
			{
				a = i;
				break;
			}
		}

		//If nobody got it from the first group, get it the second group
		if (a == -1)
		{
			for (int i = 0; i < myStartClips.Length; i++)
			{
				currentAccum += myStartClips[i].weight;
				if (currentAccum >= choice)
				{
					a = i + srcClips.Length;
					break;
				}
			}
		}

		// If both arrays are empty this returns -1.
		return a;
	}

	public void SetSampleStartTimeNormalizedOnAllClips()
	{
		for (int i = 0; i < rewarder.sourcReferenceClips.Length; i++)
		{
			rewarder.sourcReferenceClips[i].clip.GetDoAnimation().SetSampleStartTimeNormalized(startTime_01);
		}

		if(startPoseNonTrainingClip != null)
		{
			// The non-training start clip keeps its own sampled phase instead of the shared
			// startTime_01.
			startPoseNonTrainingClip.clip.GetDoAnimation().SetSampleStartTimeNormalized(startPoseNonTrainingClip.clip.GetDoAnimation().phase);

		}
	}

	public void OnAcademyReset()
	{
		// Clears per-episode state; depenetration offsets reset so earlier shifts do not carry
		// over.
		randomStartPoseClip = null;
		startPoseNonTrainingClip = null;

		for (int i = 0; i < rewarder.sourcReferenceClips.Length; i++)
		{
			rewarder.sourcReferenceClips[i].depenetrationOffset = Vector3.zero;
		}
		for (int i = 0; i < startClips.Length; i++)
		{
			startClips[i].depenetrationOffset = Vector3.zero;
		}
	}

	/// <summary>
	/// When we reset each agent we need to sample just that agent
	/// </summary>
	public void OnAgentReset(int frameCounter, RewarderSimpleComponent.Debugging db)
	{
		if(startPoseNonTrainingClip != null)
		{
			try
			{
				startPoseNonTrainingClip.clip.AgentReset(frameCounter, db);
			}
			catch (Exception)
			{
				for (int i = 0; i < startClips.Length; i++)
				{
					if (startClips[i] == startPoseNonTrainingClip)
					{
						Debug.LogError(" Null Clip for " + i + " rig ");
					}
				}
			}
		}

		var refClips = rewarder.GetCurrentCiruculumStageConfig().rewardConfigSourceRefClips.sourcReferenceClips;
		var startPoseClips = rewarder.GetCurrentCiruculumStageConfig().rewardConfigStartPoseClips.startClips;

		if (_clipIdxRaw >= refClips.Length)
		{
			var clip = startPoseClips[_clipIdxRaw - refClips.Length];
		}
		else
		{
			var clip = refClips[_clipIdxRaw];
		}
	}

	public void AgentResetAlignRandomStartPoseClipAndPhysicsModel(BugCrawlerAgent agent, BugCrawlerAgentSharedReferences agentData, Vector3 groundColliderVelo_wld, Vector3 apparentGravityDown)
	{
		// Heading taken from the goals; both the alignment and the random rotation below use it.
		Vector3 forward = agent.currentBrainData.goals.GetReferenceHeadingPlusInitialOffset_wld_2D();

		// Align first so the hips copied next come from an already aligned rig.
		if(startPoseNonTrainingClip != null)
		{
			startPoseNonTrainingClip.AlignExtraClipIfNecessary(rewarder, startPoseNonTrainingClip.clip, forward, apparentGravityDown);
		}

		//This potentially rotates the start pose clip to match up the pelvis rot with a real clip rot
		if(startPoseNonTrainingClip != null)
		{
			startPoseNonTrainingClip.RotateStartPoseHipsIfNecessary(rewarder, randomStartPoseClip.clip, forward);
		}

		// Base frame, features and target-model copy must run in this order, because each step
		// reads the result of the one before.
		randomStartPoseClip.clip.CalculateBaseFramePivotAndRotation(agent.currentBrainData.brainConfig.groundLayers, apparentGravityDown, agent.stepTracker.frameCounter);

		//Warning. Here we collect and calculate the features in reference clip (here)
		randomStartPoseClip.clip.CollectAndCalculateFeatures(agent.stepTracker.frameCounter);
		randomStartPoseClip.clip.SetSameAsTargModelToReference(agent.stepTracker.frameCounter, groundColliderVelo_wld, speedMultiplier, speedMultiplierAV);

		if (addRadomVelocityToStartRig == true)
		{
			foreach (Rigidbody bd in agentData.bugController.GetAllBodies())
			{
				// Added after SetSameAsTargModelToReference so the copied reference velocity is
				// not overwritten.
				bd.velocity += startPoseRandomVelocity;
			}

		}

		//There are some tweaks that we make to the normal agent after its foot has been placed.
		//But this is so the contacts are detected
		Physics.SyncTransforms();
	}

	/// <summary>
	/// Stores the offset and moves the parent of the clip transform by it, so it adds up across
	/// calls until OnAcademyReset clears it.
	/// </summary>
	public void DepenetrateRandomStartPoseClip(Vector3 depen)
	{
		randomStartPoseClip.depenetrationOffset = depen;
		Transform kf = randomStartPoseClip.clip.transform.parent;
		kf.position = kf.position + depen;
	}

	public enum RandomRotationType
	{
		DontAddRandomRot,
		AddAboutAxis,
		AddAboutRandAxisPerpToAxis
	}

	[System.Serializable]
	public class StartClip : RewarderSimpleComponent.RefClipRoot
	{
		//This is the clip that the rig will copy its global hips from when being reset with this start pose clip. 
		public ReferenceAnimatorSampler clipToAlignHipsWith;
		[Tooltip("Use same StartTime01 StartClip and refClip. If not checked then RefClipStartWindowBegin and End are used.")]
		public bool useSameStartTime_StartClip_And_RefClip = true;

		public RandomRotationType addRandomRot;

		public float maxRot_deg = 0;
		public float minRot_deg = 0;
		public Vector3 rotAxis_baseFrm = Vector3.forward;

		public float refClipStartTimeWindowBegin = 0;
		public float refClipEndTimeWindowEnd = 1;


		private float randomRotThisEphisode = 0;
		private Vector3 randomAxisThisEphisode_baseFrm = Vector3.zero;


		public override void Validate(string nm, BugCrawlerAgent agent)
		{
			base.Validate(nm, agent);
		}

		public void AlignExtraClipIfNecessary(RewarderSimpleComponent rewarder, ReferenceAnimatorSampler startPoseClip, 
			Vector3 goalReferenceHeadingWithInitialTweek, Vector3 apparentGravityDown)
		{
			if (clipToAlignHipsWith != null)
			{
				clipToAlignHipsWith.AlignSingleReferenceRig(rewarder.agent.stepTracker.frameCounter,
														rewarder.agent.currentBrainData.brainConfig.groundLayers,
														startPoseClip.animRigBasePelvis,
														goalReferenceHeadingWithInitialTweek,
														apparentGravityDown,
														ReferenceAnimatorSampler.PelvisAlignmentConstraintWhenAlignForCompare.alignPositionAndRotationFull, Vector3.zero, true);
			}
		}

		/// <summary>
		/// In Some cases we use precomputed clips as random start pose. In that case we need to calculate any random rotation, but we also need to copy 
		/// over the pelvis rotation. Why precoputed? Well if the intended starter pose wasn't anchored at the feet, then we need to translate to the feet
		/// each time, and that is an expensive operation. 
		/// So if the start pose clip is relative to the feet, ie _inputDevice = false, then we need to NOT make translations to the base rig
		/// Also note that this rotates the rig, not the pivot, because the rig gets aligned with hips to world direction
		/// </summary>
		/// <param name="rewarder"></param>
		/// <param name="randomStartPoseClip"></param>
		/// <param name="goalReferenceHeadingWithInitialTweek"></param>
		public void RotateStartPoseHipsIfNecessary(RewarderSimpleComponent rewarder, ReferenceAnimatorSampler randomStartPoseClip, Vector3 goalReferenceHeadingWithInitialTweek)
		{
			if (clipToAlignHipsWith != null)
			{
				// Copies the hips rotation before adding the random rotation, so the random
				// rotation is applied on top of the aligned pose.
				randomStartPoseClip.animRigBasePelvis.rotation = clipToAlignHipsWith.animRigBasePelvis.rotation;
			}


			if (this.addRandomRot == RandomRotationType.AddAboutAxis)
			{
				// The axis is given in the base frame, built from the heading and Gravity.up;
				// LookRotation needs a heading that is nonzero and not parallel to up.
				var relativeAxis = Quaternion.LookRotation(goalReferenceHeadingWithInitialTweek, Gravity.up) * this.rotAxis_baseFrm;

				var extraRot = Quaternion.AngleAxis(randomRotThisEphisode, relativeAxis);

				// Pre-multiplying applies the rotation in world space about relativeAxis.
				randomStartPoseClip.animRigBasePelvis.rotation = extraRot * randomStartPoseClip.animRigBasePelvis.rotation;

			}
			else if (this.addRandomRot == RandomRotationType.AddAboutRandAxisPerpToAxis)
			{
				var relativeAxis = Quaternion.LookRotation(goalReferenceHeadingWithInitialTweek, Gravity.up) * this.randomAxisThisEphisode_baseFrm;

				var extraRot = Quaternion.AngleAxis(randomRotThisEphisode, relativeAxis);

				randomStartPoseClip.animRigBasePelvis.rotation = extraRot * randomStartPoseClip.animRigBasePelvis.rotation;
			}

		}

		/// <summary>
		/// Is called only on reset
		/// </summary>
		public void PickRandomOnAcademyReset()
		{
			if (this.addRandomRot != RandomRotationType.DontAddRandomRot)
			{
				randomRotThisEphisode = UnityEngine.Random.Range(this.minRot_deg, this.maxRot_deg);
				rotAxis_baseFrm.Normalize();
				// Projecting Vector3.one gives a vector perpendicular to the axis; spinning it by
				// a random angle gives a random perpendicular axis. It is not normalized, and it
				// is zero if the axis is parallel to (1,1,1).
				var pln = Vector3.ProjectOnPlane(Vector3.one, rotAxis_baseFrm);
				randomAxisThisEphisode_baseFrm = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), rotAxis_baseFrm) * pln;
			}
		}


	}


}
