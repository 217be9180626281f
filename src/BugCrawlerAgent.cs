/*
 * Runs an ML-Agents agent that drives a jointed physics rig, keeping several per-brain data sets
 * in allBrains with one of them active as currentBrainData. Awake gathers sibling components into
 * the shared data object, and InitializeAgent validates them, builds each brain's observation
 * collector and goal controller, and creates the motion composer. On each step,
 * CollectObservations refreshes user input, reference-model world data, pose timing and the
 * brain's frames before the active collector runs. AgentAction then turns network output into
 * joint targets on decision steps, applies rewards and advances the decision timer. AgentReset and
 * OnAcademyReset restore the start transform and body parts, choose new start conditions and pick
 * up curriculum changes, and the inference-only subclass adds a state machine whose five states
 * each own one entry of allBrains.
 */
using System;
using MLAgents;
using UnityEngine;
using Google.Protobuf;
using System.Collections.Generic;
using System.Linq;

public class BugCrawlerAgent : Agent, IAgentBrainProvider {
	public HumanoidMecanimRigCharacterAnimationController animatorController;
	public bool usePlanMixerComplex = false;

	/// <summary>
	/// Inspector-visible copy of the done-reason counts below, one "(count) reason" string per
	/// distinct reason.
	/// </summary>
	public string[] dbg_ReasonForDoneStrs;
	Dictionary<string, float> dbg_ResonForDoneStats;

	[Header("DEBUG DRAW")]
	public bool db_drawBaseFrm = false;
	public bool db_drawAllGroundRaycasts=false;
	public bool db_drawObsCollector = false;
	public bool db_drawMotionComposer = false;

	/// <summary>
	/// Stays -1 until InitializeAgent sets it to 0; after that it changes only when the academy's
	/// "ciriculum_level" reset parameter differs from it.
	/// </summary>
	public int ciriculumLearningPhase=-1;
	/// <summary>
	/// AgentReset compares stepsSinceStartConditionsReset against this; once the count is exceeded,
	/// the start-conditions counter is reset and new start conditions follow.
	/// </summary>
	public int maxStepsToStartConditionsReset = 800;

	public LifecycleTracker stepTracker;

	public BugCrawlerAgentSharedReferences data;

	/// <summary>
	/// Always one of allBrains: entry 0 after InitializeAgent, later swapped by SetBrains or the
	/// subclass state machine.
	/// </summary>
	public BugCrawlerAgentPerBrainData currentBrainData;
	public BugCrawlerAgentPerBrainData[] allBrains;


	/// <summary>
	/// True on actions that should consume a fresh network output; currentDecisionStep runs from 1
	/// up to numberOfActionsBetweenDecisions.
	/// </summary>
	protected bool isNewDecisionStep;
	protected int currentDecisionStep;

	[HideInInspector]
	public Academy academy;

	[HideInInspector]
	public Vector3 startPosition;
	protected Quaternion startRotation;

	protected BugAgentSetupUtils setupUtils;

	protected GPlanMixer motionComposer;


	public string[] db_actionLog;

	/// <summary>
	/// Fills the shared data object from components on this GameObject; the true argument also
	/// finds a DownCamera on inactive children.
	/// </summary>
	public void Awake() {
		academy = FindObjectOfType<Academy>();

		data.agent = this;
		data.userInput = GetComponent<GUserInput>();

		data.referenceModelCompare = GetComponent<MapMultiBodyBaseToRefModel>();

		data.bugController = GetComponent<BugController>();
		data.jdController = GetComponent<BugJointDriveController>();

		data.groundCam = GetComponentInChildren<DownCamera>(true);

		dbg_ReasonForDoneStrs = new string[0];
		dbg_ResonForDoneStats = new Dictionary<string, float>();
	}

	/// <summary>
	/// Without an Academy in the scene the agent initializes itself here, so the rig can still run
	/// outside training.
	/// </summary>
	public void Start() {
		if(academy==null) { InitializeAgent(); }
		setupUtils = FindObjectOfType<BugAgentSetupUtils>();
	}

