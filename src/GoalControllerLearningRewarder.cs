using UnityEngine;
using System;


/// <summary>
/// Goal controller for the learning rewarder. It keeps its own heading, velocity heading, ground
/// speed and turning rate, and republishes them into perBrainData.goalData at each update stage so
/// observations and rewards read the same goal for a frame.
/// </summary>
public class GoalControllerLearningRewarder : GoalControllerBase
{
   protected RewarderSimpleComponent rewarder;

   [SerializeField]
   public float goalReferenceHeadingInitialDeltaAngle_deg;

   /// <summary>
   /// Heading is kept flat in world space. It is advanced each physics step by myTurningAngularVelo
   /// about the apparent gravity up.
   /// </summary>
   private Vector3 myHeading_wld;
   private Vector3 myVeloheading_baseFrm;
   private float myGroundSpeed;
   private float myTurningAngularVelo;


   /// <summary>
   /// Refreshed in OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1. Until that runs it holds
   /// Gravity.up, so heading rotations before the first frame update turn about true gravity.
   /// </summary>
   private Vector3 myApparentGravityUp_wld; // temp input from base frame to account for turning test

   protected TurningFaker turnFaker;

   private float groundSpeedMultiplier = 1f;

   // Public for ragdoll shenanigans.
   public GoalControllerLearningRewarder(BugCrawlerAgentSharedReferences a, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, BugAgentGoals g): base(a, pbd, st, g)
   {
      turnFaker = new TurningFaker(perBrainData.rewardComponent);

      // Zeroing y and normalizing gives a unit heading in the ground plane. A hips forward
      // pointing straight up would normalize to zero.
      myHeading_wld = sharedData.bugController.hips.transform.forward;
      myHeading_wld.y=0;
      myHeading_wld.Normalize();

      myVeloheading_baseFrm = Vector3.forward;

      myApparentGravityUp_wld = Gravity.up;

      myGroundSpeed = 0;
      groundSpeedMultiplier = 1f;

      myTurningAngularVelo = 0;

      perBrainData.goalData.Init(pbd);
   }

   public override void OnAgentReset()
   {
      // Episode reset restores the goals stored by
      // OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame. Those were stamped on an earlier
      // frame, so the frame check is disarmed first to let them be read now.
      perBrainData.goalDataInitialForEphisode.DisarmFrameIntegrityCheck(stepTracker.frameCounter);

      myHeading_wld  = perBrainData.goalDataInitialForEphisode.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
      myGroundSpeed = perBrainData.goalDataInitialForEphisode.GetGoalDesiredSpeedGrndRel(stepTracker.frameCounter);
      myVeloheading_baseFrm = perBrainData.goalDataInitialForEphisode.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(stepTracker.frameCounter);
      myTurningAngularVelo = perBrainData.goalDataInitialForEphisode.GetTurningAngularVelocity(stepTracker.frameCounter);

      // Only the phase is rewound here. Frequencies and amplitude stay as chosen at the last
      // academy reset.
      turnFaker.AgentReset();
   }

   public override void OnCalcNewStartConditions()
   {
      // Picks new turning frequencies and amplitude. It must run after SetMaxAngularVelocity so
      // the range is built around this episode's turning rate.
      turnFaker.AcademyReset();
   }

   public override void OnJumpEnteredAirbourne()
   {
      // agent jump callback.  We don't need it for this goal controller,
      // but we need to implement the abstract method.
      // Other (jumpy) goal controllers use this.
   }


   public override void PreCollectObservations_PreUpdateApparentGravityFrameAndBaseFrame()
   {
      // With variation off, the turning rate stays at the value from reset or from the previous
      // frame update.
      if (perBrainData.rewardComponent.randomGoalPoseChooser.doTurningVariation)
      {
         myTurningAngularVelo = turnFaker.SetGoalAngularVelocity();
      }

      // The rate is in radians per second, while AngleAxis takes degrees per step. For example, 1
      // rad/s at a 0.02 s step is about 1.146 degrees. The sign is negated because a positive
      // Unity AngleAxis about up turns clockwise seen from above.
      Quaternion rotation = Quaternion.AngleAxis(-myTurningAngularVelo * Mathf.Rad2Deg * Time.fixedDeltaTime, myApparentGravityUp_wld);
      
      Vector3 headingToUse = myHeading_wld;
      headingToUse = rotation * headingToUse;
      myHeading_wld = headingToUse;

      // Publish before the frames update so this frame's frame calculations see the advanced
      // heading.
      perBrainData.goalData.SetGoalData(myHeading_wld, myVeloheading_baseFrm, myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);
   }

   public override Vector3 OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(InertialReferenceFrame apparentGravityFrame, GroundColliderManager.RigidBodyGroundData bestCollider, GroundColliderManager.RigidBodyGroundData prevBest, int frm)
   {
      apparentGravityFrame.GetApparentGravityUpWld(stepTracker.frameCounter);
      // The heading is projected onto the plane of the apparent gravity up so the new base frame's
      // forward lies along the ground. A heading parallel to that up would normalize to zero.
      return Vector3.ProjectOnPlane(myHeading_wld, apparentGravityFrame.GetApparentGravityUpWld(stepTracker.frameCounter)).normalized;
   }

