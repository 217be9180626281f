/*
 * Per-body-part record on the reference animation rig. It holds the part's pose and velocities in
 * the COM-pelvis frame, its link to the matching physics part, an end-effector flag and role tags.
 * It can also draw an optional play-mode gizmo of its velocities.
 */
using System;
using UnityEngine;

public class ReferenceBodyPartMass : MonoBehaviour {

  public MultiBodyBodyPartMass twin;

#region stats_for_replications_at_runtime_and_initial_cache_obtained_from_reference_animation
  public Vector3    position_comPelvisFrm;
  public Quaternion rotation_comPelvisFrm;

  public Vector3 velocity_comPelvisFrm;
  public Vector3 angularVelocity_comPelvisFrm;

  public bool isEndEffector;
#endregion

  public Role role;

  /// <summary>
  /// Enum values are explicit, and Unity stores enum fields as numbers, so renumbering would change
  /// the role of parts already saved.
  /// </summary>
  public enum Role  {
    Unknown = 0,
    Pelvis  = 1,
    Torso   = 2,

    Arm1FromHand = 3,
    Arm0FromHand = 4,
    Hand   = 5,

    Leg1FromFoot = 6,    
    Leg0FromFoot = 7,
    Foot   = 8,

    Head =9,

    Arm2FromHand = 10,

    Toe = 11
  }

  public SymetryRole symetryRole;

  public enum SymetryRole  { 
    Unset         = 0,
    NotApplicable = 1,
    Left          = 2,
    Right         = 3 
  }

  public Vector3 debug_rbVelocity_world;
  public Vector3 debug_rbAngularVelocity_world;

  public bool doDrawGizmos;

  /// <summary>
  /// Check that options are consistent and exist before running
  /// </summary>
  public void Validate() {
    if (twin == null) { }
  }

  private void Awake() {
    Validate();
  }

  private void OnDrawGizmos() {
    if (Application.isPlaying && doDrawGizmos) {
      ReferenceAnimatorSampler samp = GetComponentInParent<ReferenceAnimatorSampler>();

      Transform comXFrm = null;
      for (int i=0; i < transform.childCount; i++) {
        // The last child named COM wins; without one, nothing is drawn.
        if (transform.GetChild(i).name.Equals("COM")) {
          comXFrm = transform.GetChild(i);
        }
      }
      if (comXFrm==null) { return; }
      
      // Velocities are stored in the pelvis frame, so they are turned into world directions
      // through the rig's base pelvis and drawn at one fifth length.
      Vector3 vel_u = samp.animRigBasePelvis.TransformDirection(velocity_comPelvisFrm);
      Gizmos.color = Color.red;
      Gizmos.DrawRay(comXFrm.position, vel_u/5);



      Vector3 angVel_u = samp.animRigBasePelvis.TransformDirection(angularVelocity_comPelvisFrm);
      Gizmos.color = Color.green;
      Gizmos.DrawRay(comXFrm.position, angVel_u/5);

    }
  }

}
