using UnityEngine;

/// <summary>
/// Per-leg rig data: neutral foot pose, rest height and extension limits, plus world-space debug
/// values for gizmos.
/// </summary>
public class GiantBugRodLegController : MonoBehaviour {
  public Transform rootPivot;
  public Transform baseFrmTrans;
  public bool isGrounded = false; // is the foot touching the ground?

  public ConfigurableJoint joint;
  public Rigidbody rb;
  public MeshRenderer legRenderer;
  public Rigidbody childRigidBody;
  public MultiBodyBodyPartMass bodyPart;
  public BugLegMotor legMotor;
  public float targetPitch_deg;
  public float targetYaw_deg;
  public float targetZ;
  Vector3 parentAttachPnt_parent;
  public Vector3 neutralPosition_pivotFrm; // position of leg & feet, neutral.
  public float defaultHeight; // height of the foot attachment point in pivot local space

  public float restLength = 3f;       // how far the leg extends
  public float maxDeltaLength = 2f; // add or subtract from rest length for new limit
  float extentPitch = 60f;
  float extentYaw = 45f;

  /// <summary>
  /// With the defaults, 3 + 2 = 5 units.
  /// </summary>
  public float GetMaxLegExtension() {
    return restLength + maxDeltaLength;
  }

  /// <summary>
  /// With the defaults, 3 - 2 = 1 unit. A maxDeltaLength above restLength gives a negative minimum.
  /// </summary>
  public float GetMinLegExtension() {
    return restLength - maxDeltaLength;
  }
  public void Awake() {
    Init();
  }
  /// <summary>
  /// Runs from Awake, so rootPivot, rb, joint, its connected body and legRenderer must already be
  /// assigned in the inspector, or this throws.
  /// </summary>
  public void Init() {
    _initialized = true;
    bodyPart = GetComponent<MultiBodyBodyPartMass>();
    legMotor = GetComponent<BugLegMotor>();
    Vector3 right = rootPivot.right;

    _initialized = true;
    // Leg and connected body get the same solver iteration counts, so both ends of the joint are
    // solved to the same precision.
    rb.solverIterations = Gravity.solverIterations;
    rb.solverVelocityIterations = Gravity.velocitySolverIterations;
    joint.connectedBody.solverIterations = Gravity.solverIterations;
    joint.connectedBody.solverVelocityIterations = Gravity.velocitySolverIterations;

    legRenderer = legRenderer.GetComponentInChildren<MeshRenderer>();

    // Joint anchor taken from this body's local space, through world space, into the connected
    // body's local space.
    parentAttachPnt_parent = joint.connectedBody.transform.InverseTransformPoint(transform.TransformPoint(joint.anchor));

    // The last body part is the tip. Its pose at Init is recorded as the neutral foot pose, so the
    // rig must be posed neutrally when this runs.
    Transform tip = legMotor.bodyParts[legMotor.bodyParts.Length - 1].transform;
    this.neutralPosition_pivotFrm = rootPivot.InverseTransformPoint(tip.position);

    // Only the gravity-aligned component of pivot-to-tip counts. A tip 2 below and 1 sideways
    // gives a height of 2, not about 2.24.
    defaultHeight = Vector3.Project(rootPivot.position - tip.position, Gravity.up).magnitude;
  }

  void OnDrawGizmos() {
    Gizmos.color = DebugColors.orange;
    Gizmos.DrawWireSphere(db_obs_footPos_wld, 0.1f); // where is he foot
    Gizmos.DrawWireSphere(db_obs_whereAttached_wld, 0.1f); // where is joint attached
    Gizmos.color = Color.yellow;
    Gizmos.DrawRay(db_obs_whereAttached_wld, db_obs_forceInLineWithCOM_wld * 0.02f); // show force
    Gizmos.color = Color.red;
    Gizmos.DrawRay(db_obs_whereAttached_wld, db_obs_torqueAboutCOM_wld * 0.02f); // show torque
    
    Gizmos.color = Color.blue;
    Gizmos.DrawWireSphere(db_obs_com_wld, 0.1f); // where is the center of mass

    Gizmos.color = Color.cyan;
    Gizmos.DrawWireCube(rootPivot.TransformPoint(neutralPosition_pivotFrm), Vector3.one * 0.5f);
  }

  // location in space that the leg is attached to the foot.
  public Vector3 db_obs_whereAttached_wld; // the transform of the lower leg joint
  // torque applied due to the leg (using the parent transform's reaction as ref)
  public Vector3 db_obs_forceRaw_wld; // actual unmodified force torque
  public Vector3 db_obs_forceInLineWithCOM_wld; // force in line with com
  public Vector3 db_obs_torqueAboutCOM_wld;
  public Vector3 db_obs_footPos_wld;
  public Vector3 db_obs_com_wld;
  bool _initialized = false;

  // set values for a straight rig with centered feet.
  [ContextMenu("Setup Center and align foot.")]
  public void Setup_CenterAndAlignLegAndFeet() {
    legMotor = GetComponent<BugLegMotor>();
    // Places the first part at half the rest length and the second at the full rest length along
    // the pivot's forward.
    Vector3 footPos_wld = rootPivot.position + rootPivot.forward * (restLength * 0.5f); 
    Vector3 lastTip_wld = rootPivot.position + rootPivot.forward * restLength; 
    legMotor.bodyParts[0].transform.position = footPos_wld;
    legMotor.bodyParts[1].transform.position = lastTip_wld;
    legMotor.bodyParts[0].transform.rotation = rootPivot.rotation;
    // The tip is yawed to the pivot's forward flattened onto world up, so it stays level even when
    // the pivot is pitched.
    legMotor.bodyParts[1].transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(rootPivot.forward, Vector3.up), Vector3.up);
  }
}
