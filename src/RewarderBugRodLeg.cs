/*
 * Init calls an empty Validate. CalculateAndApplyRewardToAgent only logs an error and applies no
 * reward.
 */
using UnityEngine;

public class RewarderBugRodLeg : MonoBehaviour {
  public RodLegAgent agent;
  public void Validate() {}
  public void Init() {
    Validate();
  }
  
  public void CalculateAndApplyRewardToAgent() {
    Debug.LogError("TODO calculate and apply reward.");
  }
}
