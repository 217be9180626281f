/*
 * Wraps scene time into a repeating span of the reference animation defined by cycleStartTimes. It
 * also gives the phase within the sub-cycle containing a time, and the displacement built up over
 * completed spans.
 */
using System;
using UnityEngine;
[Serializable]
public class ReferenceTimeRemapper {

  public float[] cycleStartTimes = {1f, 3f, 5f, 7f};

  public float[] durations;


  public float startTime=0;
  public float endTime=0;

  public float duration=8.5f;

  public Vector3 startPosOffset;
  public Vector3 endPosOffset;

  public ReferenceTimeRemapper() {
    _init(null);
  }
  public void Init(IAnimationPoser animPoser) {
    _init(animPoser);
  }

  /// <summary>
  /// Needs at least one start time; the defaults 1, 3, 5, 7 yield durations 2, 2, 2 and a span of 6
  /// from 1 to 7, replacing the 8.5 initializer.
  /// </summary>
  public void _init(IAnimationPoser animPoser) {
    durations = new float[cycleStartTimes.Length-1];
    for (int i=0; i < cycleStartTimes.Length-1; i++) { durations[i] = cycleStartTimes[i+1] - cycleStartTimes[i]; }

    duration  = cycleStartTimes[cycleStartTimes.Length-1] - cycleStartTimes[0];

    startTime = cycleStartTimes[0];
    endTime = cycleStartTimes[cycleStartTimes.Length-1];
  }

  public float MapTime(float sceneTime, out int numCompletedSections) {
    numCompletedSections = Mathf.FloorToInt(sceneTime/duration);
    // E.g. scene time 14 with a span of 6 has two completed spans and maps to 14 - 12 + 1 = 3.
    return (sceneTime - numCompletedSections * duration) + startTime;
  }

  public float MapTime(float sceneTime) {
    int numCompletedSections = Mathf.FloorToInt(sceneTime/duration);
    return (sceneTime - numCompletedSections * duration) + startTime;
  }

  public float GetCyclePhase(float sceneTime) {
    int numCycles;
    float mapedTime = MapTime(sceneTime, out numCycles);
    for (int i=0; i < (cycleStartTimes.Length-1); i++) {
      // Bounds are inclusive, so a boundary time falls in the earlier sub-cycle with phase 1; a
      // mapped time of 4 lies in [3, 5] and gives 0.5.
      if (mapedTime >= (cycleStartTimes[i]) && mapedTime <= cycleStartTimes[i+1]) {
        float res = (mapedTime-cycleStartTimes[i])/(cycleStartTimes[i+1]-cycleStartTimes[i]);
        return res;
      }
    }
    return 1f;
  }

  public Vector3 GetSetOfCyclesDisplacementOffset(float t, out int numCompleteCycles) {
    MapTime(t, out numCompleteCycles);
    return (endPosOffset-startPosOffset)*numCompleteCycles;
  }

}
