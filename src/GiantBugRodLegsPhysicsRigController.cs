/*
 * Gathers each leg's controller, then computes and stores three values the leg agents read back: a
 * ground normal estimated from the feet's ground-effector hit points, the average foot position,
 * and the height of the first torso part above that average along the normal. Grounded legs add
 * their real foot position, while airborne legs add their neutral pose mapped out of the pivot
 * frame. The getters return whatever the last CalcFootCentroidData call stored, so that call must
 * come before they are read in a frame. Context-menu helpers put every leg into an aligned or
 * default pose.
 */
using System.Collections.Generic;
using UnityEngine;

// attach to main control brain
// def legs arranged on left & right, out from center
public class GiantBugRodLegsPhysicsRigController : MonoBehaviour {
  public Vector3 db_norm;
  public Vector3 db_groundHitCentroid;

  BugCrawlerAgentSharedReferences sharedData;
  List<Vector3> groundHits = new List<Vector3>();

  Vector3 footCentroidCenterOfGroundHits_wld;
  Vector3 footCentroidCenterOfFeet_wld;
  Vector3 footCentroidNormal_wld;
  float footCentroid_HeightFromCentroid;
  int footCentroidFrameCalced;

  public GiantBugRodLegController[] legControllers;
  public void Awake() {
    BugCrawlerAgent agent = GetComponent<BugCrawlerAgent>();
    sharedData = agent.data;
  }
  public void Init() {
    BugCrawlerAgent agent = GetComponent<BugCrawlerAgent>();
    sharedData = agent.data;
    legControllers = new GiantBugRodLegController[sharedData.bugController.legs.Length];
    for (int i = 0; i < legControllers.Length; i++) {
      legControllers[i] = sharedData.bugController.legs[i].GetComponent<GiantBugRodLegController>();
    }
  }

  public Vector3 GetGroundNormalFromFeet_wld(int frm) {
    return footCentroidNormal_wld;
  }
  public float GetHeightFromFootCentroid(int frm) {
    return footCentroid_HeightFromCentroid;
  }

