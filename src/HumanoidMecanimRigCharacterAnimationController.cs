/*
 * Switches a Mecanim Animator between named poses on three layers and lets the caller advance it
 * by the fixed timestep. Awake creates four empty IK target objects, and in play mode the gizmos
 * mark the two hand targets.
 */
using UnityEngine;

public class HumanoidMecanimRigCharacterAnimationController : MonoBehaviour {
  public Transform charactorBasePivot;
  public Transform hipsTP_offset;
  public ConfgJointWrapper hipSkyhookTarget;
  [Header("Don't need to config")]
  public Transform IKTargetLeftHand;
  public Transform IKTargetRightHand;
  public Transform IKTargetLeftFoot;
  public Transform IKTargetRightFoot;
  
  public Animator animator;
  
  /// <summary>
  /// These indices must match the layer order in the Animator controller.
  /// </summary>
  const int LAYER_BASE = 0;
  const int LAYER_ALL_EXCEPT_HIPS = 1;
  const int LAYER_ARMS = 2;
  
  /// <summary>
  /// Creates new target objects, which replace anything assigned in the inspector.
  /// </summary>
  void Awake() {
    this.IKTargetLeftHand = new GameObject("IKTargetLeftHand").transform;
    this.IKTargetRightHand = new GameObject("IKTargetRightHand").transform;
    this.IKTargetLeftFoot =  new GameObject("IKTargetLeftFoot").transform;
    this.IKTargetRightFoot = new GameObject("IKTargetRightFoot").transform;
  }

  public void SetToCarry() {
    animator.PlayInFixedTime("carry", LAYER_ARMS);
    this.animator.SetLayerWeight(LAYER_ARMS, 1);
  }

  public void SetToTuck() {
    animator.PlayInFixedTime("tuck", LAYER_ALL_EXCEPT_HIPS);
    this.animator.SetLayerWeight(LAYER_ALL_EXCEPT_HIPS, 1);
  }
  
  public void SetToExtend() {
    animator.PlayInFixedTime("extend", LAYER_ALL_EXCEPT_HIPS);
    this.animator.SetLayerWeight(LAYER_ALL_EXCEPT_HIPS, 1);
  }
  
  public void SetToStar() {
    animator.PlayInFixedTime("star", LAYER_ALL_EXCEPT_HIPS);
    this.animator.SetLayerWeight(LAYER_ALL_EXCEPT_HIPS, 1);
  }

  /// <summary>
  /// Unlike the other setters, this one sets its layer weight to 0.
  /// </summary>
  public void SetToFullBodyIdlePose() {
    animator.PlayInFixedTime("Idle_000", LAYER_BASE);
    this.animator.SetLayerWeight(LAYER_BASE, 0);
  }
  
  /// <summary>
  /// Advances the Animator by one fixed timestep, so the pose stays in step with physics updates.
  /// </summary>
  public void StepAnimator() {
    animator.Update(Time.fixedDeltaTime);
  }
  
  void OnDrawGizmos() {
    // The targets exist only after Awake, so drawing is limited to play mode.
    if (Application.isPlaying) {
      Gizmos.color = Color.red;
      Gizmos.DrawWireSphere(IKTargetLeftHand.position, 0.075f);
      Gizmos.DrawWireSphere(IKTargetRightHand.position, 0.075f);
    }
  }
}
