/*
 * Holds per-brain movement and jump goals and builds the goal controller that fills them in. The
 * nested GoalData records a facing heading, a ground-relative velocity heading and speed, a
 * turning rate and jump parameters. Writes through SetGoalData and SetJumpGoalData are stamped
 * with a physics frame, so readers can check that the values belong to the current step.
 * GoalFactoryCreate picks an IGoalController from GoalControllerType and wires it to the shared
 * references, per-brain data and step tracker. The outer methods then forward episode resets,
 * start-condition choices and the per-step frame update to that controller, and read goals from
 * perBrainData.goalData.
 */
using UnityEngine;

[System.Serializable]
public class BugAgentGoals {

    /// <summary>
    /// GoalFactoryCreate rejects UNCONFIGURED. Each other value maps to one controller class there,
    /// with GoalControllerGetupInference building GoalControllerGetup.
    /// </summary>
    public enum GoalControllerType {
        UNCONFIGURED,
        GoalControllerLearningRewarder,
        GoalControllerKeyboard,
        GoalControllerGetupInference,
        GoalControllerLearningRewarderJump,
        GoalControllerTumbling,
        GoalControllerTransitionToWalk,
        GoalControllerJumpInference,
        GoalControllerRodLegBug,
    }


//Because goals are set at the start of a physics step, and evaluated at the end
//we need a struct.
//NOTE: forcing this to be as raw and close to an observation as possible
[System.Serializable]
public class GoalData {
    /// <summary>
    /// Goal in world coordinates, so we don't have to worry about
    /// rotations for the rewarders. You never care about this for the brains
    /// because you shouldn't look at world space, but it is the raw optimal mapping,
    /// where the optimal goal heading in local space HAS to be (0,0,1)
    /// </summary>
    [SerializeField]
    Vector3 goalReferenceHeading_wld;

    /// <summary>
    /// Desired velocity heading on the ground, in the base frame.
	/// 
	/// Note: this does not include the ground incline, so the
	/// actual velo direction can be different
    /// </summary>
    [SerializeField]
    Vector3 goalDesiredVelocityHeading2DGrndRel_BaseFrm;

    /// <summary>
    /// Speed along the ground-relative velocity heading; CachePrevGrndGoalDataInWldSpace multiplies
    /// it with that heading to form a velocity.
    /// </summary>
    [SerializeField]
    float goalDesiredSpeedGrndRel;

    /// <summary>
    /// Debug values: nothing in GoalData reads them, and CopyTo does not copy them.
    /// </summary>
    public float db_comSpeed2D;
    public float db_desiredSpeedSlopeAdjusted;

    /// <summary>
    /// Cleared by Reset and carried over by CopyTo; no other method in this class reads it.
    /// </summary>
    [SerializeField]
    public Vector3 goalMaxReachedJumpToNextBrain;
    /// angular velocity around the Y axis
    [SerializeField]
    float turningAngularVelocity;
    public Vector3 dbg_angVelRaw;

    /// <summary>
    /// The jump goals are written together by SetJumpGoalData, which also stamps jumpFrmStamp, and
    /// cleared together by ResetJump.
    /// </summary>
    [SerializeField]
    private bool desireJump;
    [SerializeField]
    private float desiredJumpHeight;
    [SerializeField]
    private float desiredJumpDistance;
    [SerializeField]
    private float desiredJumpTimeJumpPressed;
    [SerializeField]
    private Vector3 desiredJumpCOMVeloWhenJumpPressed_wld;

    /// <summary>
    /// GoalControllerBase sets this to the brain's state name, and its new-ground heading step
    /// overwrites it with heading diagnostics.
    /// </summary>
    [Multiline] public string db_goalControllerComment;

    public BugCrawlerAgentPerBrainData db_perBrainData;