   public override void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame)
   {
      base.OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(apparentGravityFrame);

      int frm = stepTracker.frameCounter;

      float originalTurningAngularVelo = myTurningAngularVelo;

      // On the first step after reset, no previous-frame goals are cached yet, so the reset values
      // are kept.
      if (stepTracker.stepsSinceAgentReset != 0)
      {
         apparentGravityFrame.FlushCachedPrevFrameGoalsInWldSpace(out Vector3 prevVelMaxDir_wld, out float prevVelMaxMag, out Vector3 angleAxis_wld, frm);

         Vector3 baseFrm_desiredGroundVelo = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(prevVelMaxDir_wld * prevVelMaxMag, frm);

         // Only the horizontal part is kept. This way the speed below is purely planar, while the
         // world-space goals stay as they were.
         baseFrm_desiredGroundVelo.y = 0; // The very slightly nonzero y is problematic with the "math", but we want the actual inputs to still match outside.

         float basedFrm_desiredGroundSpeed = baseFrm_desiredGroundVelo.magnitude;
         // Below this threshold the direction is meaningless. Fall back to straight ahead at zero
         // speed rather than normalizing a near-zero vector.
         if (basedFrm_desiredGroundSpeed < .000001f)
         {
            myVeloheading_baseFrm = Vector3.forward;
            myGroundSpeed = 0;
         }
         else
         {
            myVeloheading_baseFrm = baseFrm_desiredGroundVelo.normalized;
            myGroundSpeed = basedFrm_desiredGroundSpeed;
         }

         // The turning rate is the base-frame y of the goal's angle axis.
         originalTurningAngularVelo = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(angleAxis_wld, frm).y;
      }

      // The heading is re-synced to the base frame that was just computed, so the stored heading
      // and the frame agree.
      myHeading_wld = perBrainData.baseFrm.GetBaseFrameForward_Wld(frm);
      myTurningAngularVelo = originalTurningAngularVelo;

      perBrainData.goalData.SetGoalData(myHeading_wld, myVeloheading_baseFrm, myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);
   }

   public override Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld, Vector3 baseFrameFwd_ag)
   {
      // Caches the apparent gravity up for the heading rotations in the next pre-update.
      myApparentGravityUp_wld = apparentGravUp2gravUp_wld * Vector3.up;
      // Same radians-to-degrees-per-step conversion and sign as the heading update. Here it is
      // applied about the apparent-gravity-frame up.
      Quaternion angularVeloRotation_baseFrm = Quaternion.AngleAxis(-perBrainData.goalData.GetTurningAngularVelocity(stepTracker.frameCounter) * Mathf.Rad2Deg * Time.fixedDeltaTime, Vector3.up);

      // y is flattened before rotating so the forward stays in the apparent-gravity horizontal
      // plane. The result is not renormalized.
      baseFrameFwd_ag.y = 0;
      return angularVeloRotation_baseFrm * baseFrameFwd_ag;
   }

   public override Vector3 AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D()
   {
      // Offsets the current reference heading by the episode's initial delta, turning about the
      // cached apparent up.
      return Quaternion.AngleAxis(goalReferenceHeadingInitialDeltaAngle_deg, myApparentGravityUp_wld) * perBrainData.goalData.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
   }

   public void SetGroundSpeedMultiplier(float m)
   {
      groundSpeedMultiplier = m;
   }

   public override void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(
      float av,
      float deltaHeading_deg,
      Vector3 desiredFacingHeading_wld,
      Vector3 desiredVelHeading_BaseFrm,
      float desiredGroundSpeed)
   {
      goalReferenceHeadingInitialDeltaAngle_deg = deltaHeading_deg;
      // The debug value keeps the unscaled rate, before the 0.75 factor below.
      perBrainData.goalData.dbg_angVelRaw = new Vector3(0.0f, av, 0.0f);
      // Both the turning goal and the TurningFaker range use 75% of the requested rate. For
      // example, 2 becomes 1.5.
      av *= 0.75f;

      turnFaker.SetMaxAngularVelocity(av);

      this.myHeading_wld = desiredFacingHeading_wld;
      myVeloheading_baseFrm = desiredVelHeading_BaseFrm;

      myGroundSpeed = desiredGroundSpeed * groundSpeedMultiplier;

      myTurningAngularVelo = av;

      // These values are stored as the episode's initial goals, which OnAgentReset reads back.
      perBrainData.SetGoalDataInitialForEphisode(myHeading_wld, myVeloheading_baseFrm, myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);
   }

   public override bool IsCompleted()
   {
      // This controller has no completion state, so any caller must not ask for one.
      throw new NotImplementedException("IsComplete should not be called for GoalController LearningRewarder");
   }




   /// <summary>
   /// Produces a time-varying turning rate around resetAngularVelocity. It uses a sine whose
   /// amplitude and centre are chosen so the range touches the reset value.
   /// </summary>
   public class TurningFaker
   {
      private RewarderSimpleComponent rewarder;
      public TurningFaker(RewarderSimpleComponent goalPoseChooser)
      {
         rewarder = goalPoseChooser;
      }


      // The AngularVelocity code messes with the signs to make the animations look ok.
      // I could probably remove all those *s (could change the other code to adjust),
      // but in case some other code depends on those *s, I"m just doing all the math
      // here in degs, and converting back to radians at the end.
      public float resetAngularVelocity;
      // Note: I like positive values of resetAngularVelocity. It makes the numbers in this
      // comment follow my expected behavior of the pattern.
      public void SetMaxAngularVelocity (float max)
      {
         resetAngularVelocity = max;
      }

      private float turningRandomizePhaseFactorA;
      private float turningRandomizePhaseFactorB;

      // We use turningRandomizeMagnitudeOfDeviation and middleAngularVelocity to describe
      // the range of easier angular velocities.   turningRandomizeMagnitudeOfDeviation is
      // the one-sided delta that we expect to be able to create, at a minimum, and
      // middleAngularVelocity is the midpoint of the range.
      //   (our sine function will oscillate between middleAngularVelocity +\- turningRandomizeMagnitudeOfDeviation)

      // at resetAngularVelocity==0;   middleResetAngularVelocity does nothing, and
      //     turningRandomizeMagnitudeOfDeviation does nothing
      // at resetAngularVelocity = 2;  turningRandomizeMagnitudeOfDeviation may shave off a degree, and
      //                                  middleResetAngularVelocity may shift the resulting #s up/down by a degree.

      // at resetAngularVelocity = 5,  turningRandomizeMagnitudeOfDeviation may shave off two degrees, and
      //                                  middleResetAngularVelocity may shift the resulting #s up/down by two degrees.
      // at resetAngularVelocity = 20, turningRandomizeMagnitudeOfDeviation may shave off 15 degrees and
      //                                  middleResetAngularVelocity may shift the resulting #s up/down by 5 degrees.
      // at resetAngularVelocity = 60, turningRandomizeMagnitudeOfDeviation may shave off 15 degrees and
      //                                  middleResetAngularVelocity may shift the resulting #s up/down by at least 15 degrees and up to 30.


      // turningRandomizeMagnitudeOfDeviation and middleResetAngularVelocity are always selected such that the
      // range of angles that we "pick from" do not exceed the range of reset values -max <= r <= max
      private float turningRandomizeMagnitudeOfDeviation = 2;
      private float middleAngularVelocity;

      // This is excessively generous math.  There is no way shifting everything over by 30 degrees and then only
      // using 15 makes sense.   Generally, I should say that the range of possible positive values <= max positive
      // value exactly.  I will try to make the math so that the turningRandomizeMagnitudeOfDeviation will never
      // exceed the difference between the resetMagnitude and zero (or vice versa), and that the middle value will
      // never acan compensate for more than the turningRandomizeMagnitudeOfDeviation, so that ultimately resetVal*Pi
      // is covered by the range described by middleReset+-natural turn angle.

      // As a result, I'll do things a little differently.

      // positive at a value less than turningRandomizeMagnitudeOfDeviation,  middle will expand to 0,
      //    but the natural angle will deviate symetrically.  If natural angle
      //    can only go up or at most 180 degrees down, we split that constraint between up and down.
      //
      // positive at a value greater than turningRandomizeMagnitudeOfDeviation, middle will expand to
      //    that value, symetrically.

      private float turningPhase;

      private float phaseShift = 1;
      /// <summary>
      /// Runs on new start conditions. It chooses frequencies, amplitude, centre and phase shift,
      /// and resets the phase.
      /// </summary>
      public void AcademyReset()  // I.E. (not episode reset)
      {
         turningPhase = 0;

         // should normalize to ~1Hz. but this makes sure it's not the same each time.
         turningRandomizePhaseFactorA = UnityEngine.Random.Range(.1f, rewarder.randomGoalPoseChooser.angularVelocityTurnFrequencyVariationMax);
         turningRandomizePhaseFactorB = UnityEngine.Random.Range(.1f, rewarder.randomGoalPoseChooser.angularVelocityTurnFrequencyVariationMax);

         // it's ok if resetAngularVelocity ends up more than max.
         // resetMax-middleResetVal is how we got to middlReset+-natural turn angle to cover at least reset*Pi
         float resetMax = Mathf.Min(-rewarder.randomGoalPoseChooser.angularVelocityMagnitudeOfDeviationMax, -Mathf.Abs(resetAngularVelocity));
         float resetMin = Mathf.Max(rewarder.randomGoalPoseChooser.angularVelocityMagnitudeOfDeviationMax, Mathf.Abs(resetAngularVelocity));

         // The raw amplitude is drawn from [0, resetMin - resetMax). It is then clamped per branch
         // below.
         turningRandomizeMagnitudeOfDeviation = UnityEngine.Random.Range(0, resetMin - resetMax);

         // Strongly negative rate. The centre sits above the reset value by the amplitude, and the
         // phase shift of -pi/2 makes the first output equal middle - amplitude = the reset value.
         // For example, a reset of -20 gives a range of [-20, -20 + 2a] with a <= 20.
         if (resetAngularVelocity <= resetMax/2)
         {
            phaseShift = -Mathf.PI / 2;
            turningRandomizeMagnitudeOfDeviation = Mathf.Min(turningRandomizeMagnitudeOfDeviation, (resetMin-resetAngularVelocity)/2);
            middleAngularVelocity = resetAngularVelocity + turningRandomizeMagnitudeOfDeviation;
         }
         else if (resetAngularVelocity >= resetMin/2)
         {
            // Strongly positive rate, mirrored. With a cap of 10 and a reset of 20: a = min(a,
            // 20), middle = 20 - a, and the range is [20 - 2a, 20], starting at 20.
            phaseShift = Mathf.PI / 2;
            turningRandomizeMagnitudeOfDeviation = Mathf.Min(turningRandomizeMagnitudeOfDeviation, (resetAngularVelocity - resetMax) / 2);
            middleAngularVelocity = resetAngularVelocity - turningRandomizeMagnitudeOfDeviation;
         }
         else
         {
            // Near-zero rate. The centre is the reset value itself, and the amplitude is clamped
            // to the distance to the nearer bound. With a cap of 10 and a reset of 3: a <= 7, so
            // the range is within [-4, 10].
            phaseShift = 0;
            middleAngularVelocity = resetAngularVelocity;
            turningRandomizeMagnitudeOfDeviation = Mathf.Min(turningRandomizeMagnitudeOfDeviation, Mathf.Min(resetMin - resetAngularVelocity, resetAngularVelocity - resetMax));
         }
      }

      public void AgentReset()  // I.E. (not academy reset),
      {
         // Restarts the oscillation so each episode begins at the reset value.
         turningPhase = 0;
      }

      public float SetGoalAngularVelocity() // to be called in FixedUpdate presumably. Maybe in the goal
      {
         // the +1.5*Pi ensures we start at our maximum turning actuation and we oscilate side-to-side around the point.
         float phase = Mathf.Sin(turningPhase * turningRandomizePhaseFactorA + 3f / 2 * Mathf.PI) + 1;

         // At turningPhase 0 this is middle + amplitude * sin(phaseShift), which equals
         // resetAngularVelocity in all three branches of AcademyReset.
         float angularVelocity = middleAngularVelocity + turningRandomizeMagnitudeOfDeviation * Mathf.Sin((turningPhase + phase) * turningRandomizePhaseFactorB + phaseShift);
         turningPhase += Time.fixedDeltaTime;
         return angularVelocity;
      }
   }
}

