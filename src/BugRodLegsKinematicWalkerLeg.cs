/*
 * Moves one leg of a kinematic rod-legged walker by setting transforms directly, with no physics
 * forces. While the leg is grounded, CalculateMaxReachStepPos picks a landing point and stores
 * stepStartPos_wld and stepEndPos_wld. StartStep switches the leg to inStep. AdvanceStep is then
 * called each fixed step to move the foot along the walker's step curves until it lands. Reach is
 * limited, in the pivot's local frame, to a pyramid of four planes through the pivot intersected
 * with a sphere of maximum leg extension. Grounded neighbour legs are checked so a step does not
 * end on top of their feet.
 */
using UnityEngine;

public class BugRodLegsKinematicWalkerLeg : MonoBehaviour {
  public Transform rootPivot;
  public Vector3 offsetFromRotationCenter_baseFrameXZ;
  public ReferenceBodyPartMass[] legSegments;
  public RaycastHit raycastDown;
  public RaycastHit raycastStepEnd;
  public BugRodLegsKinematicWalkerLeg neighbourForward;
  public BugRodLegsKinematicWalkerLeg neighbourReverse;
  public BugRodLegsKinematicWalkerLeg neighbourOpposite;
  public StepState stepState = StepState.grounded;
  public enum StepState {
    grounded,
    inStep,
  }
  public float stepCycleTime01;
  public float stepStartTime;
  public float stepLength;
  /// <summary>
  /// Maximum leg extension, read from the first segment's twin controller in Awake. It is the
  /// radius of the reach sphere and half the length of the ground casts.
  /// </summary>
  public float _maxExension;
  /// <summary>
  /// Pivot-to-foot distance in the scene pose at Awake. It is the radius for centerPoint_pivotFrm
  /// and ClosestPointOnRing.
  /// </summary>
  private float idealRingDistance;
  [HideInInspector]
  public Vector3 centerPoint_pivotFrm; // Where im going to step towards when not doing anything else.
  [Header("Configuration parameters")]
  public float maxYaw_deg = 45;
  public float maxPitch_deg = 45;
  public float footThickness = 0.5f;
  /// <summary>
  /// All four planes pass through the pivot-frame origin. A point is inside only if it is on the
  /// positive side of each one.
  /// </summary>
  private Plane _leftFustrumPlane;
  private Plane _rightFustrumPlane;
  private Plane _topFustrumPlane;
  private Plane _botFustrumPlane;
  public Vector3 stepStartPos_wld;
  public Vector3 stepEndPos_wld;
  public Vector3 stepScoreReach_wld;
  public Vector3 stepScoreDistFromCenter_pivotFrm;
  public float lastStepEndTime;
  // debug
  public Vector3 db_targStepPnt_wld;
  public Vector3 db_footPos_wld;
  public Vector3 db_stepVector_wld;
  public Vector3 db_ClosestOnRing;
  // derived debug
  float stepStartSpeed;
  /// <summary>
  /// idealRingDistance must be measured here, before any step moves the foot. Each plane normal is
  /// tilted by the configured angle, which forms a pyramid around pivot +z. With 45° limits,
  /// (0,0,1) passes every plane, but (0,2,1) fails the top plane because -2·0.707+0.707 &lt; 0.
  /// </summary>
  void Awake() {
    var leg0 = legSegments[0].twin.GetComponent<GiantBugRodLegController>();
    this._maxExension = leg0.GetMaxLegExtension();
    idealRingDistance = Vector3.Distance(rootPivot.position, GetFoot().transform.position);
    centerPoint_pivotFrm = Vector3.forward * idealRingDistance;
    _topFustrumPlane = new Plane(Quaternion.AngleAxis(-maxPitch_deg, Vector3.right) * Vector3.down, Vector3.zero);
    _botFustrumPlane = new Plane(Quaternion.AngleAxis(maxPitch_deg, Vector3.right) * Vector3.up, Vector3.zero);
    _leftFustrumPlane = new Plane(Quaternion.AngleAxis(-maxYaw_deg, Vector3.up) * Vector3.right, Vector3.zero);
    _rightFustrumPlane = new Plane(Quaternion.AngleAxis(maxYaw_deg, Vector3.up) * Vector3.left, Vector3.zero);
    // Puts the last landing far in the past, before any step has happened.
    lastStepEndTime = -1000;
  }
  