    bool _initialized = false;
    /// <summary>
    /// Gives a usable default goal: face world forward, head base-frame forward at zero speed with
    /// no turning, stamped frame 0. Jump fields are left as they are.
    /// </summary>
    public void Init(BugCrawlerAgentPerBrainData perBrainData) {
        this._initialized = true;
        this.db_perBrainData = perBrainData;

        this.goalReferenceHeading_wld = Vector3.forward;
        this.goalDesiredVelocityHeading2DGrndRel_BaseFrm = Vector3.forward;
        this.goalDesiredSpeedGrndRel = 0;
        this.turningAngularVelocity = 0;
        this.frameSetStamp = 0;
    }
    public void ResetJump() {
        // A stamp of -2 matches no real frame, so HaveJumpGoalsBeenSetThisFrame stays false until
        // SetJumpGoalData runs.
        this.jumpFrmStamp=-2;
        this.desireJump = false;
        this.desiredJumpHeight = 0f;
        this.desiredJumpDistance = 0f;
        this.desiredJumpTimeJumpPressed = 0;
        this.desiredJumpCOMVeloWhenJumpPressed_wld = Vector3.zero;
    }
    /// <summary>
    /// Unlike Init, this zeroes the headings instead of pointing them forward, so an unset goal
    /// shows up as a zero vector; it also clears the jump goals.
    /// </summary>
    public void Reset() {
        this.frameSetStamp = -2;  //we're going to be messing around before an initial state gets set.
        this.goalReferenceHeading_wld = Vector3.zero;
        this.goalDesiredVelocityHeading2DGrndRel_BaseFrm = Vector3.zero;
        this.goalDesiredSpeedGrndRel = 0;
        this.goalMaxReachedJumpToNextBrain = Vector3.zero;
        this.turningAngularVelocity = 0f;
        this.dbg_angVelRaw = Vector3.zero;
        this.ResetJump();
    }
    /// <summary>
    /// Each stamp test is true only when the stored stamp equals frm, so -2 (reset) and -1
    /// (SetInvalid) never match frames 0 and up.
    /// </summary>
    public bool HaveJumpGoalsBeenSetThisFrame(int frm) {
        return frm == jumpFrmStamp;
    }
    public bool HaveGoalsBeenSetThisFrame(int frm) {
        return frm == this.frameSetStamp;
    }


    /// <summary>
    /// Excluded from serialization, so it is neither saved nor shown in the inspector with the
    /// other goal fields.
    /// </summary>
    [System.NonSerialized]
    public int frameSetStamp = -2;
    int jumpFrmStamp = -2;
    /// <summary>
    /// The frame argument is not read; these getters return whatever value was last stored.
    /// </summary>
    public bool GetDesireJump(int frm) {
        return this.desireJump;
    }
    public float GetDesiredJumpHeight(int frm) {
        return this.desiredJumpHeight;
    }
    public float GetDesiredJumpDistance(int frm) {
        return this.desiredJumpDistance;
    }
    public float GetDesiredJumpTimeJumpPressed(int frm) {
        return this.desiredJumpTimeJumpPressed;
    }
    public Vector3 GetDesiredJumpCOMVeloWhenJumpPressed_wld(int frm) {
        return this.desiredJumpCOMVeloWhenJumpPressed_wld;
    }

    public Vector3 GetGoalReferenceHeading_wld(int frm) {
        return this.goalReferenceHeading_wld;
    }
    public Vector3 GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(int frm) {
        return this.goalDesiredVelocityHeading2DGrndRel_BaseFrm;
    }
    public Vector3 GetGoalDesiredVelocityHeading2DGrndRel_WldFrm(InertialReferenceFrame baseFrm, int frm) {
        return baseFrm.TrnsBaseFrmDir2WldDir(this.goalDesiredVelocityHeading2DGrndRel_BaseFrm, frm);
    }
    public float GetGoalDesiredSpeedGrndRel(int frm) {
        return this.goalDesiredSpeedGrndRel;
    }
    public float DB_GetGoalDesiredSpeedGrndRel_NO_CHECK(int frm) {
        return goalDesiredSpeedGrndRel;
    }
    
    public float GetTurningAngularVelocity(int frm) {
        return this.turningAngularVelocity;
    }