// Override observations, but not much else.
// Note, there's probably a cleaner way to override observations, that makes sense when jump training
// is implemented.
public class GoalControllerLearningRewarderJump : GoalControllerLearningRewarder
{
   /// <summary>
   /// Jump variant. It adds jump height and distance goals derived from the ground speed goal.
   /// </summary>
   public GoalControllerLearningRewarderJump(BugCrawlerAgentSharedReferences a, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, BugAgentGoals g) : base(a, pbd, st, g)
   {
   }

   public override void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(
      float av,
      float deltaHeading_deg,
      Vector3 desiredFacingHeading_wld,
      Vector3 desiredVelHeading_BaseFrm,
      float desiredGroundSpeed)
   {
      // Runs first, so the speed read below already includes the ground speed multiplier.
      base.OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(av, deltaHeading_deg, desiredFacingHeading_wld, desiredVelHeading_BaseFrm, desiredGroundSpeed);

      int frm = stepTracker.frameCounter;

      RewarderJump rewarderJump = (RewarderJump) perBrainData.rewardComponent;

      // Jump height and distance come from the brain config's mapping of the speed goal.
      perBrainData.brainConfig.jumpData.MapSpeedToHeightAndDistance(perBrainData.goalData.GetGoalDesiredSpeedGrndRel(frm), out float jumpHeight, out float jumpDistance);

      // The NaN vector marks a position with no value yet. The same jump goals go into both the
      // live and the episode-initial data, so an agent reset restores them.
      perBrainData.goalData.SetJumpGoalData(true, jumpHeight, jumpDistance, Time.fixedTime, new Vector3(float.NaN, float.NaN, float.NaN), rewarderJump, frm);

      perBrainData.goalDataInitialForEphisode.SetJumpGoalData(true, jumpHeight, jumpDistance, Time.fixedTime, new Vector3(float.NaN, float.NaN, float.NaN), rewarderJump, frm);
   }