  /// <summary>
  /// legControllers is filled only by Init; Awake sets sharedData but not the array, so a null
  /// array triggers Init lazily here.
  /// </summary>
  public Vector3 CalcFootCentroidData(int frm) {
    footCentroidFrameCalced = frm;
    if (legControllers == null) {
      Init();
    }
    Debug.Log(frm + "CalcFootCentroidData " + name);

    BugCrawlerAgentPerBrainData perBrainData = sharedData.agent.currentBrainData;

    groundHits.Clear();
    Vector3 centerP = Vector3.zero;
    Vector3 aveFootPosWld = Vector3.zero;

    // calc normal to ground.
    BugLegMotor[] leftLegs = sharedData.bugController.leftLegs;
    BugLegMotor[] rightLegs = sharedData.bugController.rightLegs;

    // left legs.
    for (int i = 0; i < leftLegs.Length; i++) {
      // The effector is looked up for the last body part of each leg, and only a result with a
      // ground collider counts as a hit, so each leg adds at most one point.
      var eff = perBrainData.GetBaseFrame(frm).GetEffectorGroundForBodyPart(leftLegs[i].bodyParts[leftLegs[i].bodyParts.Length - 1], frm);
      if (eff.groundCollider != null) {
        groundHits.Add(eff.hitPoint_wld);
        centerP += eff.hitPoint_wld;
      }

      if (leftLegs[i].bodyParts[0].myRodLegController.isGrounded) {
        aveFootPosWld += leftLegs[i].GetFoot().transform.position;
      } else {
        // use the neutral position which works out to be where the foot should be.
        aveFootPosWld += leftLegs[i].bodyParts[0].myRodLegController.rootPivot.TransformPoint(
          leftLegs[i].bodyParts[0].myRodLegController.neutralPosition_pivotFrm
          );
      }
    }

    // right legs.
    for (int i = rightLegs.Length - 1; i >= 0; i--) {
      // Left legs run in ascending index order and right legs in descending order, so the hits go
      // round the body as a loop and consecutive pairs in the normal loop below turn the same way.
      var eff = perBrainData.GetBaseFrame(frm).GetEffectorGroundForBodyPart(rightLegs[i].bodyParts[rightLegs[i].bodyParts.Length - 1], frm);
      if (eff.groundCollider != null) {
        groundHits.Add(eff.hitPoint_wld);
        centerP += eff.hitPoint_wld;
      }

      if (rightLegs[i].bodyParts[0].myRodLegController.isGrounded) {
        aveFootPosWld += rightLegs[i].GetFoot().transform.position;
      } else {
        // use the neutral position which works out to be where the foot should be.
        aveFootPosWld += rightLegs[i].bodyParts[0].myRodLegController.rootPivot.TransformPoint(
          rightLegs[i].bodyParts[0].myRodLegController.neutralPosition_pivotFrm
          );
      }
    }
    // With no ground hits the last centroid is kept.
    if (groundHits.Count > 0) {
      centerP /= (float)groundHits.Count;
    } else {
      centerP = footCentroidCenterOfGroundHits_wld;
    }
    // Each loop adds exactly one position per leg, grounded or not, so the divisor is the total
    // leg count.
    aveFootPosWld /= (float)(leftLegs.Length + rightLegs.Length);

    Vector3 accumulateN = Vector3.zero;

    // calc normal.
    for (int i = 1; i < groundHits.Count; i++) {
      Vector3 R = (groundHits[i] - centerP).normalized;
      Vector3 L = (groundHits[i - 1] - centerP).normalized;
      // Summing the cross products of consecutive centroid-relative unit vectors averages the
      // plane's normal. For example, hits (1,0,0), (0,0,1), (-1,0,0), (0,0,-1) have centroid zero,
      // each of the three pairs gives (0,1,0), and the average is (0,1,0).
      accumulateN += Vector3.Cross(R, L);
    }
    accumulateN /= (groundHits.Count - 1);
    accumulateN.Normalize();
    // Fewer than three hits cannot define a plane, so the division and normalization above are
    // thrown away and the previous normal is kept; it stays zero until some call has three hits.
    if (groundHits.Count < 3) {
      accumulateN = footCentroidNormal_wld;
    }
    db_norm = accumulateN;
    db_groundHitCentroid = centerP;
    this.footCentroidCenterOfGroundHits_wld = centerP;
    this.footCentroidNormal_wld = accumulateN;
    footCentroidCenterOfFeet_wld = aveFootPosWld;

    // Only the component of the torso-to-feet offset along the estimated normal counts as height,
    // so a sideways offset adds nothing.
    Vector3 dropV = Vector3.Project(sharedData.bugController.torsoBodyParts[0].transform.position - footCentroidCenterOfFeet_wld, footCentroidNormal_wld);
    footCentroid_HeightFromCentroid = dropV.magnitude;
    return accumulateN;
  }

  public Vector3 GetFootCentroid() {
    return footCentroidCenterOfFeet_wld;
  }

  void OnDrawGizmos() {
    Gizmos.color = Color.cyan;
    Gizmos.DrawWireCube(footCentroidCenterOfFeet_wld, Vector3.one * 0.3f);
    Gizmos.color = DebugColors.orange;
    Gizmos.DrawWireCube(footCentroidCenterOfGroundHits_wld, Vector3.one * 0.4f);
    Gizmos.color = Color.red;
    // The box's size is the normal itself, so a normal of (0,1,0) draws as a vertical segment one
    // unit long.
    Gizmos.DrawWireCube(footCentroidCenterOfFeet_wld, footCentroidNormal_wld);
  }


  [ContextMenu("Setup Align All Legs And Feet")]
  public void Setup_AlignAllLegs() {
    // reset legs and feet to face forwards.
    BugController bodyController = GetComponent<BugController>();
    // Reads BugController.legs directly rather than legControllers, so it works even before Init
    // has run.
    for (int i = 0; i < bodyController.legs.Length; i++) {
      bodyController.legs[i].GetComponent<GiantBugRodLegController>().Setup_CenterAndAlignLegAndFeet();
    }
  }

  [ContextMenu("Set all legs to default")]
  public void SetLegsToDefault() {
    BugController bodyController = GetComponent<BugController>();
    for (int i = 0; i < bodyController.legs.Length; i++) {
      bodyController.legs[i].bodyParts[0].test_NNOutputBuffer = new float[] { 0f, 0f, 0f, 1f, 1f, 0, 1f }; // drive default pose
      bodyController.legs[i].bodyParts[0].Test_DriveLeg();
    }
  }
}
