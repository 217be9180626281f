/*
 * Rates how closely the physics rig follows the reference rig as four terms. Each term turns a
 * squared error into exp(k*error) using the set's negative exponent, so zero error gives 1 and
 * larger errors approach 0. The terms are weighted by the constants set and summed. Per-part raw
 * squared deltas are written into the reference rig's debug arrays.
 */
using UnityEngine;
/// <summary>
/// consolidating all components together as a single measure for guidance rewards
/// </summary>
public class PoseRewardsExponential  {
  MapMultiBodyBaseToRefModel   physRig;
  ReferenceAnimatorSampler     animRig;

  RewardPoseMask           poseMask;

 
  public PoseRewardsExponential(ReferenceAnimatorSampler refSamp, RewardPoseMask poseMask) {
    physRig = refSamp.physicsModel;
    animRig = refSamp;

    this.poseMask = poseMask;
  }

  public float CompareWithReferenceReward (int frm, PoseRewardsExpConstants.ConstantsSet cs, out float rotScore, out float angVelScore, out float endEffectorScore,
                                    out float rewardPose01, out float rewardVel01, out float rewardEndEffector01, 
                                    out float rewardCOMScore, out float rewardCOM01) {
    rewardPose01      = RewardPose(cs, out rotScore);
    rewardVel01       = RewardVelocity(cs, out angVelScore);
    rewardEndEffector01 = RewardEndEffector(cs, out endEffectorScore);
    rewardCOM01 = RewardCOM(cs, frm, out rewardCOMScore);

    float comp0 = cs.wgtPose*rewardPose01;
    float comp1 = cs.wgtVel*rewardVel01;
    float comp2 = cs.wgtEndEffector*rewardEndEffector01;
    float comp3 = cs.wgtCOM*rewardCOM01;


    // With weights summing to 1 and each term at most 1 for non-negative errors, the total stays
    // within 0..1.
    return  comp0 + comp1 + comp2 + comp3;
  }



  float MapTo01_Exponential(float val, float k) {
    // E.g. an error of 0.5 with k = -0.3 gives exp(-0.15), about 0.86.
    return Mathf.Exp(k*val);
  }

  [ContextMenu("Reward Pose")]
  private float RewardPose(PoseRewardsExpConstants.ConstantsSet cs, out float rotScore) {
    float rotDiff = 0;

    for (int k=0; k < physRig.bodyPartMasses.Length; k++) {

      // Without a mask every part weighs 1; otherwise limbs is indexed in parallel with the body
      // parts.
      var c0 = (poseMask==null)? 1 : poseMask.limbs[k].maskWeight;

      float angDist = Quaternion.Angle(physRig.rotation_comPelvisFrame[k], animRig.rotation_comPelvisFrm[k]) * Mathf.Deg2Rad;

      rotDiff    += (angDist*angDist)*c0;


      // The debug value is stored before mask weighting.
      animRig.dbg_rot[k].rawDelta = angDist*angDist;
    }


    rotScore = rotDiff;

    return MapTo01_Exponential(rotScore, cs.expPose);
  }

  private float RewardVelocity(PoseRewardsExpConstants.ConstantsSet cs, out float angVelScore) {
    float angVelDiff = 0;

    for (int k=0; k < physRig.bodyPartMasses.Length; k++) {

      var c0 = (poseMask==null)? 1 : poseMask.limbs[k].maskWeight;
    
      float diff  = Vector3.Distance(physRig.angularVelocity_comPelvisFrame[k], animRig.angularVelocity_comPelvisFrm[k]);    
      angVelDiff += (diff*diff)*c0;

      animRig.dbg_vel[k].rawDelta = diff;
      animRig.dbg_vel[k].rawDelta = diff*diff;

    }


    angVelScore = angVelDiff;

    return MapTo01_Exponential(angVelScore, cs.expVel);
  }

  private float RewardEndEffector(PoseRewardsExpConstants.ConstantsSet cs, out float effectorScore) {
    float posDiff = 0;

    int numEffectors=0;
    for (int k=0; k < animRig.effectors.Length; k++) {
      var endEff = animRig.effectors[k];
      if (endEff.isEndEffector) {
        numEffectors ++;
        var c0 = (poseMask==null)? 1 : poseMask.limbs[endEff.twin.idxInBodyPartList].maskWeight;

        // The two rigs' effector arrays are paired by index, and squared distances are summed, not
        // averaged.
        float diff = Vector3.Distance(animRig.effectors[k].transform.position,
          physRig.effectors[k].transform.position); 
        posDiff += diff*diff;

      }
    }


    effectorScore = posDiff;

    return MapTo01_Exponential(effectorScore, cs.expEndEffector);
  }



  private float RewardCOM(PoseRewardsExpConstants.ConstantsSet cs, int frm, out float comScore) {
    float posDiff = Vector3.Distance(animRig.centerOfMass_wldFrm, physRig.GetCenterOfMassPos_wldFrm(frm));
    // Scaling by 10 before squaring makes a 0.05 gap score 0.25, which with expCOM -30 maps to
    // exp(-7.5), about 0.00055.
    posDiff *= 10;
    
    comScore = posDiff*posDiff;
    return MapTo01_Exponential(comScore, cs.expCOM);
  }
}
