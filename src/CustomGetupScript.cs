/*
 * Checks a get-up attempt against whichever reference clip currently has the maximum reward. It
 * ends the episode in two cases: the reference chest is more than 0.2 above the physics spine for
 * 0.25 s, or the reference and physics pelvis up axes have a dot below 0.3 for over 0.25 s. Past
 * the clip's time after which only the feet should touch the ground, it also sets
 * agentDoneOnGroundContact on every listed ground contact. That flag stays set until OnReset
 * clears it.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Serialization;

public class CustomGetupScript : MonoBehaviour, ICustomAgentScript {
  public float heightThreshold = 0.5f;
  public MLAgents.GroundContact[] groundContacts;

  private BugCrawlerAgent agent;
  private RewarderSimpleComponent rewarder;
  private float refChestAboveMyHipsTimer;
  private float badRefHipsVsMyHipsAlignmentTimer;
  public bool disableMe;
  private bool _initialized;
  List<ReferenceBodyPartMass> core;
  
  public void Init(RewarderSimpleComponent r) {
    _initialized = true;
    Debug.Log("Start was called " + name);
    this.rewarder = r;
    this.agent = r.agent;
    this.core = new List<ReferenceBodyPartMass>();
    if (this.rewarder == null) {
      Destroy(this);
    }
  }
  public void OnReset() {
    if (this.disableMe) return;
    this.refChestAboveMyHipsTimer = 0;
    this.badRefHipsVsMyHipsAlignmentTimer = 0;
    for (var index = 0; index < this.groundContacts.Length; index++) {
      this.groundContacts[index].agentDoneOnGroundContact = false;
    }
  }
  
  /// <summary>
  /// Rebuilds rbps from the clip's Pelvis, Leg1FromFoot, Arm1FromHand, Torso and Head parts. chest
  /// is the last Torso part found, or null when there is none.
  /// </summary>
  private void FindBodyPartsOnMaxRewardClip(List<ReferenceBodyPartMass> rbps,
      out ReferenceBodyPartMass chest) {
    chest = null;
    rbps.Clear();
    var targ = this.rewarder.GetClipWithMaxReward();
    for (int i = 0; i < targ.bodyPartMasses.Length; i++) {
      var bp = targ.bodyPartMasses[i];
      if (bp.role == ReferenceBodyPartMass.Role.Torso) {
        chest = bp;
      }
      if (bp.role == ReferenceBodyPartMass.Role.Pelvis ||
          bp.role == ReferenceBodyPartMass.Role.Leg1FromFoot ||
          bp.role == ReferenceBodyPartMass.Role.Arm1FromHand ||
          bp.role == ReferenceBodyPartMass.Role.Torso ||
          bp.role == ReferenceBodyPartMass.Role.Head) {
        rbps.Add(bp);
      }
    }
  }
  

  public void OnFixedUpdate() {
    if (this.disableMe) return;
    if (this.rewarder.waitForRigReady.isWaitForRigReady) return;
    
    FindBodyPartsOnMaxRewardClip(core, out var rewardChest);
    

    // The extra-data component is read from the max-reward clip. When that clip has none, the
    // ground-contact flags are left as they are.
    var worstClip = this.rewarder.GetClipWithMaxReward().GetComponent<RewarderGetupExtraData>();
    if (worstClip != null) {
      if (this.rewarder.cycleNormalizedTime > worstClip.normalizedTimeNothingButFeetTouchGround) {
        for (var index = 0; index < this.groundContacts.Length; index++) {
          this.groundContacts[index].agentDoneOnGroundContact = true;
        }
      }
    }
    
    var targData = this.rewarder.GetClipWithMaxReward();

    // Compares world heights only. A reference chest at y 1.0 over a physics spine at y 0.7 starts
    // the timer, which resets once the gap falls to 0.2 or less.
    if(rewardChest.transform.position.y - this.agent.data.bugController.GetSpine().transform.position.y > 0.2f) {
      this.refChestAboveMyHipsTimer += Time.fixedDeltaTime;
      if (this.refChestAboveMyHipsTimer >= 0.25f) {
        this.agent.DoneWithReason("refChestHigherThanPhys_CustomGetupScript");
      }
    } else {
      this.refChestAboveMyHipsTimer = 0;
    }

    var hipsUp = PhysicsUtils.GetAxis(
        targData.animRigBasePelvis, targData.pelvisAxisUp);
    var phyHipsUp = PhysicsUtils.GetAxis(this.agent.data.referenceModelCompare.phyRigBasePelvis.transform, 
        this.agent.data.referenceModelCompare.pelvisAxisUp);
    // A low dot means the physics pelvis is tilted well away from the reference pelvis.
    var dot4 = Vector3.Dot(hipsUp, phyHipsUp);
    if (dot4 < 0.3f) {
      badRefHipsVsMyHipsAlignmentTimer += Time.fixedDeltaTime;
      if (badRefHipsVsMyHipsAlignmentTimer > 0.25f) {
          
        this.agent.DoneWithReason("badHipAlignmetn_CustomGetupScript");
        return;
      }
    } else {
      badRefHipsVsMyHipsAlignmentTimer = 0;
    }
  }
}
