/*
 * Picks the reference clip used to set an episode's goals, either by weight or by a forced index.
 * It poses that clip at time zero under keyboard control, or at a random sample otherwise. It then
 * returns the clip's heading rate, plus a unit travel direction with the ground speed given
 * separately. Init must be called first, because the other methods read the rewarder and agent it
 * stores.
 */
using UnityEngine;
using System;

[Serializable]
public class RandomGoalPoseChooser {
  RewarderSimpleComponent rewarder;
  BugCrawlerAgent agent;

  public ReferenceAnimatorSampler chosenClip;
  public int chosenClipIdx;

  [Header("Turning Variation")]
  public bool  doTurningVariation=false;
  public float angularVelocityTurnFrequencyVariationMax;
  public float angularVelocityMagnitudeOfDeviationMax;

  [Header("Debugging Force Always Sample Same Clip")]
  public bool  doForceAlwaysSampleOneClip=false;
  public int clipIdx_doForceAlwaysSampleOneClip =0;

  public void Init(RewarderSimpleComponent rewrader) {
    rewarder = rewrader;
    agent = rewrader.agent;
  }

  protected int ChooseWeightedClipForCalcGoals() {
    float sumWeights=0;
    for (int i=0; i < rewarder.sourcReferenceClips.Length; i++) {
      sumWeights += rewarder.sourcReferenceClips[i].weight;
    }

    float rnd = UnityEngine.Random.Range(0f, sumWeights);

    sumWeights = 0;
    int idx = -1;
    for (int i=0; i < rewarder.sourcReferenceClips.Length; i++) {
      sumWeights += rewarder.sourcReferenceClips[i].weight;

      // Roulette pick over cumulative weights: weights 1 and 3 with rnd 2.5 pass 1, then reach 4
      // and choose index 1; all-zero weights give rnd 0 and choose index 0.
      if (sumWeights >= rnd) {  idx = i;  break;} 
    }

    return idx;
  }

  public virtual int ChooseRandomGoalClip(Quaternion randomBaseFrameRotation, int frameCounter,
                                            out float angularVelocity, out float deltaHeading_deg, 
                                            out Vector3 velRefRig_BaseFrm, out float groundSpeed) {
  if (doForceAlwaysSampleOneClip) {
    chosenClipIdx = clipIdx_doForceAlwaysSampleOneClip;
  } else if (rewarder.sourcReferenceClips.Length > 1) {
    chosenClipIdx = ChooseWeightedClipForCalcGoals();
  }

  chosenClip = rewarder.sourcReferenceClips[chosenClipIdx].clip;
  rewarder.db.ClipSampledToChooseGoalsThisEphisode = chosenClip.name;


  RewarderSimpleComponent.SrcReferenceClip srcCl = rewarder.sourcReferenceClips[chosenClipIdx]; 
  RewarderSimpleComponent.RefClipRoot.RandomSampleSchemeData rsData = rewarder.sourcReferenceClips[chosenClipIdx].randomSampleScheme;

  DoAnimation doAnimRef = chosenClip.GetDoAnimation();

  float normalizedGoalTime;
  if (agent.currentBrainData.keyboardControlled == true) {

    normalizedGoalTime = 0f;
    doAnimRef.SetSampleStartTimeNormalized(0f);
    doAnimRef.PoseNormalizedTime(0f, frameCounter);
    doAnimRef.SetBaseRotationLocal(Quaternion.identity);



  } else {
    doAnimRef.SampleRandomPose01(randomBaseFrameRotation, frameCounter, rsData);
    normalizedGoalTime = doAnimRef.startTimeOffset; // normalized time which sampler chose at random
}

normalizedGoalTime /= rewarder.cycleDuration[chosenClipIdx];

chosenClip.CalculateBaseFramePivotAndRotation(agent.currentBrainData.brainConfig.groundLayers, Vector3.down, frameCounter);
chosenClip.CollectAndCalculateFeatures(frameCounter);

deltaHeading_deg=0;

// The heading rate is the negated blend-tree X value of the chosen clip.
angularVelocity = -srcCl.rewarderBlendTreeX;
velRefRig_BaseFrm = chosenClip.velocity_baseFrm;


// Nearly stationary clips skip randomization: the direction becomes forward, the ground speed
// keeps the tiny magnitude, and any angular velocity below 0.01, including negative values, is set
// to 0.
if (velRefRig_BaseFrm.magnitude < 0.01f) { groundSpeed=velRefRig_BaseFrm.magnitude; velRefRig_BaseFrm = Vector3.forward; if (angularVelocity < 0.01) { angularVelocity = 0;} } else {
  srcCl.speedVariationRandomizer.randomizeVelocities(ref angularVelocity, ref velRefRig_BaseFrm);
  groundSpeed=velRefRig_BaseFrm.magnitude;
  
  // The direction is returned normalized with the speed carried separately; a randomized speed
  // near zero falls back to forward.
  if (groundSpeed < 1.0E-05f) { velRefRig_BaseFrm = Vector3.forward;} else { velRefRig_BaseFrm.Normalize();}
}

return chosenClipIdx;
}
}