   public override void PreCollectObservations_UpdateGoalDataJumpState()
   {
      base.PreCollectObservations_UpdateGoalDataJumpState();

      int frm = stepTracker.frameCounter;
      ObservationCollectorJumpImpl.JumpState jumpStatePrior = ((ObservationCollectorJumpImpl)perBrainData.observationCollector).jumpState;

      // After landing, the jump goal is cleared from the live goal data.
      bool doResetGoal = (perBrainData.observationCollector is ObservationCollectorJumpImpl && ((ObservationCollectorJumpImpl)perBrainData.observationCollector).jumpState == ObservationCollectorJumpImpl.JumpState.landed);
      if (doResetGoal)
      {         
         perBrainData.goalData.ResetJump();
      }
   }
   public override bool IsCompleted()
   {
      // Relies on the JumpState enum order: landed and every state after it count as complete.
      return ((ObservationCollectorJumpImpl)perBrainData.observationCollector).jumpState >= ObservationCollectorJumpImpl.JumpState.landed;
   }
}





// NOTE: technically this is a subcopy of learningRewarder.
// It shares the same run speed controller, and is made more specific for the rod leg bug.
public class GoalControllerRodLegBug: GoalControllerBase
{
   protected GiantBugRodLegsPhysicsRigController rodLegsRigController;