	[ContextMenu("Validate")]
	public virtual void Validate() {
		data.referenceModelCompare = GetComponent<MapMultiBodyBaseToRefModel>();
		data.bugController = GetComponent<BugController>();
		data.jdController = GetComponent<BugJointDriveController>();

		GetComponent<BugController>().Validate();
		GetComponent<MapMultiBodyBaseToRefModel>().Validate();

		foreach(var bd in allBrains) {
			bd.Validate(data);
		}
	}

	[ContextMenu("TestInitialize")]
	public override void InitializeAgent() {
		// Validation comes first because everything below reads the references it fills.
		Validate();


		stepTracker.frameCounter = 0;
		ciriculumLearningPhase = 0;	// Ciricalum data will be inited in academy, which is after Awake, so need to initialize zero here.

		academy = FindObjectOfType<Academy>();

		currentBrainData = allBrains[0];
 
		// The pose timer is sized by the reference model's effector count, and its range is half
		// the current brain's ObsMaxModelDim, e.g. 4 gives 2.
		data.poseDurationCalculator = new PoseDurationCalculator( 
			data.referenceModelCompare.effectors.Length, -3,
			currentBrainData.brainConfig.observationsCollector.observationsData.data.ObsMaxModelDim/2f, this);

		if(academy!=null) {
			academy.broadcastHub.IsControlled(brain);
		}

		// In play mode with no rewarder flagged in the shared data, a single
		// RewarderSimpleComponent under the training prefab root is removed; with zero or several
		// present, nothing is destroyed.
		if(UnityEngine.Application.isPlaying && !data.hasRewarder) {
			var rewarders = GetComponentInParent<TrainingPrefabRoot>().GetComponentsInChildren<RewarderSimpleComponent>();
			if(rewarders.Length == 1) {
				Destroy(rewarders[0]);
			}
		}

		// The reference model must be initialized before the body parts are set up, because
		// SetUpBodyParts takes its groundLayers.
		data.referenceModelCompare.Init(data, currentBrainData);

		currentDecisionStep = 1;

		startPosition = transform.position;
		startRotation = transform.rotation;

		data.jdController.Initialize();
		data.bugController.Init();
		data.bugController.SetUpBodyParts(data.jdController, data.referenceModelCompare.groundLayers);

		if(data.groundCam!=null) {
			data.groundCam.Init( data.bugController.GetSpine().transform, this);
		}

		// Holds the last brain whose state type is jump, or null if none; every brain's Init
		// receives it.
		BugCrawlerAgentPerBrainData jumpBrain = null;
		for(int i=0; i<allBrains.Length; i++) {
			if(allBrains[i].brainConfig.stateType == BrainConfigurationSO.BrainStateType.jump){
				jumpBrain = allBrains[i];
			}
		}

		// Per brain: isController stays true unless the academy broadcasts this brain, in which
		// case IsControlled decides. That flag selects the goal controller type, and its negation
		// is passed to bd.Init.
		for(int i=0; i<allBrains.Length;i++ ) {
			var bd = allBrains[i];
			var numInActionVect = data.bugController.GetNumInActionVector();	// ASSUMPTION: number of joint vectors that need controlling is just spec'd by the rig.

			bd.brainConfig.Init(this);
			bool isController = true;
			var brain = bd.brainConfig.brain;
			if(academy!=null) {
				for(int j=0; j<academy.broadcastHub.broadcastingBrains.Count; j++) {
					if(academy.broadcastHub.broadcastingBrains[j] == brain) {
						isController = academy.broadcastHub.IsControlled(academy.broadcastHub.broadcastingBrains[j]);
					}
				}
			}
		
			// this is where i should init observationCollector from the bd data.
			// and INIT the goal type
			var observationCollector = bd.brainConfig.observationsCollector.CreateObservationsCollector();
			var goalContollerType = bd.brainConfig.goalUpdater.GetGoalControllerType(isController);
			// The brain data is initialized before its collector, because the collector's Init
			// receives bd.
			bd.Init( observationCollector, data, stepTracker, numInActionVect, jumpBrain, goalContollerType, !isController );
			observationCollector.Init(bd, data, stepTracker, this);

			// The goal controller observes the collector through the ObservationCollectorSOImpl
			// type, so the collector must be that type for this cast to succeed.
			bd.goals.goalController.WireUpObserver((ObservationCollectorSOImpl)observationCollector);
		}

		var bodyColliders = data.bugController.GetAllBodies();
		
		// World-space reference data is computed for the current frame counter before any reward
		// component initializes.
		data.referenceModelCompare.CalculateWorldSpaceData(stepTracker.frameCounter);

		for(int i=0; i<allBrains.Length; i++) {
			if(allBrains[i].rewardComponent != null) {
				allBrains[i].rewardComponent.Init(this);
			}
		}

		// The composer is created last, after the brains and shared data it is handed are ready.
		motionComposer = CreateGPlanMixerFactory();

		PrintNumInActionVectorForCurrentBrain();
	}