    /// <summary>
    /// Unlike SetGoalData, these two setters leave frameSetStamp unchanged.
    /// </summary>
    public void SetGoalReferenceHeadingFOR_TESTING_wld(Vector3 h) {
        goalReferenceHeading_wld = h;
    }
    public void SetDesiredSpeed_FOR_REWARDER_ONLY_wld(float f) {
        goalDesiredSpeedGrndRel = f;
    }


    /// <summary>
    /// Marks goals as set for frm without changing any goal value, so
    /// HaveGoalsBeenSetThisFrame(frm) becomes true for whatever values are already stored.
    /// </summary>
    public void DisarmFrameIntegrityCheck(int frm) {
        frameSetStamp = frm;
    }
    
    /// <summary>
    /// Caches previous on-ground speed and facing directions in the world-frame,
    /// so that slopes can be handled.
    /// </summary>
    public void CachePrevGrndGoalDataInWldSpace(InertialReferenceFrame apparentGravityFrame, int frm) {
        // Runs only when the frame was last set on the previous step, because every conversion
        // below uses frm-1's frame state; otherwise the cache keeps its old contents.
        if(apparentGravityFrame.IsValid() && (frm-1) == apparentGravityFrame.GetFrameStampWasSet()) {
            // Example: heading (0,0,1) with speed 2 gives the ground-relative velocity (0,0,2).
            // That vector is turned into world axes and then into a world velocity.
            var vel_grnd = this.goalDesiredVelocityHeading2DGrndRel_BaseFrm * goalDesiredSpeedGrndRel;
            var vel_wld = apparentGravityFrame.TrnsVel_Grnd2Wld(apparentGravityFrame.TrnsBaseFrmDir2WldDir(vel_grnd, frm-1),frm-1);
            var speed = vel_wld.magnitude;
            Vector3 nwGrnd;
            // A near-zero speed has no usable direction, so the previous frame's base forward is
            // used as the heading instead.
            if(speed < 1e-6f) {
                nwGrnd = apparentGravityFrame.GetBaseFrameForward_Wld(frm-1);
            }
            else {
                nwGrnd = vel_wld / speed;                
            }
            // The turning rate is a yaw about the apparent-gravity up axis; this rotation carries
            // that axis into world space.
            var angVelWld = apparentGravityFrame.GetApparentGravity2WldGravRot( frm-1 )
                * new Vector3(0f, turningAngularVelocity, 0f);

            // The cache is stamped with frm, so on this step readers find the previous step's
            // goals expressed in world space.
            apparentGravityFrame.SetCachedPrevFrameGoalsInWldSpace(nwGrnd, speed, angVelWld, frm);
        }
    }

    
    /// <summary>
    /// Writes all four locomotion goals at once and stamps frm, which makes
    /// HaveGoalsBeenSetThisFrame(frm) true. Jump goals and their stamp are untouched.
    /// </summary>
    public void SetGoalData(Vector3 desiredFacingHeading_wld, Vector3 desiredVeloHeadingGrndRel_baseFrm, float desiredGrndSpeed, float turningAngularVelo, int frm) {

        //frm=-1 is an invalid frame stamp
        this.frameSetStamp = frm;
        this.goalReferenceHeading_wld = desiredFacingHeading_wld;
        this.goalDesiredVelocityHeading2DGrndRel_BaseFrm = desiredVeloHeadingGrndRel_baseFrm;
        this.goalDesiredSpeedGrndRel = desiredGrndSpeed;
        this.turningAngularVelocity = turningAngularVelo;
    }

    public void SetJumpGoalData(bool desireJump, float jumpHeight, float jumpDist, float timeJumpPressed, Vector3 comVeloWhenJumpPressed_wld, RewarderSimpleComponent rs, int frm) {
        
        // Jump goals carry their own stamp, so locomotion and jump goals are checked separately.
        this.jumpFrmStamp = frm;
        this.desireJump = desireJump;
        this.desiredJumpHeight = jumpHeight;
        this.desiredJumpDistance = jumpDist;
        this.desiredJumpTimeJumpPressed = timeJumpPressed;
        this.desiredJumpCOMVeloWhenJumpPressed_wld = comVeloWhenJumpPressed_wld;
    }

