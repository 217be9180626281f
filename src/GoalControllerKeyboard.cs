/*
 * Sets running and walking goals from a player's keys, or replays the stored episode start goal on
 * autopilot when the brain is not keyboard-controlled. Four fields carry the goal between steps.
 * GetGoalDataFromKeyboardInput accelerates, brakes, strafes and turns them, a new ground
 * overwrites them from the measured motion, and each write is pushed into goalData. The base frame
 * forward is rotated every fixed step by the stored turn rate, so the turning keys steer the
 * frame. The nested JumpButtonController arms or clears a jump goal from the jump button, and the
 * controller completes when the upright-to-jump transition reports a jump or a step off a cliff.
 */
using UnityEngine;


public class GoalControllerKeyboard : GoalControllerBase {
    /// <summary>
    /// Source of every button state; taken from the agent in the constructor.
    /// </summary>
    protected GUserInput userInput;
    protected ObservationsDataSO.ObservationData obsData;
    protected JumpButtonController jumpButtonController;

    //note there are separate controllers for running, jumping, sleeping
    //
    //this one is based on local coords
    Vector3 myHeading_wld,
        myVeloheading_baseFrm;
    /// <summary>
    /// Goal state kept between steps: the heading is in world space, the velocity heading is in the
    /// base frame, and the turn rate is in radians per second, as its conversion to degrees below
    /// shows.
    /// </summary>
    float myGroundSpeed, myTurningAngularVelo;

    /// <summary>
    /// True when the brain is not keyboard-controlled; the stored goal is then replayed without
    /// reading input.
    /// </summary>
    readonly bool isAutoPilot;

    /// <summary>
    /// The starting heading is the hips' forward flattened onto the world horizontal, and speed and
    /// turn rate start at zero. This goal is also written as the episode's initial goal. The jump
    /// controller writes into this brain's goal data but reads its jump data from jumpBrainData.
    /// </summary>
    public GoalControllerKeyboard(BugCrawlerAgentSharedReferences data,
        BugCrawlerAgentPerBrainData brain,
        LifecycleTracker st,
        BugCrawlerAgentPerBrainData jumpBrainData,
        BugAgentGoals g
        , ObservationsDataSO.ObservationData obsData
        ) : base(data, brain, st, g) {




        myHeading_wld = sharedData.bugController.hips.transform.forward;
        myHeading_wld.y = 0;
        myHeading_wld.Normalize();
        myVeloheading_baseFrm = Vector3.forward;
        myGroundSpeed = 0;
        myTurningAngularVelo = 0;

        perBrainData.goalData.Init(brain);
        //This affects Initial observations that will affect all followoing  times based on base frame etc. 
        perBrainData.SetGoalDataInitialForEphisode(myHeading_wld,
            myVeloheading_baseFrm, myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);

        jumpButtonController = new JumpButtonController(st, jumpBrainData, sharedData, this.perBrainData);
        this.obsData = obsData;

        userInput = data.agent.GetComponent<GUserInput>();
        isAutoPilot = !perBrainData.keyboardControlled;

        Debug.LogError("TODO MAKE IsComplete GENERAL PURPOSE");
    }








    public override Vector3 AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D() {
        return this.perBrainData.goalData.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
    }



    public override void OnJumpEnteredAirbourne() {
        jumpButtonController.Reset();
    }

    /// <summary>
    /// Disarms the initial goal's frame integrity check for this frame, then copies that initial
    /// goal back into the four stored fields, so the episode restarts from its recorded start
    /// conditions.
    /// </summary>
    public override void OnAgentReset() {




        perBrainData.goalDataInitialForEphisode.DisarmFrameIntegrityCheck(stepTracker.frameCounter);//in case the run-walk agent has started first this was set to true

        myHeading_wld = perBrainData.goalDataInitialForEphisode.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
        myGroundSpeed = perBrainData.goalDataInitialForEphisode.GetGoalDesiredSpeedGrndRel(stepTracker.frameCounter);
        myVeloheading_baseFrm = perBrainData.goalDataInitialForEphisode.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(stepTracker.frameCounter);
        myTurningAngularVelo = perBrainData.goalDataInitialForEphisode.GetTurningAngularVelocity(stepTracker.frameCounter);

        // Only the first start-condition reset is expected; later ones are logged as errors but
        // handled the same way.
        if (stepTracker.startConditionsResetCount > 1) {
            Debug.LogError("The Agent should not be reset after first when using GoalControllerKeyboard.");
        }

    }