  /// <summary>
  /// The last segment is treated as the foot. An empty legSegments array throws
  /// IndexOutOfRangeException.
  /// </summary>
  public ReferenceBodyPartMass GetFoot() {
    return legSegments[legSegments.Length-1];
  }
  
  public void Setup_CalcRelaxedPosAndReach(Transform pelvis) {
    var foot = GetFoot();
    var leg0 = legSegments[0].twin.GetComponent<GiantBugRodLegController>();
    var extendedLength = leg0.GetMaxLegExtension();
  }
  
  public void DoDrawGizmos(Vector3 comVelo, float comAngVelo) {
    // Give a little dot for current dir, a little dot for target dir.
    Gizmos.color = Color.blue;
    // Draws in red while the foot is farther from the pivot than the leg can reach.
    if (Vector3.Distance(this.rootPivot.position, this.GetFoot().transform.position) > _maxExension) {
      Gizmos.color = Color.red;
    }
    // db_stepVector_wld holds the target point itself, so this line runs from the foot to the
    // target.
    Gizmos.DrawLine(db_footPos_wld, db_stepVector_wld);
    Gizmos.DrawSphere(db_targStepPnt_wld, 0.3f);
    Gizmos.color = Color.cyan;
    if (raycastDown.collider != null) {
      Gizmos.DrawWireSphere(raycastDown.point, 0.3f);
    }
  }

  /// <summary>
  /// Casts from the foot along down_wld, up to twice the maximum extension. The hit stays in
  /// raycastDown, which UpdateLegRodOrientationAndStretch and the gizmos check by its collider.
  /// </summary>
  public bool DoRaycastDown(Vector3 down_wld, LayerMask groundLayers) {
    raycastDown.distance = -1;
    // Raycast from foot to ground.
    if(Physics.Raycast(this.GetFoot().transform.position, down_wld,  out this.raycastDown, _maxExension * 2, (int)groundLayers)) {
      return true;
    } else {
      return false;
    }
  }
  