    /// <summary>
    /// Copies everything, then restamps the target with frm. The jump stamp moves to frm only when
    /// a jump is desired; otherwise it keeps the source's jump stamp. OnAgentReset uses this so the
    /// episode's initial goals count as set on the reset frame.
    /// </summary>
    public void CopyTo(GoalData targ, int frm) {
		CopyTo(targ);
		targ.frameSetStamp = frm;
        if(targ.desireJump) targ.jumpFrmStamp = frm;
    }
    /// <summary>
    /// Field-for-field copy that includes both stamps; the db_-prefixed fields other than
    /// dbg_angVelRaw are not copied.
    /// </summary>
    public void CopyTo(GoalData targ) {
        targ.goalReferenceHeading_wld = this.goalReferenceHeading_wld;
        targ.goalDesiredVelocityHeading2DGrndRel_BaseFrm = this.goalDesiredVelocityHeading2DGrndRel_BaseFrm;
        targ.goalDesiredSpeedGrndRel = this.goalDesiredSpeedGrndRel;
        targ.goalMaxReachedJumpToNextBrain = this.goalMaxReachedJumpToNextBrain;
        targ.turningAngularVelocity = this.turningAngularVelocity;
        targ.dbg_angVelRaw = this.dbg_angVelRaw;

        targ.desireJump = this.desireJump;
        targ.desiredJumpHeight = this.desiredJumpHeight;
        targ.desiredJumpDistance = this.desiredJumpDistance;
        targ.desiredJumpTimeJumpPressed = this.desiredJumpTimeJumpPressed;
        targ.desiredJumpCOMVeloWhenJumpPressed_wld = this.desiredJumpCOMVeloWhenJumpPressed_wld;

        targ.frameSetStamp = this.frameSetStamp;
        targ.jumpFrmStamp = this.jumpFrmStamp;
    }

    /// <summary>
    /// Returns desiredGroundSpeed adjusted for slopes
    /// </summary>
    /// <param name="flatSpeed"> the speed the COM ideally should be
    ///     if it were on flat ground </param>
    /// <param name="veloDir_wld">the general direction the COM is traveling.
    ///     Ideally it should align with the desired facing direction.</param>
    /// <param name="slopeNormal_wld">The normal of the ground it is standing on.</param>
    public static float AdjustGroundSpeedForSlope(
        float flatSpeed,
        Vector3 veloDir_wld,
        Vector3 slopeNormal_wld,
        Vector3 apparentGravityUp_wld)
    {
        // A non-positive dot means the ground normal is perpendicular to apparent up or points
        // away from it, and then no slope adjustment is made.
        var slopeDot = Vector3.Dot(slopeNormal_wld, apparentGravityUp_wld);
        if(slopeDot <= 1e-5f) {
            return flatSpeed;
        }
        var velContact_wld = Vector3.Cross(apparentGravityUp_wld, veloDir_wld); //left side of agnt pointig left, right if right. apprentg up always up
        // Projecting the normal onto the plane perpendicular to the sideways axis keeps only its
        // tilt along the travel direction, so a sideways slope does not change the speed.
        var axis_wld = Vector3.ProjectOnPlane(slopeNormal_wld, velContact_wld.normalized).normalized; //the part of velo dir parralel to the ground
        // Because up × (up × a) = up(up·a) − a, right_wld is the negated horizontal part of
        // axis_wld. A ground normal leans toward the downhill side, so a positive dot with the
        // travel direction means uphill. On flat ground this part is zero, the dot is 0, and the
        // downhill branch runs with a slope of 0° and a factor of 1.
        var right_wld = Vector3.Cross(apparentGravityUp_wld, Vector3.Cross(apparentGravityUp_wld, axis_wld)).normalized;
        //up  _wld cross (bodyCOMVelo_wld X up_wld) == component of velo indir on surf;
        // this is our right == left hand coordinate system -_-
        var isUphill = Vector3.Dot(veloDir_wld, right_wld) > 0;
        // Uphill example: a 30° slope gives cos 0.866, so a flat speed of 2 becomes about 1.73; at
        // 90° the factor reaches 0.
        if(isUphill) {
            //as it get steeper, goes slower
            var angSlope = Vector3.Angle(axis_wld, apparentGravityUp_wld);
            flatSpeed *= Mathf.Clamp( Mathf.Cos( Mathf.Deg2Rad * angSlope ), 0f, 1f );
        }
        else {
            //downhill can make it hard to stop, lets go only 2x faster
            var angSlope = Vector3.Angle(axis_wld, apparentGravityUp_wld);
            // The downhill factor is 1/cos, with cos floored at 0.05 and the result held in [1,
            // 2]. A 60° slope gives cos 0.5 and a factor of 2; 70° gives about 2.92, which is
            // capped at 2.
            flatSpeed *= Mathf.Clamp(
                1f / Mathf.Clamp( Mathf.Cos( Mathf.Deg2Rad * angSlope ), 0.05f, 1f ),
                    1f, 2f);
        }
        return flatSpeed;
    }

    
    internal void SetInvalid() {
        // A stamp of -1 matches no frame, so HaveGoalsBeenSetThisFrame stays false until goals are
        // set again.
        frameSetStamp = -1;
    }
};

