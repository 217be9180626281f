/*
 * Holds a ground-aligned frame for one leg: a pivot point plus two rotations, one that tilts the
 * foot-plane normal onto gravity up and one that sets a yaw-only heading, all stored together by
 * SetFrame. The transform methods combine the rotations and pass them to TransformUtils to move
 * points, directions and rotations between world space and that frame. SetFrame must run first, or
 * the methods work from the fields' default values.
 */
using UnityEngine;

public class BugRodLegInertialReferenceFrame {
  public Vector3 pivot_wld;
  public Vector3 footPlaneUp_wld;
  public Quaternion footPlaneUp2gravUp_wld;
  public Quaternion baseFrameRot_au;
  public int frameCalcedBaseFrameStamp = 0;

  public void SetFrame(Quaternion footPlaneUp2gravUp_wld, Quaternion baseFrameRot_au, Vector3 footPlanUp_wld, Vector3 pivot_wld, int frm) {
    this.footPlaneUp_wld = footPlanUp_wld;
    this.footPlaneUp2gravUp_wld = footPlaneUp2gravUp_wld;
    this.pivot_wld = pivot_wld;
    this.baseFrameRot_au = baseFrameRot_au;
    this.frameCalcedBaseFrameStamp = frm;
  }

  public Vector3 TrnsWldPoint2BaseFrmPoint(Vector3 point_wld, int frm) {
    // The product applies baseFrameRot_au first and the tilt second, so a base-frame vector is
    // yawed and then tilted into world space; the inverse call here runs that chain backwards.
    return TransformUtils.InverseTransformPointWld2Local(pivot_wld, footPlaneUp2gravUp_wld * baseFrameRot_au, point_wld);
  }
  public Vector3 TrnsWldDir2BaseFrmDir(Vector3 dir_wld, int frm) {
    return TransformUtils.InverseTransformDirectionWld2Local(footPlaneUp2gravUp_wld * baseFrameRot_au, dir_wld);
  }
  public Vector3 TrnsBaseFrmDir2WldDir(Vector3 dir_baseFrm, int frm) {
    return TransformUtils.TransformDirection(footPlaneUp2gravUp_wld * baseFrameRot_au, dir_baseFrm);
  }
  public Quaternion TrnsWldRot2BaseFrmRot(Quaternion rot_wld, int frm){
    return TransformUtils.Get_A_RotIn_B_Frm(rot_wld, footPlaneUp2gravUp_wld * baseFrameRot_au);
  }

  public void DrawGizmos() {
    Gizmos.color = Color.yellow;
    // The yellow rays show the tilt rotation on its own; the red ray drawn below adds the heading.
    Gizmos.DrawRay(this.pivot_wld, footPlaneUp2gravUp_wld * Vector3.up);
    Gizmos.DrawRay(this.pivot_wld, footPlaneUp2gravUp_wld * Vector3.forward);
    Gizmos.DrawRay(this.pivot_wld, footPlaneUp2gravUp_wld * Vector3.right);
    Gizmos.color = Color.red;
    Gizmos.DrawRay(this.pivot_wld, footPlaneUp2gravUp_wld * baseFrameRot_au * Vector3.forward);
  }
}