  /// <summary>
  /// Call this only after CalculateMaxReachStepPos has set the start and end points, because
  /// stepLength is measured between them.
  /// </summary>
  public void StartStep(float maxRailSpeed) {
    this.stepState = StepState.inStep;
    this.stepCycleTime01 = 0;
    this.stepStartTime = Time.fixedTime;
    this.stepStartSpeed = maxRailSpeed * 2f;
    this.stepLength = Vector3.Distance(this.stepEndPos_wld, this.stepStartPos_wld);
  }
  /// <summary>
  /// Step duration is stepLength divided by the largest of the body speed, walker.minStepSpeed and
  /// stepStartSpeed. For example, length 1.5 with speeds 0.5, 1 and 3 uses 3, so the step lasts 0.5
  /// s, and after 0.25 s the cycle time is 0.5. Returns true on the frame the foot lands.
  /// </summary>
  public bool AdvanceStep(BugRodLegsKinematicWalker walker) {
    float stepTime = Time.fixedTime - stepStartTime;
    Vector3 velVec = CalcFootVeloVector_baseFrm(walker.comVelocity_baseFrm, walker.comAngularVelocity) * 2f;
    var legCenterVelo = Mathf.Max(walker.comVelocity_baseFrm.magnitude, walker.minStepSpeed, this.stepStartSpeed);
    
    var stepDuration = this.stepLength / legCenterVelo;
    
    this.stepCycleTime01 = stepTime / stepDuration;
    // The clamp makes a late frame land exactly on the end point, so the equality test below
    // succeeds once the elapsed time reaches the duration.
    this.stepCycleTime01 = Mathf.Clamp(this.stepCycleTime01, 0, 1);
    float x;
    {
      x = walker.stepShapeX.Evaluate(this.stepCycleTime01);
      var y = walker.stepShapeY.Evaluate(this.stepCycleTime01);
      // The X curve sets progress from start to end. The Y curve adds height, which lifts the foot
      // mid-step.
      var foot = Vector3.Lerp(this.stepStartPos_wld, this.stepEndPos_wld, x);
      foot.y += y;
      GetFoot().transform.position = foot;
    }
    
    if (this.stepCycleTime01 == 1) {
      this.stepState = StepState.grounded;
    }
    
    var done = this.stepState == StepState.grounded;
    if (done) {
      this.lastStepEndTime = Time.fixedTime;
    }
    return done;
  }
  /// <summary>
  /// Run this after the foot moves. It places the first segment at the pivot-foot midpoint, aims
  /// its z axis at the foot, and stretches its mesh's y scale to half that distance. The foot tilts
  /// to match the ground normal only when the last DoRaycastDown hit something; otherwise its
  /// rotation is left unchanged.
  /// </summary>
  public void UpdateLegRodOrientationAndStretch() {
    this.legSegments[0].transform.position = (this.GetFoot().transform.position + rootPivot.position) / 2f;
    var distVec = this.GetFoot().transform.position - this.rootPivot.position;
    this.legSegments[0].transform.rotation = Quaternion.LookRotation(distVec.normalized, rootPivot.up);
    this.legSegments[0].GetComponentInChildren<MeshRenderer>().transform.localScale = new Vector3(1f, distVec.magnitude / 2f, 1f);
    if (this.raycastDown.collider != null) {
      var forward = Vector3.ProjectOnPlane(this.transform.forward, this.raycastDown.normal);
      this.GetFoot().transform.rotation = Quaternion.LookRotation(forward.normalized, this.raycastDown.normal);
    }

  }
  
  // side legs are relatively constant radius.
  private Vector3 ClosestPointOnRing(Vector3 p_wld) {
    Vector3 p_ringCenterFrame = rootPivot.InverseTransformPoint(p_wld);
    p_ringCenterFrame.x = 0;
    Vector3 p_onRing = p_ringCenterFrame.normalized * idealRingDistance;
    return rootPivot.TransformPoint(p_onRing);
  }

  /// <summary>
  /// The point must already be in pivot-local space. The local _maxExension re-reads the controller
  /// and hides the field for this method.
  /// </summary>
  public bool IsInsideFustrum(Vector3 pnt_pivotFrm) {
    var _maxExension = this.legSegments[0].twin.GetComponent<GiantBugRodLegController>().GetMaxLegExtension();
    if (!_topFustrumPlane.GetSide(pnt_pivotFrm)) return false;
    if (!_botFustrumPlane.GetSide(pnt_pivotFrm)) return false;
    if (!_leftFustrumPlane.GetSide(pnt_pivotFrm)) return false;
    if (!_rightFustrumPlane.GetSide(pnt_pivotFrm)) return false;
    if (!G_Utility.IsInsideSphere(Vector3.zero, _maxExension, pnt_pivotFrm)) return false;
    return true;
  }
  /// <summary>
  /// Casts from a point halfway along pivot +z toward the point, then keeps 99.9% of the clipped
  /// distance so the result lies just inside the boundary. With extension 2, origin (0,0,1) and
  /// point (0,0,5), the sphere cuts the ray at z=2 and the result is z=1.999.
  /// </summary>
  public Vector3 SnapToFustrumIfOutside(Vector3 pnt_pivotFrm) {
    if (IsInsideFustrum(pnt_pivotFrm)) return pnt_pivotFrm;
    Vector3 origin_pivotFrm = new Vector3(0, 0, _maxExension/2);
    Vector3 intersectPnt_rootPivot = _ClipRayToFustrum_pivotFrm(origin_pivotFrm, pnt_pivotFrm - origin_pivotFrm);
    return origin_pivotFrm + (intersectPnt_rootPivot - origin_pivotFrm) * 0.999f;
  }
  