    /// <summary>
    /// Cleared before the frames update, so the jump-to-next-brain direction is non-zero only in a
    /// step where a speed limit is reached.
    /// </summary>
    public override void PreCollectObservations_PreUpdateApparentGravityFrameAndBaseFrame() {
        perBrainData.goalData.goalMaxReachedJumpToNextBrain = Vector3.zero; //Max Reached should be zero unless in next players update frame they reach max speed.
    }
    /// <summary>
    /// Runs after the base frame update because keyboard turning uses the apparent gravity up of
    /// the current frame.
    /// </summary>
    public override void PreCollectObservations_PostUpdateApparentGravityFrameAndBaseFrame() {
        if (isAutoPilot) {

            perBrainData.goalData.SetGoalData(myHeading_wld, myVeloheading_baseFrm, myGroundSpeed,
                                    myTurningAngularVelo,
                                    stepTracker.frameCounter);
        } else {
            //yes do this as a seperate pass after base frame is calced above 
            //This is where the velocity/acceleration is added to the ground speed
            GetGoalDataFromKeyboardInput(perBrainData.goalData);
        }



    }

    /// <summary>
    /// On new ground the stored goal is measured again from the body. The velocity is moved into
    /// the base frame and flattened, and the heading becomes the base frame forward. The turn rate
    /// becomes the vertical part of the angular velocity in the base frame. Example: a base-frame
    /// velocity of (0,1,-2) flattens to (0,0,-2), giving speed 2 and heading back; speeds under
    /// EPS6 give zero speed and forward.
    /// </summary>
    public override void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame) {

        base.OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(apparentGravityFrame);

        int frm = this.stepTracker.frameCounter;
        Vector3 veloCom_wld = perBrainData.baseFrm.TrnsVel_Grnd2Wld(sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(frm), stepTracker.frameCounter);
        Vector3 angVeloCom_wld = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(sharedData.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(frm), frm);

        Vector3 veloCom_baseFrm = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(veloCom_wld, frm);
        veloCom_baseFrm.y = 0;
        float speed = veloCom_baseFrm.magnitude;

        if (speed < Vector3Util.EPS6) {
            myVeloheading_baseFrm = Vector3.forward;//default when stopped
            myGroundSpeed = 0;

        } else {
            myVeloheading_baseFrm = veloCom_baseFrm.normalized;
            myGroundSpeed = speed;
        }



        myHeading_wld = perBrainData.baseFrm.GetBaseFrameForward_Wld(frm);
        myTurningAngularVelo = angVeloCom_wld.y;
        perBrainData.goalData.SetGoalData(myHeading_wld, myVeloheading_baseFrm, myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);

    }

    /// <summary>
    /// While a jump goal is held, it is cleared only when the jump collector reports landed.
    /// Otherwise a pressed jump button arms a jump, and when the button is not pressed
    /// ResetIfNecessary runs, clearing the jump only if a desire is set.
    /// </summary>
    public override void PreCollectObservations_UpdateGoalDataJumpState() {
        base.PreCollectObservations_UpdateGoalDataJumpState();


        if (this.perBrainData.goalData.GetDesireJump(stepTracker.frameCounter)) {

            Debug.Log("TODO remove: already jumping don't need to set goals " + stepTracker.frameCounter);
            //the goal data will have already been set on key press.
            if (perBrainData.observationCollector is ObservationCollectorJumpImpl && ((ObservationCollectorJumpImpl)perBrainData.observationCollector).jumpState == ObservationCollectorJumpImpl.JumpState.landed) {
                Debug.Log("TODO remove: landed resetting jump " + stepTracker.frameCounter);

                this.perBrainData.goalData.ResetJump(); //this is a GOTCHA. 
            }
        } else {
            if (userInput.state.btnJump.pressed) {
                jumpButtonController.JumpDesired();

            } else {
                jumpButtonController.ResetIfNecessary();
            }

            
        }
    }

    /// <summary>
    /// Rotates the base-frame forward about up by the stored turn rate over one fixed step.
    /// Example: 2 rad/s with a 0.02 s step turns it by about -2.29 degrees.
    /// </summary>
    public override Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld, Vector3 baseFrameFwd_ag) {
        Quaternion q = Quaternion.AngleAxis(-myTurningAngularVelo * Time.fixedDeltaTime * Mathf.Rad2Deg, Vector3.up);
        return q * baseFrameFwd_ag;
    }

    /// <summary>
    /// The requested velocity heading, speed and turn rate are dropped; the initial goal faces the
    /// requested heading while standing still.
    /// </summary>
    public override void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(float av, float deltaHeading_deg
        , Vector3 desiredFacingHeading_wld, Vector3 desiredVelHeading_BaseFrm, float desiredGroundSpeed) {
        perBrainData.SetGoalDataInitialForEphisode(desiredFacingHeading_wld, Vector3.forward, 0, 0, stepTracker.frameCounter);
    }
    /// <summary>
    /// Completion comes from the upright-to-jump transition test, which also fills the jump
    /// controller's launch foot and transition reason.
    /// </summary>
    public override bool IsCompleted() {

        return SMTransitionUpright2Jump.IsJumppingOrSteppedOffCliff(perBrainData, this.jumpButtonController.jumpBrain,
               sharedData, stepTracker,
            out this.jumpButtonController.launchfoot, out this.jumpButtonController.reasonForTransitionToJump);
    }

    #region controller

    /// <summary>
    /// Integrates one fixed step of key input into the stored goal. Forward speed changes by
    /// maxForward times 4 per second times the step. With maxForward 2 and a 0.02 s step, deltaVelo
    /// is 0.16, so holding forward from 1.0 gives 1.16, capped at maxForward, and backward stops at
    /// minForward. With neither key pressed and no jump desired, the speed decays toward zero by
    /// the same amount without crossing it.
    /// </summary>
    void GetGoalDataFromKeyboardInput(BugAgentGoals.GoalData goalData) {
        Vector3 desiredVelocityHeading_BaseFrm = myVeloheading_baseFrm;
        float desiredGroundSpeed = myGroundSpeed;//yes note we reset both the heading and the 
        Vector3 desiredHeading = myHeading_wld; //facing and velocity heading are not independent. You can only get the velocity heading by moving
        myTurningAngularVelo = 0;

        //accleration is meters per second per second
        float accelerationPerSecond = 4;

        int frm = stepTracker.frameCounter;
        float maxForwardSpeed = perBrainData.brainConfig.locomotionData.maxForward;
        float minForwardSpeed = perBrainData.brainConfig.locomotionData.minForward;
        float maxRhsSpeed = perBrainData.brainConfig.locomotionData.maxRight;
        float minRhsSpeed = perBrainData.brainConfig.locomotionData.minRight;

        // Only the forward part of the stored velocity is kept; unless strafe is held, the
        // sideways part is dropped.
        float currentVeloForward = desiredGroundSpeed * desiredVelocityHeading_BaseFrm.z;
        float deltaAccelSpeed;
        float deltaVelo = Mathf.Abs(
                    maxForwardSpeed
                    * (accelerationPerSecond * Time.fixedDeltaTime)
                    );
        if (userInput.state.btnMoveforward.pressed) {
            currentVeloForward = Mathf.Min(maxForwardSpeed, currentVeloForward + deltaVelo);
        } else if (userInput.state.btnMoveBackward.pressed) {
            currentVeloForward = Mathf.Max(minForwardSpeed, currentVeloForward - deltaVelo);
        } else if (Mathf.Abs(currentVeloForward) > 0 && goalData.GetDesireJump(stepTracker.frameCounter) == false) {
            if (currentVeloForward > 0) {
                currentVeloForward = Mathf.Max(0, currentVeloForward - deltaVelo);
            } else {
                currentVeloForward = Mathf.Min(0, currentVeloForward + deltaVelo);
            }
        }

        deltaAccelSpeed = 0;
        // With strafe held, the forward and backward keys also push the sideways speed, bounded by
        // maxRight and minRight; with neither key pressed it decays toward zero.
        if (userInput.state.btnStrafe.pressed) {
            float dvRhsPos = maxRhsSpeed
                        * (accelerationPerSecond * Time.fixedDeltaTime)
                        ;
            deltaAccelSpeed = desiredGroundSpeed * desiredVelocityHeading_BaseFrm.x;

            if (userInput.state.btnMoveforward.pressed) {
                deltaAccelSpeed = Mathf.Min(maxRhsSpeed, deltaAccelSpeed + dvRhsPos);
            } else if (userInput.state.btnMoveBackward.pressed) {
                deltaAccelSpeed = Mathf.Max(minRhsSpeed, deltaAccelSpeed - dvRhsPos);
            } else if (deltaAccelSpeed > 0) {
                deltaAccelSpeed = Mathf.Max(0, deltaAccelSpeed - dvRhsPos);
            } else {
                deltaAccelSpeed = Mathf.Min(0, deltaAccelSpeed + dvRhsPos);
            }
        }


        // Speed is the length of the sideways and forward parts, but the velocity heading is only
        // forward or back until a strafe key below replaces it with pure right or left. Example:
        // sideways 0.3 and forward 0.4 give speed 0.5 with a forward heading.
        desiredGroundSpeed = new Vector2(deltaAccelSpeed, currentVeloForward).magnitude;
        if (currentVeloForward >= 0) {
            desiredVelocityHeading_BaseFrm = Vector3.forward;
        } else {
            desiredVelocityHeading_BaseFrm = Vector3.back;
        }


        // Left without strafe sets the configured turn rate and rotates the facing about apparent
        // gravity up by that rate over one step; right does the same with the sign flipped.
        if (userInput.state.btnMoveLeft.pressed) {
            if (userInput.state.btnStrafe.pressed) {
                desiredVelocityHeading_BaseFrm = -Vector3.right;
            } else {
                myTurningAngularVelo = perBrainData.brainConfig.locomotionData.angularVelocity;
                float deltaRadsPerSecond = -myTurningAngularVelo * Mathf.Rad2Deg * Time.fixedDeltaTime;
                Vector3 agGravUp = (perBrainData.GetBaseFrame(frm).GetApparentGravityUpWld(frm));
                desiredHeading = Quaternion.AngleAxis(deltaRadsPerSecond, agGravUp) * desiredHeading;
            }
        } else if (userInput.state.btnMoveRight.pressed) {
            if (userInput.state.btnStrafe.pressed) {
                desiredVelocityHeading_BaseFrm = Vector3.right;
            } else {
                myTurningAngularVelo = -perBrainData.brainConfig.locomotionData.angularVelocity;
                float deltaRadsPerSecond = -myTurningAngularVelo * Mathf.Rad2Deg * Time.fixedDeltaTime;
                Vector3 agGravUp = (perBrainData.GetBaseFrame(frm).GetApparentGravityUpWld(frm));
                desiredHeading = Quaternion.AngleAxis(deltaRadsPerSecond, agGravUp) * desiredHeading;
            }
        }



        // Each limit check whose next state is configured sets the jump-to-next-brain direction.
        // The checks run right, left, forward, back, and a later one overwrites an earlier one, so
        // forward and back win over the sideways directions.
        if (desiredVelocityHeading_BaseFrm.x * desiredGroundSpeed >= maxRhsSpeed && perBrainData.brainConfig.locomotionData.nextState_maxRight != null) {
            perBrainData.goalData.goalMaxReachedJumpToNextBrain = Vector3.right;
        }
        if (desiredVelocityHeading_BaseFrm.x * desiredGroundSpeed <= minRhsSpeed && perBrainData.brainConfig.locomotionData.nextState_minLeft != null) {
            perBrainData.goalData.goalMaxReachedJumpToNextBrain = Vector3.left;
        }
        if (desiredVelocityHeading_BaseFrm.z * desiredGroundSpeed >= maxForwardSpeed && perBrainData.brainConfig.locomotionData.nextState_maxforward != null) {
            perBrainData.goalData.goalMaxReachedJumpToNextBrain = Vector3.forward;
        }
        if (desiredVelocityHeading_BaseFrm.z * desiredGroundSpeed <= minForwardSpeed && perBrainData.brainConfig.locomotionData.nextState_minforward != null) {
            perBrainData.goalData.goalMaxReachedJumpToNextBrain = Vector3.back;
        }



        // The stored fields are updated before the push to goalData, so the next step integrates
        // from these values.
        myHeading_wld = desiredHeading;
        myVeloheading_baseFrm = desiredVelocityHeading_BaseFrm;
        myGroundSpeed = desiredGroundSpeed;

        perBrainData.goalData.SetGoalData(myHeading_wld, myVeloheading_baseFrm
                                    , myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);
    }

    #endregion

    #region JumpButtonController

    /// <summary>
    /// Arms and clears the jump goal in the run-walk brain's goal data, using the jump brain only
    /// for its speed-to-height-and-distance mapping. Its public launch foot and reason fields are
    /// filled by IsCompleted.
    /// </summary>
    public class JumpButtonController {

        LifecycleTracker stepTracker;
        public BugCrawlerAgentPerBrainData jumpBrain, runWalkPerBrainData;
        BugCrawlerAgentSharedReferences sharedData;

        float timeJumpWasPressed = -1;

        public string reasonForTransitionToJump;
        public SMTransitionUpright2Jump.Launchfoot launchfoot;


        public JumpButtonController(LifecycleTracker a, BugCrawlerAgentPerBrainData jumpBrain, BugCrawlerAgentSharedReferences sd,
                BugCrawlerAgentPerBrainData pbd) {
            stepTracker = a;
            runWalkPerBrainData = pbd;
            this.sharedData = sd;
            this.jumpBrain = jumpBrain;
        }

        /// <summary>
        /// Sizes the jump from the current ground-relative horizontal speed, while the world
        /// velocity of the centre of mass is stored as the launch velocity.
        /// </summary>
        public void JumpDesired() {
            Debug.Log("TODO remove, desired jump setting goal data to jump=true frm: " + stepTracker.frameCounter);

            timeJumpWasPressed = Time.fixedTime;
            Vector3 veloCom_Grnd = runWalkPerBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter);

            Vector3 veloCom_wld = sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker.frameCounter);
            veloCom_Grnd.y = 0;
            float desiredGroundSpeed = veloCom_Grnd.magnitude;
            float maxHeight, maxDistance;
            jumpBrain.brainConfig.jumpData.MapSpeedToHeightAndDistance(desiredGroundSpeed, out maxHeight, out maxDistance);

            runWalkPerBrainData.goalData.SetJumpGoalData(true, maxHeight, maxDistance, Time.fixedTime,
                 veloCom_wld, null, stepTracker.frameCounter);
        }

        /// <summary>
        /// Clears the jump goal only if a jump desire is set for this frame.
        /// </summary>
        public void ResetIfNecessary() {
            if (runWalkPerBrainData.goalData.GetDesireJump(stepTracker.frameCounter)) {
                Debug.Log("TODO remove, resetting jump. resetting desire jump: " + stepTracker.frameCounter);
                runWalkPerBrainData.goalData.ResetJump();
            }
        }
        /// <summary>
        /// Clears the press time; called when the agent becomes airborne.
        /// </summary>
        public void Reset() {
            timeJumpWasPressed = -1;
        }
    }
    #endregion
}
