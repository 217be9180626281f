using System;
using UnityEngine;
/// <summary>
/// End time is chosen to line up with start time by cutting of half of last sampler of animation
/// animation must be constant velocity for this (speed and angular speed)
/// 
/// 
/// INTENDED USE THIS ONE IS SINGLE CYCLE BUT SET UP TO LET US USE WITH MULTIPLE SAMPLERS AND DETERMINE WHICH POSE ETC
/// 
/// </summary>
[Serializable]
public class ReferenceTimeRemapperSimpleOneCycle {
  /// <summary>
  /// Set by _init. Nothing in the shown code reads it.
  /// </summary>
  bool initialized;

  public float       duration;

  public float       startTime=0;

  public float       endTime=0;



  public Vector3     startPosOffset;
  public Vector3     endPosOffset;

  public ReferenceTimeRemapperSimpleOneCycle() {  }

  public void Init(IAnimationPoser animPoser) {
    _init(animPoser);
  }

  /// <summary>
  /// The poser must be non-null, because the parameterless constructor leaves duration at 0. With
  /// duration 0, MapTime divides by zero.
  /// </summary>
  public void _init(IAnimationPoser animPoser) {
    duration  = animPoser.GetAnimDuration();
    startTime  = animPoser.GetAnimStartTime();
    endTime  = startTime + duration;
    initialized = true;
  }

  public float MapTime(float sceneTime, out int numCompletedSections) {
    numCompletedSections = Mathf.FloorToInt(sceneTime/duration);

    return (sceneTime - numCompletedSections * duration) + startTime;
  }

  /// <summary>
  /// normalizedTime is in [0,1). For example, with duration 2 and sceneTime 5, 2 sections are
  /// completed, the mapped time is 1 and normalizedTime is 0.5.
  /// </summary>
  public float MapTime(float sceneTime, out int numCompletedSections, out float normalizedTime) {
    numCompletedSections = Mathf.FloorToInt(sceneTime/duration);
    
    float mappedTime = (sceneTime - numCompletedSections * duration);

    normalizedTime = mappedTime/duration;

    return mappedTime  + startTime;
  }

  public float MapTime(float sceneTime) {
    int numCompletedSections;
    return MapTime(sceneTime, out numCompletedSections);
  }

  /// <summary>
  /// The phase divides the absolute mapped time, which includes startTime, by duration. It is only
  /// in [0,1) when startTime is 0.
  /// </summary>
  public float GetCyclePhase(float sceneTime) {
    float res = MapTime(sceneTime);
    return (res/duration);
  }

  public Vector3 GetSetOfCyclesDisplacementOffset(float t, out int numCompleteCycles) {
    Debug.LogError("NOT IMPLEMENTED.");
    MapTime(t, out numCompleteCycles);
    return (endPosOffset-startPosOffset)*numCompleteCycles;
  }

}