   protected RewarderSimpleComponent rewarder;

   [SerializeField]
   public float goalReferenceHeadingInitialDeltaAngle_deg;

   private Vector3 myHeading_wld;
   private Vector3 myVeloheading_baseFrm;
   private float myGroundSpeed;
   private float myTurningAngularVelo;


   private Vector3 myApparentGravityUp_wld; // temp input from base frame to account for turning test

   protected GoalControllerLearningRewarder.TurningFaker turnFaker;

   private float groundSpeedMultiplier = 1f;

   // Public for ragdoll shenanigans.
   public GoalControllerRodLegBug(BugCrawlerAgentSharedReferences a, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, BugAgentGoals g) : base(a, pbd, st, g)
   {
      turnFaker = new GoalControllerLearningRewarder.TurningFaker(perBrainData.rewardComponent);

      myHeading_wld = sharedData.bugController.hips.transform.forward;
      myHeading_wld.y = 0;
      myHeading_wld.Normalize();

      myVeloheading_baseFrm = Vector3.forward;

      myApparentGravityUp_wld = Gravity.up;

      myGroundSpeed = 0;
      groundSpeedMultiplier = 1f;

      myTurningAngularVelo = 0;

      perBrainData.goalData.Init(pbd);

      // Returns null if the agent has no GiantBugRodLegsPhysicsRigController. The foot getters and
      // CalcFootCentroidData need it.
      rodLegsRigController = a.agent.GetComponent<GiantBugRodLegsPhysicsRigController>();
   }

   //
   //          ObservationDebit getters for this brain.
   //
   public override void WireUpObserver(ObservationCollectorSOImpl observer)
   {
      // Hands the observer delegates, so values are read when the observer calls them.
      observer.providerHeading_wld = sharedData.bugController.GetBodyForward_wld;

      // We're assuming that ground normal from raycasts will always return something close to
      // the ground normal.  Completely unverified.   Beware.
      observer.providerGroundNormalFromFootRaycasts_wld = GetGroundNormalFromFeet_wld; 
      observer.providerHeightFromFootCentroid = GetHeightFromFootCentroid;
   }

   public Vector3 GetGroundNormalFromFeet_wld()
   {
      return rodLegsRigController.GetGroundNormalFromFeet_wld(stepTracker.frameCounter);
   }

   public float GetHeightFromFootCentroid()
   {
      return rodLegsRigController.GetHeightFromFootCentroid(stepTracker.frameCounter);
   }



   //
   //        Goal Controller Reference Transmitter Impl.
   // 
   public override void OnAgentReset()
   {
      perBrainData.goalDataInitialForEphisode.DisarmFrameIntegrityCheck(stepTracker.frameCounter);

      myHeading_wld  = perBrainData.goalDataInitialForEphisode.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
      myGroundSpeed = perBrainData.goalDataInitialForEphisode.GetGoalDesiredSpeedGrndRel(stepTracker.frameCounter);
      myVeloheading_baseFrm = perBrainData.goalDataInitialForEphisode.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(stepTracker.frameCounter);
      myTurningAngularVelo = perBrainData.goalDataInitialForEphisode.GetTurningAngularVelocity(stepTracker.frameCounter);

      turnFaker.AgentReset();
   }

   public override void OnCalcNewStartConditions()
   {
      turnFaker.AcademyReset();
   }

   public override void OnJumpEnteredAirbourne()
   {
      // agent jump callback.  We don't need it for this goal controller,
      // but we need to implement the abstract method.
      // Other (jumpy) goal controllers use this.
   }


   public override void PreCollectObservations_PreUpdateApparentGravityFrameAndBaseFrame()
   {
      if (perBrainData.rewardComponent.randomGoalPoseChooser.doTurningVariation)
      {
         myTurningAngularVelo = turnFaker.SetGoalAngularVelocity();
      }

      Quaternion rotation = Quaternion.AngleAxis(-myTurningAngularVelo * Mathf.Rad2Deg * Time.fixedDeltaTime, myApparentGravityUp_wld);

      Vector3 headingToUse = myHeading_wld;
      headingToUse = rotation * headingToUse;
      myHeading_wld = headingToUse;

      perBrainData.goalData.SetGoalData(myHeading_wld, myVeloheading_baseFrm, myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);
   }

