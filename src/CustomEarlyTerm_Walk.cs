/*
 * Ends a walking episode through agent.DoneWithReason when the body heads the wrong way, moves at
 * the wrong speed, or rests a part other than the feet on the ground for too long. Init must
 * receive the rewarder first, and OnReset zeroes the three timers. DoEarlyTerminationChecks is the
 * per-step entry and takes the desired and measured ground speeds; OnFixedUpdate does nothing.
 * Every check is skipped while disableMe is set or while the rewarder waits for the rig.
 * CheckIfHasWalkedIntoWall restarts the speed timer's grace period.
 */
using UnityEngine;
using Random = UnityEngine.Random;

public class CustomEarlyTerm_Walk : MonoBehaviour, ICustomAgentScript {
  /// <summary>
  /// Grace period for the wrong-direction timer, also reused as the delay before speed checks
  /// start.
  /// </summary>
  public float wrongDirEarlyEermTimeDelay_sec = 0.75f;
  public bool disableMe = false;
  private BugCrawlerAgent agent;
  private RewarderSimpleComponent rewarderComp;
  private float walkWrongDirTimer;
  private float badSpeedTimer;
  private float badBodyPartTouchingGroundTimer;
  private bool _initialized;
  // debug
  public float db_desiredSpeedSlopeAdjusted;
  public float db_comSpeed;
  public float db_speedRadius;
  public float db_speedDelta;
  public int db_frmDidSpeedDirChecks;
  public float db_dirDotProd;
  public float db_wrongDirTimer;
  public float db_badSpeedTimer;
  public string db_cases;
  public void Init(RewarderSimpleComponent r) {
    this.rewarderComp = r;
    this.agent = r.agent;
    if (this.rewarderComp == null) {
      this.disableMe = true;
    }
    _initialized = true;
  }
  
  public void OnReset() {
    this.walkWrongDirTimer = 0;
    this.badSpeedTimer = 0;
    this.badBodyPartTouchingGroundTimer = 0;
  }
  
  public void OnFixedUpdate() {
    
  }

  /// <summary>
  /// Returns true only if all three conditions hold. First, a part above the knees touches the
  /// ground. Second, the hips stand above the foot centroid by more than 40% of the max leg length,
  /// within 45° of base-frame up; with max leg length 1, that means more than 0.4 higher. Third, a
  /// touching part other than toe, foot and Leg0FromFoot has a contact direction 45° to 135° from
  /// up, which is a sideways contact.
  /// </summary>
  public static bool CheckIfHasWalkedIntoWall(BugCrawlerAgent agent) {
    bool alreadyOnGround =
        agent.data.referenceModelCompare.touchingGroundAboveKnees;
    
    if (!alreadyOnGround) return false;
    var frmNum = agent.stepTracker.frameCounter;
    var baseFrm = agent.currentBrainData.GetBaseFrame(frmNum);
    var leg0 = agent.data.bugController.feet[0];
    var leg1 = agent.data.bugController.feet[1];
    
    var localPelvisPos = baseFrm.TrnsWldPoint2BaseFrmPoint(agent.data.bugController.hips.transform.position, frmNum);
    var localLegPos = baseFrm.TrnsWldPoint2BaseFrmPoint(
      agent.data.bugController.CalcFootCentroid_wld(), frmNum);
    
    var vec = localPelvisPos - localLegPos;
    bool legVsPelvisCompletlyOffGround =
        vec.y > agent.currentBrainData.brainConfig.observationsCollector.observationsData.data.maxLegLength * 0.4f 
    && Vector3.Angle(vec.normalized, Vector3.up) < 45;
    
    
    if (alreadyOnGround && legVsPelvisCompletlyOffGround) {
      // Returns on the first matching sideways contact.
      foreach (var part in agent.data.referenceModelCompare.bodyPartMasses) {
        if (part.role == ReferenceBodyPartMass.Role.Toe
            || part.role == ReferenceBodyPartMass.Role.Foot 
            || part.role == ReferenceBodyPartMass.Role.Leg0FromFoot
            ) continue;
        if (part.myGroundContact.touchingGround) {
          var ang = Vector3.Angle(
              baseFrm.TrnsWldDir2BaseFrmDir(part.myGroundContact.GetGroundContact(), frmNum), Vector3.up);
          if (ang > 45 && ang < 135) {
            return true;
          }
        }
      }
    }

    return false;
  }

