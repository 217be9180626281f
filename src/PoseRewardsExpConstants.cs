/*
 * Asset holding weight and exponent sets for the exponential pose reward. In each set shown, the
 * four weights add to 1.0 and all exponents are negative.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "Data", menuName = "MLAgents/PoseRewardsExpConstatnts", order = 1)]
public class PoseRewardsExpConstants : ScriptableObject {

  [Serializable]
  public class ConstantsSet {
    public float wgtPose =  0.65f;
    public float wgtVel = 0.10f;
    public float wgtEndEffector = 0.15f;
    public float wgtCOM = 0.10f;

    public float expPose = -2f;
    public float expVel = -0.1f;
    public float expEndEffector = -40;
    public float expCOM = -10;
  }

  /// <summary>
  /// These initializers are only defaults; values saved in an asset instance replace them.
  /// </summary>
  public ConstantsSet[] constants = { 
    new ConstantsSet{ wgtPose =  0.35f, wgtVel = 0.15f, wgtEndEffector = 0.40f, wgtCOM = 0.10f, expPose=-0.3f, expVel=-0.005f, expEndEffector = -8f, expCOM = -30f},
    // there were going to be more than one constant set in array hence many constants
    new ConstantsSet{ wgtPose =  0.35f, wgtVel = 0.15f, wgtEndEffector = 0.40f, wgtCOM = 0.10f, expPose=-1.75f,       expVel=-0.1f, expEndEffector = -40f, expCOM = -10f} 

  };

  public ConstantsSet GetConstSet() {
    // Only the first set is returned, so later entries have no effect through this method.
    return constants[0];
  }

  public void Validate() {
    foreach (ConstantsSet cs in constants) {

    }
  }
}