   public override Vector3 OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(InertialReferenceFrame apparentGravityFrame, GroundColliderManager.RigidBodyGroundData bestCollider, GroundColliderManager.RigidBodyGroundData prevBest, int frm)
   {
      apparentGravityFrame.GetApparentGravityUpWld(stepTracker.frameCounter);
      return Vector3.ProjectOnPlane(myHeading_wld, apparentGravityFrame.GetApparentGravityUpWld(stepTracker.frameCounter)).normalized;
   }

   public override void PreCollectObservations_PostUpdateApparentGravityFrameAndBaseFrame()
   {
      // Foot centroid data is computed after the frames update each step, before the observer
      // reads ground normal and height.
      rodLegsRigController.CalcFootCentroidData(stepTracker.frameCounter);
   }

   public override void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame)
   {
      base.OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(apparentGravityFrame);

      int frm = stepTracker.frameCounter;

      float originalTurningAngularVelo = myTurningAngularVelo;

      if (stepTracker.stepsSinceAgentReset != 0)
      {
         apparentGravityFrame.FlushCachedPrevFrameGoalsInWldSpace(out Vector3 prevVelMaxDir_wld, out float prevVelMaxMag, out Vector3 angleAxis_wld, frm);

         Vector3 baseFrm_desiredGroundVelo = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(prevVelMaxDir_wld * prevVelMaxMag, frm);

         baseFrm_desiredGroundVelo.y = 0; // The very slightly nonzero y is problematic with the "math", but we want the actual inputs to still match outside.

         float basedFrm_desiredGroundSpeed = baseFrm_desiredGroundVelo.magnitude;
         if (basedFrm_desiredGroundSpeed < .000001f)
         {
            myVeloheading_baseFrm = Vector3.forward;
            myGroundSpeed = 0;
         }
         else
         {
            myVeloheading_baseFrm = baseFrm_desiredGroundVelo.normalized;
            myGroundSpeed = basedFrm_desiredGroundSpeed;
         }

         originalTurningAngularVelo = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(angleAxis_wld, frm).y;
      }

      myHeading_wld = perBrainData.baseFrm.GetBaseFrameForward_Wld(frm);
      myTurningAngularVelo = originalTurningAngularVelo;

      perBrainData.goalData.SetGoalData(myHeading_wld, myVeloheading_baseFrm, myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);
   }

   public override Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld, Vector3 baseFrameFwd_ag)
   {
      myApparentGravityUp_wld = apparentGravUp2gravUp_wld * Vector3.up;
      Quaternion angularVeloRotation_baseFrm = Quaternion.AngleAxis(-perBrainData.goalData.GetTurningAngularVelocity(stepTracker.frameCounter) * Mathf.Rad2Deg * Time.fixedDeltaTime, Vector3.up);

      baseFrameFwd_ag.y = 0;
      return angularVeloRotation_baseFrm * baseFrameFwd_ag;
   }

   public override Vector3 AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D()
   {
      return Quaternion.AngleAxis(goalReferenceHeadingInitialDeltaAngle_deg, myApparentGravityUp_wld) * perBrainData.goalData.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
   }

   public void SetGroundSpeedMultiplier(float m)
   {
      groundSpeedMultiplier = m;
   }

   public override void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(
      float av,
      float deltaHeading_deg,
      Vector3 desiredFacingHeading_wld,
      Vector3 desiredVelHeading_BaseFrm,
      float desiredGroundSpeed)
   {
      goalReferenceHeadingInitialDeltaAngle_deg = deltaHeading_deg;
      perBrainData.goalData.dbg_angVelRaw = new Vector3(0.0f, av, 0.0f);
      av *= 0.75f;

      turnFaker.SetMaxAngularVelocity(av);

      this.myHeading_wld = desiredFacingHeading_wld;
      myVeloheading_baseFrm = desiredVelHeading_BaseFrm;

      myGroundSpeed = desiredGroundSpeed * groundSpeedMultiplier;

      myTurningAngularVelo = av;

      perBrainData.SetGoalDataInitialForEphisode(myHeading_wld, myVeloheading_baseFrm, myGroundSpeed, myTurningAngularVelo, stepTracker.frameCounter);
   }

   public override bool IsCompleted()
   {
      throw new NotImplementedException("IsComplete should not be called for GoalController LearningRewarder");
   }



}


