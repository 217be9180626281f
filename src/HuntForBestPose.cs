/*
 * Finds which reference clip best matches the target rig, and at which normalized time in a window
 * starting at the current cycle time. It poses each usable clip at stepped times and compares
 * their imitation aggregates. The winning clip is posed again at a time eased toward its best one.
 * The db_ fields keep the last search's per-clip reward table and winner for inspection.
 */
using UnityEngine;
using System;

[Serializable]
public class HuntForBestPose {
  RewarderSimpleComponent rewarder;

  float intervalDuration;
  float increment;

  [Serializable] public class Db_ClipData {
    public string clipName;
    public float[] clipData;
  }
  public Db_ClipData[] db_clipData;

  public string  db_maxClipName;
  public int     db_maxClipIdx;
  public float   db_maxReward;
  public float   db_maxCycleNormalizedTime;
  public float   db_cycleNormalizedTime;

  public HuntForBestPose(RewarderSimpleComponent r, float intervalDuration, float increment)  { 
    rewarder = r;

    this.intervalDuration = intervalDuration;
    this.increment = increment;
  }

  public void ChooseBestClipToImitateAndCalcReward(RewarderSimpleComponent.SrcReferenceClip[] refClips,
                                    float cycleNormalizedTime, Transform targetRigHips, 
                                    Vector3 goalReferenceHeading_wld, Vector3 apparentGravityDown_wld,
                                    int groundLayers, int frameCounter,
                                    out RewarderSimpleComponent.SrcReferenceClip maxClip, 
                                    out float maxCycleNormalizedTimeOut
                                    ) {
    int numClips = refClips.Length;


    int idxMaxClip = -1;
    float maxClipReward=-1;
    float cycleTimeMax = -1;
    maxClipReward = float.NegativeInfinity;

    bool foundAny = false;

    // The debug table is rebuilt only when it is missing or the clip count changes; it has one
    // slot per step, e.g. interval 0.2 with increment 0.05 gives 4 + 1 = 5 slots.
    if (db_clipData == null || db_clipData.Length != refClips.Length) {
      db_clipData = new Db_ClipData[refClips.Length];
      int dbcSize = Mathf.CeilToInt(intervalDuration/increment) + 1;

      for (int i=0; i < refClips.Length; i++) {
        db_clipData[i] = new Db_ClipData { clipName = refClips[i].clip.name, clipData = new float[dbcSize]};
      }
    }

    bool foundOneGreaterThanCurrent = false;

    float st = cycleNormalizedTime;
    float dbIdx = 0;
    // Times step by increment from the current cycle time to the window end inclusive, and dbIdx
    // tracks the table slot for each step.
    while (st <= cycleNormalizedTime+intervalDuration) {
        if (foundOneGreaterThanCurrent && st > 1) { break; }// only search cycle before current since they loop, if there was one

      for (int j=0; j < numClips;  j++) {
        if (refClips[j].ClipIsUsableAtTime01(st)) {
          foundOneGreaterThanCurrent = true;
          foundAny = true;
          refClips[j].PoseRefClipAndCalcImitationReward(rewarder.rewardConstants.GetConstSet(), st,
                                                      targetRigHips, goalReferenceHeading_wld,
                                                      apparentGravityDown_wld, groundLayers, frameCounter, true);
          // The aggregate is read right after posing the clip at st, so it is taken as that clip's
          // score at this time.
          float imitAgg = refClips[j].clip.rewardData.imitationAgregate;


          // Strict greater-than keeps the earliest time and the lowest clip index on ties.
          if (imitAgg > maxClipReward) {
            maxClipReward = imitAgg;
            cycleTimeMax = st;
            idxMaxClip = j;
          }


          // Db
          db_clipData[j].clipData[(int)dbIdx] = imitAgg;

        }
      }

      st += increment;
      dbIdx ++;
    }

    db_maxClipName = refClips[idxMaxClip].clip.name;
    db_maxClipIdx = idxMaxClip;
    db_maxReward = maxClipReward;
    db_cycleNormalizedTime = cycleNormalizedTime;

    db_maxCycleNormalizedTime = cycleTimeMax;

    // E.g. a current time of 0.4 and a best time of 0.5 give 0.425.
    maxCycleNormalizedTimeOut = Mathf.Lerp(cycleNormalizedTime, cycleTimeMax, 0.25f);//effective cycle time backs off a little

    // Re-posing at the eased time leaves the winning clip in the pose matching the returned time
    // rather than the best searched time.
    refClips[idxMaxClip].PoseRefClipAndCalcImitationReward(rewarder.rewardConstants.GetConstSet(), maxCycleNormalizedTimeOut,
                                                      targetRigHips, goalReferenceHeading_wld,
                                                      apparentGravityDown_wld, groundLayers, frameCounter, true);


    if (!foundAny) {
      Debug.LogError("Could not find a usable clip for cycle time: "+cycleNormalizedTime + " check Intervals for clips");
    }

    maxClip = refClips[idxMaxClip];
  }

}