	/// <summary>
	/// Its frameCounter is the frame used for every goal read and stamp in the outer class.
	/// </summary>
	public LifecycleTracker stepTracker;
	public BugCrawlerAgentSharedReferences sharedData;
	protected BugCrawlerAgentPerBrainData perBrainData;
    public IGoalController goalController;
	public bool _initialized = false;
	protected ObservationsDataSO.ObservationData obsData;

    public float DesiredPelvisHeight = 1f;

	/// <summary>
	/// Returns null for UNCONFIGURED. A type with no matching branch only logs an error, and the
	/// returned object then has no goalController. pbd.observationCollector is cast directly, so it
	/// must be an ObservationCollectorSOImpl.
	/// </summary>
	public static BugAgentGoals GoalFactoryCreate(
       BugCrawlerAgentSharedReferences data,
       BugCrawlerAgentPerBrainData pbd,
       LifecycleTracker st,
       BugCrawlerAgentPerBrainData jumpBrainData,
       BugAgentGoals.GoalControllerType type)
    {
        if(type == BugAgentGoals.GoalControllerType.UNCONFIGURED) {
            Debug.LogError("CANNOT CREATE GOALS FOR AN UNCONFIGURED TYPE");
            return null;
        }
		BugAgentGoals ret = new BugAgentGoals();
        if(type == BugAgentGoals.GoalControllerType.GoalControllerKeyboard) {
            ret.goalController = new GoalControllerKeyboard(data, pbd, st, jumpBrainData, ret, ((ObservationCollectorSOImpl)pbd.observationCollector).observationsData.data);
        } else if(type == BugAgentGoals.GoalControllerType.GoalControllerLearningRewarder) {
            ret.goalController = new GoalControllerLearningRewarder(data, pbd, st, ret);
        } else if(type == BugAgentGoals.GoalControllerType.GoalControllerGetupInference) {
            ret.goalController = new GoalControllerGetup(data, pbd, st, ret);
        } else if(type == BugAgentGoals.GoalControllerType.GoalControllerLearningRewarderJump) {
            ret.goalController = new GoalControllerLearningRewarderJump(data, pbd, st, ret);
        } else if(type == BugAgentGoals.GoalControllerType.GoalControllerJumpInference) {
            ret.goalController = new GoalControllerJumpInference(data, pbd, st, ret);
        } else if(type == BugAgentGoals.GoalControllerType.GoalControllerTumbling) {
            ret.goalController = new GoalControllerTumbling(data, pbd, st, ret);
        } else if(type == BugAgentGoals.GoalControllerType.GoalControllerTransitionToWalk) {
            ret.goalController = new GoalControllerTransitionToWalk(data, pbd, st, ret);
        } else if(type == BugAgentGoals.GoalControllerType.GoalControllerRodLegBug) {
            ret.goalController = new GoalControllerRodLegBug(data, pbd, st, ret);
        } 
        else {
            Debug.LogError("Controller Factory not implemented");
        }
		// These fields are assigned only after the controller constructor has run.
		ret._initialized = true;
		ret.sharedData = data;
        ret.perBrainData = pbd;
		ret.stepTracker = st;
        ret.obsData = ((ObservationCollectorSOImpl)pbd.observationCollector).observationsData.data;
        return ret;
    }