// The transition to walk goal controller isn't part of a full-fledged brain, so I think perhaps
// it shouldn't inherit from goal controller base, but it probably doesn't hurt, either.
public class GoalControllerTransitionToWalk : GoalControllerBase
{
   protected RewarderSimpleComponent rewarder;
   protected BugCrawlerAgentPerBrainData brainWeAreCopying;
   public GoalControllerTransitionToWalk(BugCrawlerAgentSharedReferences a, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, BugAgentGoals g) : base(a, pbd, st, g)
   {
      sharedData = a;
      perBrainData = pbd;
      goals = g;

      Vector3 myHeading = sharedData.bugController.hips.transform.forward;
      myHeading.y=0;
      myHeading.Normalize();
      Vector3 myVeloHeadingCpy = Vector3.forward;

      float myGroundSpeedCpy = 0;

      float myTurningAngularVelocityCopy=0;

      perBrainData.goalData.Init(pbd);
      // The initial goal is body-flat forward at zero speed with no turning. It is stamped on the
      // current frame.
      perBrainData.goalData.SetGoalData(myHeading, myVeloHeadingCpy, myGroundSpeedCpy, myTurningAngularVelocityCopy, stepTracker.frameCounter);
   }

   /// <summary>
   /// Must be set before any update callback runs, because those callbacks dereference
   /// brainWeAreCopying.
   /// </summary>
   public void SetBrainWeAreCopying(BugCrawlerAgentPerBrainData copyMe)
   {
      brainWeAreCopying = copyMe;
   }

   public override void OnAgentReset()
   {
      Debug.LogError("This goal controller should never be directly used by an agent. Should never be called.");
   }


   public override void OnCalcNewStartConditions()
   {
      Debug.LogError("This goal controller should never be directly used by an agent. Should never be called.");
   }

   public override void PreCollectObservations_PreUpdateApparentGravityFrameAndBaseFrame()
   {
      int frm = stepTracker.frameCounter;

      // we can just refer the copied controller's goal data.
      BugAgentGoals.GoalData copiedGoalData = brainWeAreCopying.goalData;
      // Only copies when the source brain stamped its goals on the previous frame. Otherwise its
      // data is stale.
      if (copiedGoalData.frameSetStamp == frm - 1)
      {
         perBrainData.goalData.SetGoalData(copiedGoalData.GetGoalReferenceHeading_wld(frm - 1), copiedGoalData.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(frm - 1), copiedGoalData.GetGoalDesiredSpeedGrndRel(frm - 1), copiedGoalData.GetTurningAngularVelocity(frm - 1), frm);
      }
      else
      {
         Vector3 myHeading = sharedData.bugController.GetBodyForward_wld();
         myHeading.y = 0;
         myHeading.Normalize();
         // Fallback goal: face the body's flat forward, move straight ahead at speed 4, with no
         // turning.
         perBrainData.goalData.SetGoalData(myHeading, Vector3.forward, 4f, 0, frm);
      }
   }

   public override Vector3 AgentReset_GetReferenceHeadingPlusInitialOffset_wld_2D()
   {
      return perBrainData.goalData.GetGoalReferenceHeading_wld(stepTracker.frameCounter);
   }

   public override void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(
      float av,
      float deltaHeading_deg,
      Vector3 desiredFacingHeading_wld,
      Vector3 desiredVelHeading_BaseFrm,
      float desiredGroundSpeed)
   {
      Debug.LogError("This goal controller should never be directly used by an agent. Should never be called.");
   }

   public override void OnJumpEnteredAirbourne()
   {
   }

   public override bool IsCompleted()
   {
      throw new NotImplementedException("IsComplete should never be called for TransitionToWalk.");
   }


   // should these even get called?  I think not. but sure, whatever.
   public override Vector3 OnUpdateAgFrame_UpdateBaseFrameForward_ag_2_1(Quaternion apparentGravUp2gravUp_wld, Vector3 baseFrameFwd_ag)
   {
      // Takes the copied brain's previous-frame heading into the apparent gravity frame. It is
      // then flattened and normalized.
      Vector3 baseFrameFwd_wld = brainWeAreCopying.goalData.GetGoalReferenceHeading_wld(stepTracker.frameCounter-1);
      Vector3 gravFrm_baseFwd_wld = Quaternion.Inverse(apparentGravUp2gravUp_wld) * baseFrameFwd_wld;

      gravFrm_baseFwd_wld.y = 0;  // project on x-z plane to get a purely forward-backward vector.
      return gravFrm_baseFwd_wld.normalized;
   }

   public override void OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(InertialReferenceFrame apparentGravityFrame)
   {
      base.OnUpdateAgFrame_AfterCalcApparentGravityAndBaseFrmsOnNewGround_2_2(apparentGravityFrame);

      BugAgentGoals.GoalData copiedGoalData = brainWeAreCopying.goalData;
      int frm = stepTracker.frameCounter;
      // Same previous-frame copy rule and fallback as in the pre-update step.
      if (copiedGoalData.frameSetStamp == frm - 1)
      {
         perBrainData.goalData.SetGoalData(copiedGoalData.GetGoalReferenceHeading_wld(frm - 1), copiedGoalData.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(frm - 1), copiedGoalData.GetGoalDesiredSpeedGrndRel(frm - 1), copiedGoalData.GetTurningAngularVelocity(frm - 1), frm);
      }
      else
      {
         Vector3 myHeading = sharedData.bugController.GetBodyForward_wld();
         myHeading.y = 0;
         myHeading.Normalize();
         perBrainData.goalData.SetGoalData(myHeading, Vector3.forward, 4f, 0, frm);
      }
   }

