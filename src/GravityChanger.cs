/*
 * Drives scene gravity from a curriculum. On each PreAcademyStepFrame event it reads the
 * "ciriculum_level" reset parameter and switches to that stage's GravityChangeData when the level
 * changes. After a stage's quiet period it ramps gravity linearly to a new random value. The stage
 * record in currentData is changed in place, so its currentGravity tracks the live magnitude, and
 * every change is sent to the Gravity singleton as the downward vector (0, -g, 0).
 */
using System;
using UnityEngine;
public class GravityChanger : MonoBehaviour {

[Serializable]
public class GravityChangeData  {

  public float currentGravity;

  public float maxGravity;
  public float minGravity;
  
  public void Validate() {
    
  }

  public int numTicksBetweenChanges = 800;
  /// <summary>
  /// over this many ticks the gravity will increment linearly to new maximum value
  /// </summary>
  public int changeDurationInTicks = 100;

}



/// <summary>
/// One entry per curriculum level; the reset parameter value, cast to int, is used directly as the
/// index.
/// </summary>
public GravityChangeData[]  ciriculumStages;
[HideInInspector]
public GravityChangeData                        currentData;

public int          frameCnt;
public int          stepsIntoCurrent;
public int          stepsIntoChange;
bool                inChange;
public float        newGravity;

/// <summary>
/// Starts at -1, so the first step that reads any level other than -1 triggers a stage switch.
/// </summary>
private int ciriculumLearningPhase =-1;
void OnEnable () {

  for (int i=0; i < ciriculumStages.Length; i++) {
  
  }

  academy = FindObjectOfType<BugCrawlerAcademy>();
  if (academy != null) {
    academy.PreAcademyStepFrame += OnAcademyStep;  
  } else {
    Debug.LogError("GravityChanger could not find Academy in the scene. Will not change gravity");
  }
}

void OnDisable () {
  if (academy!=null) {
    academy.PreAcademyStepFrame -= OnAcademyStep;  
  }
}

float   changeInc;
void Start() {
  Validate();
}


public void Validate() {
  GravityChangeData[] arr = ciriculumStages;
  foreach(GravityChangeData d in arr) { d.Validate(); }
}

public void OnChangeCiriculumStage(int stage) {
  
  currentData = ciriculumStages[stage];
  
  frameCnt = 0;
  stepsIntoCurrent = 0;

  
  changeInc = 0;

  Gravity.SingletonInstance().SetGravity(new Vector3(0f, -currentData.currentGravity, 0f) );

}

BugCrawlerAcademy academy;
/// <summary>
/// NB. Keep it somewwhat predictable where in the training cycle this is changing
/// so we can see effect on gravity in tests
/// </summary>
public void OnAcademyStep(int frm) {
  int prevStage = ciriculumLearningPhase;
  if (academy != null  && academy.resetParameters.ContainsKey("ciriculum_level")) {
    ciriculumLearningPhase = (int)academy.resetParameters["ciriculum_level"];
  }

  if (prevStage != ciriculumLearningPhase) {
    OnChangeCiriculumStage(ciriculumLearningPhase);
  }

  // A ramp starts only after the counter exceeds numTicksBetweenChanges; with 800 that is the step
  // where stepsIntoCurrent reaches 801.
  if ( !inChange && stepsIntoCurrent > currentData.numTicksBetweenChanges )  {
    inChange = true;

    newGravity = GenerateRandomGravityValue();

    // Per-step increment, e.g. going from 9.8 to 12.3 over 100 ticks adds 0.025 each step.
    changeInc = (newGravity - currentData.currentGravity)/currentData.changeDurationInTicks;

    stepsIntoChange = 0;
  }

  if (inChange) {
    currentData.currentGravity += changeInc;
    Gravity.SingletonInstance().SetGravity(new Vector3(0f, -currentData.currentGravity, 0f) );

    // Ends the ramp and pins the value to exactly newGravity, so summed float increments cannot
    // leave it off target; resetting stepsIntoCurrent restarts the quiet period.
    if (stepsIntoChange > currentData.changeDurationInTicks) {
      inChange = false;
      stepsIntoCurrent=0;

      currentData.currentGravity = newGravity;
      Gravity.SingletonInstance().SetGravity(new Vector3(0f, -currentData.currentGravity, 0f) );
    }

    stepsIntoChange ++;

  } 
  
  stepsIntoCurrent ++;
  frameCnt ++;
}

private float  GenerateRandomGravityValue() {
  // Gaussian centred mid-range with sigma half the range, then clamped: min 5 and max 15 give mean
  // 10 and sigma 5, and a draw of 17 becomes 15.
  var mean = (currentData.maxGravity + currentData.minGravity)*0.5f;//base gravity

  var sigma = (currentData.maxGravity - currentData.minGravity)/2;

  float similarly;
  var newGravity_u = GaussianDistribution.generateGaussianNoise(mean, sigma, out similarly);
  newGravity_u = Mathf.Clamp(newGravity_u, currentData.minGravity, currentData.maxGravity);

  return newGravity_u;
}
}