  /// <summary>
  /// Starts with the end of the step vector. Any plane or sphere hit that is in front of the start
  /// and nearer than the current limit shortens the ray. The result is the nearest boundary point,
  /// or the full step if nothing cuts it.
  /// </summary>
  Vector3 _ClipRayToFustrum_pivotFrm(Vector3 insidePnt_pivotFrm, Vector3 stepVector_pivotFrm) {
    float maxMag = stepVector_pivotFrm.magnitude;
    Ray ray = new Ray(insidePnt_pivotFrm, stepVector_pivotFrm);
    Vector3 point = ray.GetPoint(maxMag);
    if (this._topFustrumPlane.Raycast(ray, out var mag) && mag < maxMag) {
      maxMag = mag;
      point = ray.GetPoint(mag);
    }
    if (this._botFustrumPlane.Raycast(ray, out mag) && mag < maxMag) {
      maxMag = mag;
      point = ray.GetPoint(mag);
    }
    if (this._leftFustrumPlane.Raycast(ray, out mag) && mag < maxMag) {
      maxMag = mag;
      point = ray.GetPoint(mag);
    }
    if (this._rightFustrumPlane.Raycast(ray, out mag) && mag < maxMag) {
      maxMag = mag;
      point = ray.GetPoint(mag);
    }
    
    var mag2 = G_Utility.RayCastAgainstSphere(Vector3.zero, this._maxExension, ray, out var calcedPnt);
    if (mag2 > 0 && mag2 < maxMag) {
      maxMag = mag2;
      point = calcedPnt;
    }
    return point;
  }
  
