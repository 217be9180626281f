/*
 * Scores how closely the physics rig matches the reference animation rig. It uses per-body-part
 * positions, rotations, velocities and angular velocities in each rig's COM-pelvis frame, plus
 * end-effector and pelvis world positions. Each term is mapped linearly onto 0..1 against a fixed
 * expected maximum, and the terms are weighted and summed.
 */
using UnityEngine;

public class PoseRewards: MonoBehaviour {
  ReferenceAnimatorSampler referenceAnimatorSampler;
  MapMultiBodyBaseToRefModel physicsRig;

  public PoseRewards(ReferenceAnimatorSampler mbp) {
    referenceAnimatorSampler = mbp;
    physicsRig = mbp.physicsModel;
  }

  public float CompareWithReferenceReward(out float posScore, out float rotScore, out float velScore, out float angVelScore, out float endEffectorScore,
                                    out float rewardPose, out float rewardVel, out float rewardEndEffector, 
                                    out float rewardCOMScore, out float rewardCOM) {
    // The returned total adds only the pose, velocity and end-effector terms; rewardCOM is passed
    // out through its parameter alone.
    rewardPose = 0.065f*RewardPose(out posScore, out rotScore);
    rewardVel  = 0.03f*RewardVelocity(out velScore, out angVelScore);
    rewardEndEffector  = .75f*RewardEndEffector(out endEffectorScore);
    rewardCOM = 0.1f*RewardCOM(out rewardCOMScore);

    return rewardPose + rewardVel + rewardEndEffector;
  }

  float MapTo01_Linear(float val, float expectedMax) {
    // Gives 1 at zero error, falling to 0 at expectedMax or beyond: 100 against 400 gives 0.75.
    return 1-Mathf.Clamp01(val/expectedMax);
  }



  [ContextMenu("Reward Pose")]
  private float RewardPose(out float posScore, out float rotScore) {
    float posDiff = 0;
    float rotDiff = 0;

    // Both rigs' arrays are paired by index and the loop is bounded by the physics rig's part
    // count, so the reference arrays must be at least as long.
    for (int k=0; k < physicsRig.bodyPartMasses.Length; k++) {
      float angDist = Quaternion.Angle(physicsRig.rotation_comPelvisFrame[k], referenceAnimatorSampler.rotation_comPelvisFrm[k]) * Mathf.Deg2Rad;

      rotDiff += angDist;

      float sss = Vector3.Distance(physicsRig.position_comPelvisFrame[k], referenceAnimatorSampler.position_comPelvisFrm[k]);
      posDiff += sss;
    }

    posScore = posDiff;
    rotScore = rotDiff;

    float rp = MapTo01_Linear(posDiff, 400);
    // Rotation differences are summed in radians; each mapped term lies in 0..1, so the pose score
    // lies in 0..2.
    float rot = MapTo01_Linear(rotDiff, 50);
    
    float score = rp + rot;

    return score;
  }

  private float RewardVelocity(out float velScore, out float angVelScore) {
    float velDiff = 0;
    float angVelDiff = 0;

    for (int k=0; k < physicsRig.bodyPartMasses.Length; k++) {
      // Linear velocity differences are scaled by 0.1 before summing, and each sum is then mapped
      // against its own maximum.
      velDiff += Vector3.Distance(physicsRig.velocity_comPelvisFrame[k], referenceAnimatorSampler.velocity_comPelvisFrm[k])*.1f;
      angVelDiff += Vector3.Distance(physicsRig.angularVelocity_comPelvisFrame[k], referenceAnimatorSampler.angularVelocity_comPelvisFrm[k]);    }

    velScore = velDiff;
    angVelScore = angVelDiff;
    
    float vel = MapTo01_Linear(velScore, 100);
    float angVel = MapTo01_Linear(angVelScore, 10);

    return vel + angVel;
  }

  private float RewardEndEffector(out float effectorScore) {
    float posDiff = 0;

    int numEffectors=0;
    for (int k=0; k < physicsRig.bodyPartMasses.Length; k++) {
      if (referenceAnimatorSampler.bodyPartMasses[k].isEndEffector) {
        numEffectors ++;
        posDiff += Vector3.Distance(physicsRig.bodyPartMasses[k].transform.position,
          referenceAnimatorSampler.bodyPartMasses[k].transform.position);
      }



    }
    // Averages over the flagged parts; at least one reference part must be marked isEndEffector.
    posDiff /= numEffectors;

    effectorScore = posDiff;

    float ee = MapTo01_Linear(posDiff, 3);
    return ee;
  }



  private float RewardCOM(out float comScore) {
    var animCom = referenceAnimatorSampler.animRigBasePelvis.transform.position;
    var rigCom =  physicsRig.phyRigBasePelvis.transform.position;

    comScore =Vector3.Distance(animCom, rigCom) ;
    float com = MapTo01_Linear(comScore, 20);
    return com;
  }
}