	[ContextMenu("Print Num In ActionVector For Current Brain")]
	public void PrintNumInActionVectorForCurrentBrain() {
		int numInActionVect = data.bugController.GetNumInActionVector();
		for(int i=0;i<currentBrainData.brainConfig.extraActionProxies.Length; i++) {
			numInActionVect+=currentBrainData.brainConfig.extraActionProxies[i].numVectors;
		}
		Debug.Log("Num in action vector: " + numInActionVect);
	}

	public virtual GPlanMixer CreateGPlanMixerFactory() {
		if(usePlanMixerComplex){
			return new GPlanMixerHumanoidComplex(animatorController, this, data, stepTracker);
		}
		return new GPlanMixerSimple(this, data, stepTracker);
	}

	/// <summary>
	/// Returns the training prefab root's name, or this object's own name when it has no such
	/// parent.
	/// </summary>
	public string TrainingPrefabName() {
		var parent = GetComponentInParent<TrainingPrefabRoot>();
		if(parent!=null) {
			return parent.name;
		}
		return name;
	}

	/// <summary>
	/// Called once per action. With numberOfActionsBetweenDecisions = 3 after a reset, actions 1 to
	/// 3 see flags true, false, false, and the wrap on action 3 makes action 4 true again. A
	/// setting of 1 makes every action a decision.
	/// </summary>
	public void IncrementDecisionTimer() {
		if(currentDecisionStep == agentParameters.numberOfActionsBetweenDecisions || agentParameters.numberOfActionsBetweenDecisions == 1) {
			currentDecisionStep = 1;
			isNewDecisionStep = true;
		} else {
			currentDecisionStep++;
			isNewDecisionStep = false;
		}
	}

	/// <summary>
	/// Order matters: input is flushed and reference data computed for this frame before the pose
	/// calculator samples effector rotations and distances from it, and only then are the brain
	/// frames updated and the ground camera rendered.
	/// </summary>
	public virtual void PreCollectObservations() {
		data.dbg_CollectObservationsCount++;

		// **note: decisions are made before physics update so forces are from previous physics update...

		// Get update from human
		data.userInput.FlushUserInputBuffer_FixedUpdate(stepTracker.frameCounter);
		data.referenceModelCompare.CalculateWorldSpaceData(stepTracker.frameCounter);

		data.poseDurationCalculator.GrabPose(stepTracker.frameCounter, data.referenceModelCompare.GetEffectorRot_PelvisFrm(stepTracker.frameCounter), data.referenceModelCompare.GetEffectorDistFromPelvisPivot(stepTracker.frameCounter));
		data.poseDurationCalculator.CalcHowLongWeHaveBeenHoldingPose(null, data.referenceModelCompare.effectors, stepTracker.frameCounter);
		
		PreCollectObservations_UpdateApparentGravityFrameAndBaseFrameForCurrentBrain();

		if(data.groundCam!=null) {
			if(!data.groundCam.camDisabled) {
				data.groundCam.DoRender();
			}
		}
	}