  /// <summary>
  /// Logs an error and returns zero while a step is in progress. Returns the vector from the
  /// current foot to the chosen landing point, and stores both ends for StartStep.
  /// </summary>
  public Vector3 CalculateMaxReachStepPos(
      float expectedMaxStepLength, Vector3 maxVelo, Transform baseFrame, Vector3 currentFootPnt_wld,
      Vector3 veloVector_baseFrm, LayerMask groundLayers) {
    if (this.stepState == StepState.inStep) {
      Debug.LogError("Should not be called when in step.");
      return Vector3.zero;
    }
    var vvm = veloVector_baseFrm.magnitude;
    // The step length scales with speed. With expected length 2, velocity magnitude 1 and maxVelo
    // magnitude 4, the step is 0.5 along the velocity direction.
    var stepVector_baseFm = veloVector_baseFrm.normalized * expectedMaxStepLength * vvm / maxVelo.magnitude;
    
    var stepVector_wld = baseFrame.TransformDirection(stepVector_baseFm);
    var footPnt_pivotFrm = rootPivot.InverseTransformPoint(currentFootPnt_wld);
    // The snapped foot point feeds only the debug drawing and the distance-from-center score.
    // stepStartPos_wld keeps the raw foot position.
    footPnt_pivotFrm = SnapToFustrumIfOutside(footPnt_pivotFrm);
    var stepVector_pivotFrm = rootPivot.InverseTransformDirection(stepVector_wld);
    // The step is measured from the rest point, not from the current foot, and is clipped to the
    // reach limits.
    var des_pivotFrm = _ClipRayToFustrum_pivotFrm(this.centerPoint_pivotFrm, stepVector_pivotFrm);

    var targStepPnt_wld = rootPivot.TransformPoint(des_pivotFrm);
    // Sphere-casts from the pivot toward the clipped point. The landing point is then raised
    // footThickness along the surface normal. On a miss it logs an error and keeps the clipped
    // point.
    if (Physics.SphereCast(rootPivot.position, footThickness, (targStepPnt_wld - rootPivot.position).normalized,
        out raycastStepEnd, _maxExension * 2, (int)groundLayers)) {
      targStepPnt_wld = raycastStepEnd.point + raycastStepEnd.normal * footThickness;
    } else {
      Debug.LogError("FOOT target didn't hit ground.");
    }
    
    // if neighbour is also stepping on my step, adjust my step.
    if (this.neighbourForward != null && this.neighbourForward.stepState == StepState.grounded) {
      this.AdjustTargetStepPointIfNecessaryBecauseStepOnOtherFoot(
          this.neighbourForward, currentFootPnt_wld, targStepPnt_wld - currentFootPnt_wld, ref targStepPnt_wld);
    }
    // Runs after the forward check, so it tests the target that check may already have pulled
    // back.
    if (this.neighbourReverse != null && this.neighbourReverse.stepState == StepState.grounded) {
      this.AdjustTargetStepPointIfNecessaryBecauseStepOnOtherFoot(
          this.neighbourReverse, currentFootPnt_wld, targStepPnt_wld - currentFootPnt_wld, ref targStepPnt_wld);
    }

    this.stepStartPos_wld = currentFootPnt_wld;
    this.stepEndPos_wld = targStepPnt_wld;
    
    // debug
    this.db_footPos_wld = rootPivot.TransformPoint(footPnt_pivotFrm);
    this.db_stepVector_wld = targStepPnt_wld;
    this.db_targStepPnt_wld = targStepPnt_wld;
    this.db_ClosestOnRing = this.ClosestPointOnRing(currentFootPnt_wld);
    
    // score stuff.
    this.stepScoreReach_wld = targStepPnt_wld - currentFootPnt_wld;
    this.stepScoreDistFromCenter_pivotFrm = footPnt_pivotFrm - centerPoint_pivotFrm;
    return this.stepScoreReach_wld;
  }
  /// <summary>
  /// Clearance is the sum of both feet's collider sizes plus 10%, or 2 if that sum is not positive.
  /// The target is pulled back only when the step heads toward the neighbour's pivot and the
  /// neighbour's foot lies within clearance of the step line before the target. For example, with
  /// clearance 0.5, a nearest point 1.0 along the line and a target 2.0 away, the target moves to
  /// 0.5 along the line.
  /// </summary>
  private void AdjustTargetStepPointIfNecessaryBecauseStepOnOtherFoot(
      BugRodLegsKinematicWalkerLeg neigbour,
      Vector3 currentFootPnt_wld, Vector3 stepVector_wld, ref Vector3 targStepPnt_wld) {
    var footThickness = GetFoot().twin.myColliderBoundsMaxDimension + 
        neigbour.GetFoot().twin.myColliderBoundsMaxDimension;
    footThickness *= 1.1f;
    if (footThickness <= 0) {
      Debug.LogError("Bad foot collider bounds max dir.");
      footThickness = 2;
    }
    if (Vector3.Dot((neigbour.rootPivot.position - this.rootPivot.position).normalized, stepVector_wld.normalized) > 0) {
      // we stepping towards neighbouring foot posiiton. Lets not do that.
      var closestPoint = G_Utility.GetClosestPointOnLine(currentFootPnt_wld, stepVector_wld.normalized, neigbour.GetFoot().transform.position);
      if (Vector3.Distance(neigbour.GetFoot().transform.position, closestPoint) < footThickness
          && Vector3.Distance(currentFootPnt_wld, closestPoint) - footThickness 
          < Vector3.Distance(currentFootPnt_wld, targStepPnt_wld)) {
        targStepPnt_wld = closestPoint - stepVector_wld.normalized * footThickness;
      }
    }
  }
  /// <summary>
  /// Adds ω×r for a yaw rate about up. A foot offset (1,0,0) at 1 rad/s gains (0,0,-1).
  /// </summary>
  public Vector3 CalcFootVeloVector_baseFrm(Vector3 comVelo_baseFrame, float angVelo_baseFrm) {
    var angularInducedFootVelo = Vector3.Cross(Vector3.up * angVelo_baseFrm, this.offsetFromRotationCenter_baseFrameXZ);
    return comVelo_baseFrame + angularInducedFootVelo;
  }
  
  public void TestPolarConversion2() {
  }
  
  /// <summary>
  /// Runs the TransformUtils polar conversion checks from the inspector context menu.
  /// </summary>
  [ContextMenu("Test polar conversion")]
  public void TestPolarConversion() {
    TransformUtils.TestPolarConversion();
    TransformUtils.TestPolarConversionToFrom();
  }
}