  /// <summary>
  /// Direction, speed and ground-contact checks run in that order on every call, and more than one
  /// can request Done in the same step. db_cases records which branches ran.
  /// </summary>
  public void DoEarlyTerminationChecks(float goalDesiredGroundSpeedSlopeAdjusted, float comGroundSpeed) {
    if (this.disableMe) return;
    if (this.rewarderComp.waitForRigReady.isWaitForRigReady) return;
    var frmNum= this.agent.stepTracker.frameCounter;
    this.db_frmDidSpeedDirChecks = frmNum;
    this.db_cases = "";
    
    // Input cases - speed.
    if (goalDesiredGroundSpeedSlopeAdjusted > 0.95f) {
      db_cases += "A_";
      // Has a speed. Uses velocity to check direction walking.  
      var gndVelo = this.agent.currentBrainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(this.agent.stepTracker.frameCounter);
      var goalDir = this.agent.currentBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_WldFrm(
          this.agent.currentBrainData.GetBaseFrame(frmNum), frmNum).normalized;
      var dotProd = Vector3.Dot(gndVelo.normalized, goalDir);
      this.db_dirDotProd = dotProd;
      // A negative dot means moving more than 90° away from the goal heading. The timer is raised
      // here and in the facing branch but lowered only by OnReset, so separate wrong-direction
      // moments add up across the episode.
      if (dotProd < 0
          && goalDesiredGroundSpeedSlopeAdjusted > 0.1f
          ) {
        db_cases += "AA_";
        this.walkWrongDirTimer += Time.fixedDeltaTime;
        if (this.walkWrongDirTimer > this.wrongDirEarlyEermTimeDelay_sec) {
          this.agent.DoneWithReason("walkedInWrongDirTooLong VELO");
        }
      }
    } else {
      db_cases += "B_";
      // No speed. Uses facing to check direction walking.
      var baseFrm = this.agent.currentBrainData.GetBaseFrame(frmNum);
      var gUp = baseFrm.GetApparentGravityUpWld(frmNum);
      var goalHeading2D = agent.currentBrainData.goals.GetReferenceHeading_wld_2D();
      var baseForward = this.agent.data.bugController.GetBaseFrameForwardEstimate_2Dwld(gUp);
      var dotProd = Vector3.Dot(goalHeading2D.normalized, baseForward.normalized);
      this.db_dirDotProd = dotProd;
      // cos 45° ≈ 0.707, so this counts any facing more than 45° off the goal heading.
      if (dotProd < Mathf.Cos(45 * Mathf.Deg2Rad)) {
        db_cases += "BB_";
        this.walkWrongDirTimer += Time.fixedDeltaTime;
        if (this.walkWrongDirTimer > this.wrongDirEarlyEermTimeDelay_sec) {
          this.agent.DoneWithReason("walkedInWrongDirTooLong FACING");
        }
      }
    }
    this.db_wrongDirTimer = this.walkWrongDirTimer;
    
    
    // cases - let it be allowed to fall over if it feels like. If it is walking into wall, allow it to fall over.
    if (CustomEarlyTerm_Walk.CheckIfHasWalkedIntoWall(this.rewarderComp.agent)) {
      db_cases += "C_";
      this.badSpeedTimer = 0;
    }
    
    // case---- whatever speed walker is set to try and walk give leeway to match it.
    this.db_comSpeed = comGroundSpeed;
    this.db_desiredSpeedSlopeAdjusted = goalDesiredGroundSpeedSlopeAdjusted;
    this.db_badSpeedTimer = this.badSpeedTimer;
    // The timer grows every call and is reset only here and in OnReset, so after the first grace
    // period speed is checked on each step. With desired 2 and ObsMaxSpeed 10, the radius is
    // 2/10·0.07 + 10·0.07 = 0.714. A measured speed of 1.2 gives a delta of 0.8, which ends the
    // episode.
    if (this.badSpeedTimer > this.wrongDirEarlyEermTimeDelay_sec) {
      db_cases += "D_";
      var maxObsSpeed = this.rewarderComp.agent.currentBrainData.brainConfig.observationsCollector.observationsData.data.ObsMaxSpeed;
      var radius = goalDesiredGroundSpeedSlopeAdjusted / maxObsSpeed * 0.07f + maxObsSpeed * 0.07f;
      db_speedRadius = radius;
      var speedDelta = Mathf.Abs(goalDesiredGroundSpeedSlopeAdjusted - comGroundSpeed);
      this.db_speedDelta = speedDelta;
      if (speedDelta > radius) {
        this.agent.DoneWithReason("walkBadSpeed");
      }
    }
    this.badSpeedTimer += Time.fixedDeltaTime;
    
    
    // Touching any bodypart otherthan feet
    
    var badBPTouchingGround = false;
    for (var i = 0;
         i < this.agent.data.referenceModelCompare.bodyPartMasses.Length;
         i++) {
      var bps = this.agent.data.referenceModelCompare.bodyPartMasses[i];
      // Feet, toes, hands and the first segment up from each foot or hand may touch the ground.
      if (bps.role == ReferenceBodyPartMass.Role.Foot ||
          bps.role == ReferenceBodyPartMass.Role.Toe ||
          bps.role == ReferenceBodyPartMass.Role.Hand ||
          bps.role == ReferenceBodyPartMass.Role.Leg0FromFoot ||
          bps.role == ReferenceBodyPartMass.Role.Arm0FromHand) continue;

      if (bps.myGroundContact.touchingGround) {
        badBPTouchingGround = true;
        break;
      }
    }
    // The timer rises at full rate while touching and falls at half rate otherwise, never below 0.
    // For example, 0.2 s touching then 0.1 s clear leaves 0.15 s; the episode ends once it passes
    // 0.3 s.
    if (badBPTouchingGround) {
      this.badBodyPartTouchingGroundTimer += Time.fixedDeltaTime;
    } else {
      this.badBodyPartTouchingGroundTimer = Mathf.Max(0f, this.badBodyPartTouchingGroundTimer - Time.fixedDeltaTime * 0.5f);
    }
    if (this.badBodyPartTouchingGroundTimer > 0.3f) {
      this.agent.DoneWithReason("A body part mass other than the feet was touching the ground.");
    }
  }
  
}
