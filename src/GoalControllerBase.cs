using UnityEngine;

/// <summary>
/// Shared setup and default hooks for all goal controllers; subclasses supply reset, heading and
/// completion logic.
/// </summary>
public abstract class GoalControllerBase : IGoalController, IPerBrainCalcApparentGravity {

    public LifecycleTracker stepTracker;
    protected BugCrawlerAgentSharedReferences sharedData;
    protected BugCrawlerAgentPerBrainData perBrainData;
    protected BugAgentGoals goals;

    protected GroundFinderHelper groundFinderHelper;

    public GoalControllerBase(
            BugCrawlerAgentSharedReferences a,
            BugCrawlerAgentPerBrainData pbd,
            LifecycleTracker st,
            BugAgentGoals g) {
        this.sharedData = a;
        this.perBrainData = pbd;
        this.stepTracker = st;
        this.goals = g;

        this.groundFinderHelper = new GroundFinderHelper();
        // Requires a BugCrawlerAgent on the bug controller's object, since the ground finder is
        // initialised from it.
        groundFinderHelper.Init( a.bugController.GetComponent<BugCrawlerAgent>(), this.perBrainData, st );
        pbd.observationCollector.SetPoseDurationCalculator( sharedData.poseDurationCalculator );
        perBrainData.goalData. db_goalControllerComment = perBrainData.brainConfig.stateName;
        // Each new controller re-runs Init on the episode-start goals, which restores forward
        // headings and zero speed.
        perBrainData.goalDataInitialForEphisode.Init(perBrainData);
    }

    public virtual void WireUpObserver(ObservationCollectorSOImpl observer) {
        observer.providerHeading_wld = new ObservationCollectorSOImpl.Vector3Provider( sharedData.bugController.GetBodyForward_wld );
    }

    public virtual void OnTransitionedToMe(BugCrawlerAgentPerBrainData fromMe) {
    }
    public virtual void OnTransitionedFromMe() {
    }

    /// <summary>
    /// this lets us do pre-computation before the frame happens, so we can do some "goals" early
    /// because there are some things we want on a more global structure than what goals are set in.
    /// </summary>
    public virtual void OnCalcNewStartConditions() {
        //if you have any final decisions you wanna do before everything happens.
        //but also before are the *SetBaseFrameAndInitialBaseFrameOnStartConditionsReset()
    }
    public virtual void PreCollectObservations_UpdateGoalDataJumpState() {
    }

    /// <summary>
    /// This is called before updating the base frame, just in time for you to
    /// adjust goals. If you don't do anything the default values currently set in
    /// initial goals are used. 
    /// </summary>
    public virtual void PreCollectObservations_PreUpdateApparentGravityFrameAndBaseFrame() {
    }
    
    /// <summary>
    /// My intent is for this to be used for post-compute debugging, but things like
    /// floor detection, relying on gravity, would not work here.
    /// </summary>
    public virtual void PreCollectObservations_PostUpdateApparentGravityFrameAndBaseFrame() {
    }

    public virtual bool ForceProjectileCapsulePredition() {
        return false;
    }

    /// <summary>
    /// Chooses the closest ground data for the effector.
    /// </summary>
    public virtual GroundColliderManager.RigidBodyGroundData OnUpdateAgFrame_ChooseBestGroundDataForEffector_1_0(GroundColliderManager.GroundDataSet groundDatas) {
        // Default picks the closest ground; override to prefer other surfaces, such as while
        // tumbling.
        return GroundColliderManager.ChooseBestGroundDataForEffector_Closest_1_0(groundDatas);
    }
    public virtual GroundColliderManager.RigidBodyGroundData OnUpdateAgFrame_ChooseBestGroundDataFromEffectorDatas_1_1(
            GroundColliderManager.EffectorGround[] effectorDatas) {
        return GroundColliderManager.ChooseBestGroundDataFromEffectorDatas_Closest_1_1(effectorDatas);
    }

    /// <summary>
    /// Initial base frame forward on new ground, from velocity and facing, projected onto the apparent gravity plane.
    /// </summary>
    public virtual Vector3 OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(InertialReferenceFrame apparentGravityFrame,
            GroundColliderManager.RigidBodyGroundData bestCollider,
            GroundColliderManager.RigidBodyGroundData prevBest, int frm) {
        // Velocity and facing together pick the heading, so a body sliding sideways may not start
        // with its torso forward.
        var bodyComVelo_BaseFrm = perBrainData.baseFrm.TrnsVel_Grnd2Wld(
            sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(frm), frm);
        var angVelo_wld = sharedData.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(frm);
        var torsoUp_wld = sharedData.bugController.GetBodyTorsoUp();
        var bodyFwd_wld = sharedData.bugController.GetBodyForward_wld();
        var wldHding = BaseFrameFinder.CalcHeadingConsideringVeloAndFacing_Wld(Quaternion.Inverse(bestCollider.dynamicsData.apparentGravUp2gravUp_wld),
                                torsoUp_wld, bodyFwd_wld,
                                bodyComVelo_BaseFrm, angVelo_wld,
                                out perBrainData.goalData.db_goalControllerComment);
        
        var agUp = apparentGravityFrame.GetApparentGravityUpWld(frm);
        // Flattened onto the apparent-gravity plane and renormalized; a heading parallel to
        // apparent up would yield a zero vector here.
        return (Vector3.ProjectOnPlane(wldHding, agUp)).normalized;
    }

    /// Do anything you need to do after the apparent gravity is calculated. For instance
    /// if you are falling, each frame you would re-set the upright heading to the agent's torso.
    ///  Can be used for debugging, or second order adjustments. You would NOT set the base frame's
    ///  global rotation, because that wil get wiped out.
    public virtual void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame) {
    }

    public abstract Vector3 AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D();
    public abstract void OnAgentReset();
    public abstract void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(float av, float deltaHeading_deg, Vector3 desiredFacingHeading_wld, Vector3 desiredVelHeading_BaseFrm, float desiredGroundSpeed);

    public abstract bool IsCompleted();
    public abstract Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld, Vector3 baseFrameFwd_ag);

    public abstract void OnJumpEnteredAirbourne();
}