   public override Vector3 OnUpdateAgFrame_InitBaseFrmFwdOnNewGround_wld_2_0(InertialReferenceFrame apparentGravityFrame, GroundColliderManager.RigidBodyGroundData bestCollider, GroundColliderManager.RigidBodyGroundData prevBest, int frm)
   {
      // Projects the copied heading onto the ground plane given by the best collider's apparent
      // gravity direction.
      return Vector3.ProjectOnPlane(brainWeAreCopying.goalData.GetGoalReferenceHeading_wld(stepTracker.frameCounter-1), -bestCollider.dynamicsData.groundApparentGravityDir_wld).normalized;
   }

}


/// <summary>
/// Get-up variant. Goals follow the body's actual motion, and completion is decided by the standing
/// check installed below.
/// </summary>
public class GoalControllerTumbling : GoalControllerGetup
{
   public GoalControllerTumbling(BugCrawlerAgentSharedReferences a, BugCrawlerAgentPerBrainData pbd, LifecycleTracker st, BugAgentGoals g) : base(a, pbd, st, g)
   {
      pbd.observationCollector.SetIsStandingCalculator(new IsStandingCalculator(pbd));
   }

   public override void OnCalcNewStartConditions_SetBaseFrameAndInitialBaseFrame(
      float av,
      float deltaHeading_deg,
      Vector3 desiredFacingHeading_wld,
      Vector3 desiredVelHeading_BaseFrm,
      float desiredGroundSpeed)
   {
      int frm = stepTracker.frameCounter;
      // Unlike the learning rewarder, the values are stored unscaled: no 0.75 factor on the rate
      // and no speed multiplier.
      perBrainData.SetGoalDataInitialForEphisode(desiredFacingHeading_wld, desiredVelHeading_BaseFrm, desiredGroundSpeed, av, frm);
   }

   protected override void SetGoalDataFromRigPose()
   {
      // The goal velocity is the centre-of-mass ground-relative velocity, expressed in the base
      // frame.
      Vector3 desiredGroundVelocity_baseFrmBaseFrm = perBrainData.baseFrm.TrnsWldDir2BaseFrmDir(perBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter), stepTracker.frameCounter);
      desiredGroundVelocity_baseFrmBaseFrm.y = 0;  // project on x-z plane to remove noise from apparent ground not being directly "down" relative to my supsectible "forward-point"

      float desiredGroundSpeed = desiredGroundVelocity_baseFrmBaseFrm.magnitude;
      Vector3 desiredGroundVelocityHeading;
      // Same near-zero guard as above. Straight ahead is used when there is no meaningful
      // direction.
      if (desiredGroundSpeed < .000001f)
      {
         desiredGroundVelocityHeading = Vector3.forward;
      }
      else
      {
         desiredGroundVelocityHeading = desiredGroundVelocity_baseFrmBaseFrm.normalized;
      }

      Vector3 desiredFacing = CalcHeadingFromPose_wld(perBrainData.baseFrm.GetApparentGravity2WldGravRot(stepTracker.frameCounter));

      // The turning goal is always zero while tumbling.
      perBrainData.goalData.SetGoalData(desiredFacing, desiredGroundVelocityHeading, desiredGroundSpeed, 0, stepTracker.frameCounter);
   }

   protected override Vector3 CalcHeadingFromPose_wld(Quaternion ag2wld_wld)
   {
      Vector3 com_vel_wld = perBrainData.baseFrm.TrnsVel_Grnd2Wld(sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(stepTracker.frameCounter), stepTracker.frameCounter);
      Vector3 com_angvel_wld = sharedData.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(stepTracker.frameCounter);
      Vector3 torso_up_wld = sharedData.bugController.GetBodyTorsoUp();
      Vector3 torso_forward_wld = sharedData.bugController.GetBodyForward_wld();

      Quaternion wldG2ag = Quaternion.Inverse(ag2wld_wld);
      return BaseFrameFinder.CalcHeadingConsideringVeloAndFacing_Wld(wldG2ag, torso_up_wld, torso_forward_wld, com_vel_wld, com_angvel_wld, out perBrainData.goalData.db_goalControllerComment);
   }

   public override bool IsCompleted()
   {
      bool jumpBlend = false;
      // Before 45% of the reward cycle, completion is held off even when standing. Without a
      // reward component, standing alone decides.
      if (perBrainData.rewardComponent != null && perBrainData.rewardComponent.cycleNormalizedTime < 0.45f)
      {
         jumpBlend = true; // assumes the settle phase is about 45% of the entire jump cycle.
      }

      return perBrainData.observationCollector.GetIsStandingCalculator().GetIsStanding(stepTracker.frameCounter) && !jumpBlend;
   }
}