    /// <summary>
    /// Reads the live goal, not the episode's initial one, at the tracker's current frame.
    /// </summary>
    public Vector3 GetReferenceHeading_wld_2D() { 
        return perBrainData.goalData.GetGoalReferenceHeading_wld(
            stepTracker.frameCounter);
    }
    public Vector3 GetReferenceHeadingPlusInitialOffset_wld_2D() {
        return goalController.AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D();
    }
    public void SetReferenceHeadingFOR_TESTING(Vector3 newHeading_wld) {
        if(!Application.isEditor) Debug.LogError("Should only be used for testing.");
        perBrainData.goalData.SetGoalReferenceHeadingFOR_TESTING_wld(newHeading_wld);
    }
    public float GetgoalDesiredSpeedGrndRel() {
        return perBrainData.goalData.GetGoalDesiredSpeedGrndRel(
            stepTracker.frameCounter);
    }

    public void OnPreChooseNewStartConditions() {
        // Clears both the episode's initial goals and the live goals before new start conditions
        // are chosen, which leaves both stamps at -2.
        perBrainData.goalDataInitialForEphisode.Reset();
        perBrainData.goalData.Reset();
    }
    public void OnAgentReset() {
        //goals... need to be consistent across these fheilds
        perBrainData.goalDataInitialForEphisode.CopyTo( perBrainData.goalData, stepTracker.frameCounter);

        goalController.OnAgentReset();
    }
    public void SetBaseFrameAndInitialBaseFrameOnStartConditionsReset(
        float av,
        float deltaHeading_deg,
        Vector3 desiredFacingHeading_wld,
        Vector3 desiredVelHeading_BaseFrm,
        float desiredGroundSpeed) {
        goalController.OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(av, deltaHeading_deg, desiredFacingHeading_wld, desiredVelHeading_BaseFrm, desiredGroundSpeed);
    }

    public int FrameRandomHeadingWasChosen {get;private set;}
    /// <summary>
    /// Records the frame, draws a random yaw between 0 and 360 degrees about world Y, and lets the
    /// controller make its start-condition decisions. It returns the rotation for the caller to
    /// apply.
    /// </summary>
    public Quaternion OnCalcNewStartConditions_ChooseRandomHeading2D() {
        FrameRandomHeadingWasChosen = stepTracker.frameCounter;
        Quaternion orintationChangeApplied = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        goalController.OnCalcNewStartConditions();
        return orintationChangeApplied;
    }
    
    public void OnJumpEnteredAirbourne() {
        goalController.OnJumpEnteredAirbourne();
    }

    /// <summary>
    /// Order matters: the controller's pre hook may change goals before the per-brain frames are
    /// rebuilt from the hips' collider-bounds center, the reference model's center-of-mass
    /// velocities, torso up and body forward. The post hook then sees the updated frames.
    /// </summary>
    public virtual void PreCollectObservations_UpdateApparentGravityFrameAndBaseFrame() {

        goalController.PreCollectObservations_PreUpdateApparentGravityFrameAndBaseFrame();
        var rsg = perBrainData.brainConfig.groundLayers;
        int frameCnt = stepTracker.frameCounter;

        var comWldLoc = sharedData.bugController.hips.GetColliderBoundsCenter_wld();

        perBrainData.UpdateApparentGravityFrameAndBaseFrame(
            goalController,
            comWldLoc, perBrainData.brainConfig.observationsCollector.observationsData.data.ObsMaxModelDim,
            sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(frameCnt),
            sharedData.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(frameCnt),
            sharedData.bugController.GetBodyTorsoUp(),
            sharedData.bugController.GetBodyForward_wld(),
            rsg, true, frameCnt);

        goalController.PreCollectObservations_PostUpdateApparentGravityFrameAndBaseFrame();
    }
} 