	/// <summary>
	/// The base and gravity frames are updated before the collector's pre-pass and the goal
	/// jump-state update, which run after it.
	/// </summary>
	public virtual void PreCollectObservations_UpdateApparentGravityFrameAndBaseFrameForCurrentBrain() {
		currentBrainData.goals.PreCollectObservations_UpdateApparentGravityFrameAndBaseFrame();
		currentBrainData.observationCollector.PreMyCollectObservations();
		currentBrainData.goals.goalController.PreCollectObservations_UpdateGoalDataJumpState();
	}


	/// <summary>
	/// Keeps stepTracker in step with the academy count; this assumes academy is set.
	/// </summary>
	public override void SetStatus(int academyStepCounter) {
		base.SetStatus(academyStepCounter);
		stepTracker.Step(academy.GetStepCount());
	}

	public override void CollectObservations() {
		PreCollectObservations();

		currentBrainData.observationCollector.MyCollectObservations();

		PostCollectObservations();
	}

	public virtual void PostCollectObservations() {
	}

	public override void AgentAction(float[] vectorAction, string textAction) {
		_AgentAction(vectorAction, textAction);
	}

	/// <summary>
	/// Runs on every action: records the value estimate for this frame, reads joint forces, and
	/// runs the reward component's pre and post hooks around the reward.
	/// </summary>
	protected  virtual void _AgentAction(float[] vectorAction, string textAction) {
		data.dbg_AgentActionCount++;

		currentBrainData.SetValueEstimate( GetValueEstimate(), stepTracker.frameCounter );
		if(currentBrainData.rewardComponent!=null) {
			currentBrainData.rewardComponent.PreAgentAction();
		}

		data.jdController.GetCurrentJointForces();

		// Network output is consumed only on decision steps; between them the joints keep the
		// targets applied last. The first joint set and a scale of 1 are always used.
		if(isNewDecisionStep) {
			data.bugController.ConvertNNOutputVectorToJointTargetAnglesV2(
				currentBrainData.brainConfig.poweredRagdollProfiles.articulatedBodySettings,
				currentBrainData.brainConfig.poweredRagdollProfiles.jointSets[0],
				vectorAction, 1f, 
				currentBrainData.jointTargetRotations, currentBrainData.jointStrength, currentBrainData.jointTargetAngVelos,
				stepTracker.frameCounter 
			);

			// Extra action proxies read their own parts of the same action vector before the
			// composer mixes the motion.
			foreach(var p in currentBrainData.extraActionVectors) {
				p.ConsumeAction(vectorAction, stepTracker.frameCounter);
			}

			motionComposer.ComposeMotion();

			// apply to rig
			motionComposer.ApplyTargetRotsAndStrengthsToJoints();
		}

		if(currentBrainData.rewardComponent!=null) {
			currentBrainData.rewardComponent.CalculateAndApplyRewardToAgent();
			currentBrainData.rewardComponent.PostAgentAction();
		}

		// Advanced last, so the flag computed here governs the next action, not this one.
		IncrementDecisionTimer();
	}

	/// <summary>
	/// frm is ignored; the active brain data is returned for any frame.
	/// </summary>
	public BugCrawlerAgentPerBrainData GetCurrentBrainData(int frm) {
		return currentBrainData;
	}

	public BugCrawlerAgentPerBrainData[] GetAllBrains() {
		return allBrains;
	}

	public void SetActionLog(string[] log) {
		db_actionLog = log;
	}
	
	// IF DOING GRAIN INJECTION THIS NEEDS TO BE FALSE
	public virtual bool shouldAutoApplyBrainOutputToPhysicsRig() {
		if(currentBrainData.rewardComponent!=null) {
			if(currentBrainData.rewardComponent.waitForRigReady.isWaitForRigReady) {
				return false;
			}
			if(currentBrainData.rewardComponent.waitForRigReady.WaitForStartBrainHasControl()) {
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Uses the first joint set of the active brain's profile, then lets every extra action proxy
	/// apply its own action.
	/// </summary>
	public virtual void ApplyTargetRotsAndStrengthsToJoints() {
		data.bugController.ApplyTargetRotsAndStrengthsToJoints(currentBrainData.brainConfig.poweredRagdollProfiles.articulatedBodySettings, currentBrainData.brainConfig.poweredRagdollProfiles.jointSets[0], stepTracker.frameCounter);

		foreach(var p in currentBrainData.extraActionVectors) {
			p.ApplyAction(stepTracker.frameCounter);
		}

	}

	public void DoneWithReason(string reason) {
		// Done clears dbgReasonForDone, so the reason has to be stored after this call or it would
		// be erased.
		Done();

		data.dbgReasonForDone = reason;

		if(!dbg_ResonForDoneStats.ContainsKey(reason)) {
			dbg_ResonForDoneStats.Add(reason, 0);
		}

		// kind of a retarded way to display this data but unity doesn't support dictionary inspectors
		dbg_ResonForDoneStats[reason]++;
		// The string array is reallocated only when a new reason appears. For example, "fell"
		// twice and "timeout" once yields "(2) fell" and "(1) timeout" in the dictionary's key
		// order.
		if(dbg_ReasonForDoneStrs.Length != dbg_ResonForDoneStats.Keys.Count) {
			dbg_ReasonForDoneStrs = new string[dbg_ResonForDoneStats.Keys.Count];
		}
		int i=0;
		foreach(var k in dbg_ResonForDoneStats.Keys) {
			dbg_ReasonForDoneStrs[i] = "(" + dbg_ResonForDoneStats[k] + ") " + k;
			i++;
		}

		// Reports the episode's accumulated reward, the steps since the last reset and the name of
		// the clip with the highest reward to the setup utility.
		if(setupUtils!=null && currentBrainData.rewardComponent!=null) {
			setupUtils.OnAgentDone(
				reason,
				currentBrainData.rewardComponent.db.ephisodeTotalAccum,
				stepTracker.stepsSinceAgentReset,
				currentBrainData.rewardComponent.GetClipWithMaxReward().name
			);
		}

		if(currentBrainData.rewardComponent!=null) {
			currentBrainData.rewardComponent.OnAgentDone();
		}
	}

	/// <summary>
	/// Every plain Done clears the debug reason; DoneWithReason sets it again afterwards.
	/// </summary>
	public override void Done() {
		data.dbgReasonForDone = "";
		base.Done();
	}


	/// <summary>
	/// Transform and body parts are restored before the collector and step tracker reset. New start
	/// conditions are drawn only when stepsSinceStartConditionsReset reads zero at that point, such
	/// as after the threshold reset above or an academy reset.
	/// </summary>
	public override void AgentReset() {
		data.poseDurationCalculator.Clear();

		if(stepTracker.stepsSinceStartConditionsReset > maxStepsToStartConditionsReset) {
			ResetStartConditionsCounterAndIncrementCiriculumStageIfNecessary();
		}

		transform.position = startPosition;
		transform.rotation = startRotation;
		
		foreach (var bodyPart in data.jdController.bodyPartsDict.Values) {
			bodyPart.Reset(bodyPart);
		}

		currentBrainData.observationCollector.PreOnAgentReset();
		stepTracker.Reset_AgentReset();
		currentBrainData.ResetBaseFrame();

		if(stepTracker.stepsSinceStartConditionsReset==0) {
			if(currentBrainData.rewardComponent!=null) {
				_CalcNewStartConditions();
			}
		}

		if(currentBrainData.rewardComponent!=null) {
			currentBrainData.rewardComponent.PreOnAgentReset();
		}

		// Goals and the start pose are reset after start conditions are chosen, so the pose
		// follows the new choice.
		_DoAgentReset();

		// Module/Sub Agent state tracking / timing
		isNewDecisionStep = true;
		currentDecisionStep = 1;
		
		if(currentBrainData.rewardComponent!=null) {
			currentBrainData.rewardComponent.PostOnAgentReset();
		}
	}
		
	private void _CalcNewStartConditions() {
		// Goals are notified before the reward component picks a random base frame, goals and
		// start pose clip; the setup utility then receives the chosen goal and clip name.
		currentBrainData.goals.OnPreChooseNewStartConditions();
		currentBrainData.rewardComponent.ChooseRandomBaseFrameAndGoalsAndStartPoseClip_VER2();

		if(setupUtils!=null) {
			setupUtils.PostAgentChoseGoal(this, currentBrainData.goalData, currentBrainData.rewardComponent.randomGoalPoseChooser.chosenClip.name);
		}
	}

	private void _DoAgentReset() {
		currentBrainData.goals.OnAgentReset();	// reset prev goal target pos for velocity calc

		if(currentBrainData.rewardComponent!=null) {
			currentBrainData.rewardComponent.ResetEverythingToStartPose_VER2();
		}
	}

	/// <summary>
	/// The tracker is stepped to the academy's fresh count before the start-conditions counter is
	/// cleared.
	/// </summary>
	public void OnAcademyReset() {
		Debug.Log("OnAcademyReset frm:" + stepTracker.frameCounter +" framesSinceStartCondReset:"+ stepTracker.stepsSinceStartConditionsReset +" ciriculumStage:" + ciriculumLearningPhase);

		stepTracker.Step(academy.GetStepCount()); // get fresh counter... then trigger start condtioins update when so determined.

		ResetStartConditionsCounterAndIncrementCiriculumStageIfNecessary();
	}


	/// <summary>
	/// Besides clearing the counter, this puts the rig back at its start transform. With no
	/// academy, or no "ciriculum_level" parameter, the phase stays as it is. A change in level, for
	/// example from 0 to 2, sets the reward component's level along with the "steps" parameter and
	/// reinitializes it.
	/// </summary>
	public void ResetStartConditionsCounterAndIncrementCiriculumStageIfNecessary() {
		stepTracker.Reset_StartConditionsReset();
		if(currentBrainData.rewardComponent!=null){
			currentBrainData.rewardComponent.OnAcademyReset();
		}

			transform.position = startPosition;
			transform.rotation = startRotation;
		
			foreach (var bodyPart in data.jdController.bodyPartsDict.Values) {
				bodyPart.Reset(bodyPart);
			}

		var oldLearningPhase = ciriculumLearningPhase;
		if(academy!=null && academy.resetParameters.ContainsKey("ciriculum_level") ) {
			ciriculumLearningPhase = (int)academy.resetParameters["ciriculum_level"];
		}
		if(oldLearningPhase!=ciriculumLearningPhase && currentBrainData.rewardComponent!=null) {
			Debug.Log("BugCrawlerAgent.OnAcademyReset Resetting ciriculum level to: "+ ciriculumLearningPhase);
			currentBrainData.rewardComponent.SetCiriculumLevel(ciriculumLearningPhase, (int)academy.resetParameters["steps"] );
			currentBrainData.rewardComponent.Init(this);
		}
	}


	/// <summary>
	/// Base-frame and collector gizmos are drawn only in play mode with a valid base frame;
	/// composer gizmos are drawn whenever the flag is set and a composer exists.
	/// </summary>
	public void OnDrawGizmos() {
		if(Application.isPlaying) {
			if(currentBrainData!=null && currentBrainData.IsBaseFrameValid()){

				if(db_drawBaseFrm) {
					currentBrainData.baseFrm.OnDrawGizmos(db_drawAllGroundRaycasts);
				}

				if(db_drawObsCollector) {
					currentBrainData.observationCollector.DoDrawGizmos();
				}
			}
		}

		if(db_drawMotionComposer) {
			if(motionComposer!=null) {
				motionComposer.OnDrawGizmos();
			}
		}
	}

	[ContextMenu("Dump Observations Log")] 
	public void DumpObservationsLog() {
		Debug.Log( currentBrainData.stateName +"\n"+ 
			"Brain: " + currentBrainData.brainConfig.brain.name + "\n"+
			"ObsClass: " + currentBrainData.observationCollector + "\n"+ 
			"GoalsClass: " + currentBrainData.goals.goalController + "\n"+ 
			"ObsData: " + currentBrainData.brainConfig.observationsCollector.observationsData + "\n"+ 
			"ObsGoals: " + currentBrainData.brainConfig.observationsCollector.observationsGoals + "\n"+ 
			"ObsPerBodyPart: "+ currentBrainData.brainConfig.observationsCollector.observationsPerBodyPart + "\n"+ 
			"ObsObsWorld: " + currentBrainData.brainConfig.observationsCollector.observationsWorld + "\n"
		);
		currentBrainData.observationCollector.GetLogger().DumpLog();
	}

	[ContextMenu("Test Step")] 
	public void TestCollectObserations() {
		CollectObservations();
		var arr = new float[brain.brainParameters.vectorActionSize[0]];
		AgentAction(arr, "");
		Debug.Break();
	}
	
	[ContextMenu("Test Reset")] 
	public void TestAcademyReset() {
		OnAcademyReset();
		AgentReset();
		currentBrainData.goals.PreCollectObservations_UpdateApparentGravityFrameAndBaseFrame();
		Debug.Break();
	}

	[ContextMenu("Print Best Ground Debug Log")] 
	public void DumpRollingBufferLog() {
		Debug.Log(currentBrainData.baseFrm.DumpBestGroundLog());
	}
}

/// <summary>
/// Inference-only variant that always uses the complex plan mixer and switches between brains
/// through a state machine.
/// </summary>
public class BugCrawlerAgentInferenceOnly : BugCrawlerAgent {

	public SMMachine stateMachine;
	public string db_CurrentState;
	public List<string> stateTransitionLog;

	public override void Validate() {
		base.Validate();
	}

	[ContextMenu("TestInitialize")]
	public override void InitializeAgent() {
		Debug.LogError("TODO when transition from getup to walk, need to reset the goal heading.");
		base.InitializeAgent();
		CreateStateMachine();
	}

	public override GPlanMixer CreateGPlanMixerFactory() {
		return new GPlanMixerHumanoidComplex(animatorController, this, data, stepTracker);
	}

	public override void PreCollectObservations() {
		// The shared data is refreshed first, so the state machine decides from this frame's
		// values.
		base.PreCollectObservations();	// call before bd.PreCollectObs Update state machine.
		stateMachine.PreCollectObservations();
	}

	protected override void _AgentAction(float[] vectorAction, string textAction) {
		// Records the active state's name for display in the inspector.
		if(stateMachine.currentState!=null) {
			db_CurrentState = stateMachine.currentState.GetName();
		}

		base._AgentAction(vectorAction, textAction);		// call before because sets new decision boolean value true
		stateMachine.OnAgentAction();
	}


	/// <summary>
	/// The ML-Agents brain is swapped first; the new brain data is told which brain it replaces
	/// before the old one is notified that it was left.
	/// </summary>
	public void SetBrains(BugCrawlerAgentPerBrainData bd) {
		GiveBrain(bd.brainConfig.brain);
		var brainOld = currentBrainData;
		currentBrainData = bd;
		currentBrainData.TransitionedToMe(brainOld);
		brainOld.TransitionedFromMe();
	}

	/// <summary>
	/// Needs at least five brains, in the order walk, getup, jump, idle, tumbling. Some transition
	/// objects are shared: the idle-walk one sits on both idle and walk, and tumbling also lists
	/// the getup, walk and idle tumbling transitions. The machine starts in walk.
	/// </summary>
	private void CreateStateMachine() {
		stateMachine = new SMMachine(this);

		var stWalk = new SMStateWalk(stateMachine, "walk", allBrains[0], this);
		var stGetup = new SMStateGetup(stateMachine, 3.1f, "getup", allBrains[1], this);
		var stJump = new SMStateJump(stateMachine, "jump", allBrains[2], this);
		var stUpright = new SMStateIdle(stateMachine, "idle", allBrains[3], this);
		var stTumbling = new SMStateTumbling(stateMachine, 2.1f, "tumbling", allBrains[4], this);

		var trUpright2Tumble = new SMTransitionTumbling2Upright_ToFrom(stTumbling, stUpright);
		var trUpright2Jump = new SMTransitionUpright2Jump(stUpright, stJump);
		var trUpright2UprightWalk = new SMTransitionUpright2Idle_ToFrom(stUpright, stWalk);

		var trWalk2Tumble = new SMTransitionTumbling2Upright_ToFrom(stTumbling, stWalk);
		var trWalk2Jump = new SMTransitionUpright2Jump(stWalk, stJump);

		var trGetup2Walk= new SMTransitionGetup2Upright(stGetup,stWalk);
		var trGetup2Tumble = new SMTransitionGetup2Tumbling_ToFrom(stGetup,stTumbling);
		var trGetup2Jump = new SMTransitionGetup2Jump(stGetup,stJump);
		
		var trJump2Upright = new SMTransitionJump2Upright(stJump, stWalk);
		var trJump2Tumble = new SMTransitionJump2Tumbling(stJump, stTumbling);

		var trTumble2Jump = new SMTransitionTumbling2Jump(stTumbling, stJump);
		
		stUpright.AddTransitions( trUpright2Tumble,  trUpright2Jump,trUpright2UprightWalk);
		stWalk.AddTransitions(  trWalk2Tumble, trWalk2Jump, trUpright2UprightWalk);
		stGetup.AddTransitions( trGetup2Walk,trGetup2Tumble,trGetup2Jump);
		stTumbling.AddTransitions( trGetup2Tumble,trWalk2Tumble,trUpright2Tumble,  trTumble2Jump);
		stJump.AddTransitions( trJump2Upright, trJump2Tumble);
		
		stateMachine.AddState(stWalk);
		stateMachine.AddState(stGetup);
		stateMachine.AddState(stJump);
		stateMachine.AddState(stUpright);
		stateMachine.AddState(stTumbling);
		
		stateMachine.AddTransition(trUpright2Tumble);
		stateMachine.AddTransition(trUpright2Jump);
		stateMachine.AddTransition(trUpright2UprightWalk);
		stateMachine.AddTransition(trWalk2Tumble);
		stateMachine.AddTransition(trWalk2Jump);
		stateMachine.AddTransition(trGetup2Walk);
		stateMachine.AddTransition(trGetup2Tumble);
		stateMachine.AddTransition(trGetup2Jump);
		stateMachine.AddTransition(trJump2Upright);
		stateMachine.AddTransition(trJump2Tumble);
		stateMachine.AddTransition(trTumble2Jump);

		currentBrainData = stWalk.GetBrain();

		stateMachine.InitAndValidate( stWalk );
		
		// The handler is called once with nulls so the log is filled before the first transition.
		stateMachine.onDoTransition += GrabTransitionLog;
		GrabTransitionLog(null, null, null);
	}

	/// <summary>
	/// Rebuilds the inspector list from the machine's transition log in reverse order; the
	/// arguments are not used.
	/// </summary>
	private void GrabTransitionLog(SMTransition t, SMState from, SMState to) {
		stateTransitionLog.Clear();
		stateTransitionLog.AddRange( stateMachine.transitionLog.ToArray() );
		stateTransitionLog.Reverse();
	}

}
