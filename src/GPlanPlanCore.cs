/*
 * Defines pose plans for a humanoid animation rig that drives a physics body. Each plan reports a
 * body-part layer and a priority, and decides from button state or the current brain's state
 * whether it wants to activate or deactivate. Activate and Deactivate flip an active flag that
 * subclasses extend. In the pass methods, action plans pick an animator pose and write, for each
 * limb, a mask flag and the local rotation that makes the physics limb match the animated one. The
 * mask array is indexed in the same way as referenceModelCompare.bodyPartMasses and limbMappings.
 * The airborne plan instead drives a hip skyhook while a jump brain is airborne.
 */
using System;
using MLAgents;
using UnityEngine;

/// <summary>
/// Contract for a plan: identity, layer and priority, per-frame passes that receive the limb mask
/// array and a frame number, activation decisions that return a reason, and gizmo drawing.
/// </summary>
public interface IGPlan {
    string GetName();
    GPlanMixerHumanoidComplex.BodyPartLayers GetLayer();
    int Priority();
    void StepPreAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm);
    void StepAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm);
    void StepPostAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm);
    void StepIKPass(GPlanPoseMask.LimbMask[] mask, int frm);
    void StepPostIKPass(GPlanPoseMask.LimbMask[] mask, int frm);
    bool IsPlanActive_DEPR();
    void DoConfigureIK_DEPR();
    void CalcIsPlanActive_DEPR(int frameStamp);
    void DoSetAnimatorPose_DEPR(GPlanPoseMask.LimbMask[] mask, int frm);
    bool DoWeWantToActivate();
    /// <summary>
    /// Returns true when the plan should stop. In the shown implementations the reason is written
    /// only in that case.
    /// </summary>
    bool DoWeWantToDeactivate(ref String reasonForDeactivation);
    void Activate(IGPlan prevPlan);
    void Deactivate();
    void ResetReasonForActivation();
    string GetReasonForActivation();
    void OnDrawGizmos();
}

/// <summary>
/// Common base that stores the shared references. Its pass and gizmo methods are empty, so a
/// subclass overrides only the passes it uses.
/// </summary>
public abstract class GPlanLayerBase : IGPlan {
    protected bool isPlanActive_DEPR;
    /// <summary>
    /// Holds the last frame stamp given to the base CalcIsPlanActive_DEPR.
    /// </summary>
    protected int frameStampCalcedIsActive;
    
    protected String name;
    public IAgentBrainProvider agent;
    public BugCrawlerAgentSharedReferences sharedData;
    public LifecycleTracker stepTracker;
    public HumanoidMecanimRigCharacterAnimationController animatorController;
    public PhysicsRig2AnimRigMap limbMap;
    public RootMotion.FinalIK.FullBodyBipedIK fullBodyIK;

    GPlanMixerHumanoidComplex.BodyPartLayers layer;
    
    public GPlanLayerBase(string nm, 
        GPlanMixerHumanoidComplex.BodyPartLayers layer,
        HumanoidMecanimRigCharacterAnimationController animatorController,
        RootMotion.FinalIK.FullBodyBipedIK fullBodyIK,
        IAgentBrainProvider ag,
        BugCrawlerAgentSharedReferences sd, 
        LifecycleTracker st) {
        this.name = nm;
        this.animatorController = animatorController;
        // Read from the animator controller's GameObject; it is null if that object has no
        // PhysicsRig2AnimRigMap.
        this.limbMap = animatorController.GetComponent<PhysicsRig2AnimRigMap>();
        this.fullBodyIK = fullBodyIK;
        this.agent = ag;
        this.sharedData = sd;
        this.stepTracker = st;
        this.layer = layer;
    }
    /// <summary>
    /// Set by DoWeWantToActivate when it returns true, and emptied by ResetReasonForActivation.
    /// </summary>
    protected string reasonForActivation = "";

    public abstract void DoConfigureIK_DEPR();
    public abstract void DoSetAnimatorPose_DEPR(GPlanPoseMask.LimbMask[] mask, int frm);
    public virtual bool IsPlanActive_DEPR() {
        return isPlanActive_DEPR;
    }

    public virtual void CalcIsPlanActive_DEPR(int frameStamp) {
        this.frameStampCalcedIsActive = frameStamp;
    }

    public GPlanMixerHumanoidComplex.BodyPartLayers GetLayer() {
        return layer;
    }

    public abstract int Priority();
    
    public string GetName() {
        return name;
    }

    public virtual void StepPreAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm) {
    }

    public virtual void StepAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm) {
    }

    public virtual void StepPostAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm) {
    }

    public virtual void StepIKPass(GPlanPoseMask.LimbMask[] mask, int frm) {
    }

    public virtual void StepPostIKPass(GPlanPoseMask.LimbMask[] mask, int frm) {
    }

    public abstract bool DoWeWantToActivate();
    public abstract bool DoWeWantToDeactivate(ref String reasonForDeactivation);

    public virtual void Deactivate() {
        isPlanActive_DEPR = false;
    }

    public virtual void Activate(IGPlan prevPlan) {
        isPlanActive_DEPR = true;
    }
    
    public virtual void ResetReasonForActivation() {
        reasonForActivation = "";
    }
    
    public virtual string GetReasonForActivation() {
        return reasonForActivation;
    }

    public virtual void OnDrawGizmos() {
    }
}

/// <summary>
/// Single plan that switches between carry and tuck from the user's buttons, using the same pose
/// logic as GPlanActionBase.
/// </summary>
public class GPlanAction : GPlanLayerBase {
    public enum Action {
        unknown,
        tuck,
        carry
    }

    Action _action;
    public GPlanAction(string name, 
        GPlanMixerHumanoidComplex.BodyPartLayers layer,
        HumanoidMecanimRigCharacterAnimationController animatorController,
        RootMotion.FinalIK.FullBodyBipedIK fullBodyIK,
        BugCrawlerAgent ag,
        BugCrawlerAgentSharedReferences sd, 
        LifecycleTracker st, Action act
        ) : base(name, layer, animatorController, fullBodyIK, ag, sd, st) {
        isPlanActive_DEPR = true;
        _action = act;
    }

    /// <summary>
    /// Carry wins when both buttons are pressed. With neither pressed the flag goes false and
    /// _action keeps its previous value.
    /// </summary>
    public override void CalcIsPlanActive_DEPR(int frameStamp) {
        isPlanActive_DEPR = false;
        if (sharedData.userInput.state.btnCarry.pressed) {
            isPlanActive_DEPR = true;
            _action = Action.carry;
        } else if (sharedData.userInput.state.btnTuck.pressed) {
            isPlanActive_DEPR = true;
            _action = Action.tuck;
        }
    }
    
    /// <summary>
    /// Carry masks only the hand and the three arm roles, leaving the rest of the body free. Tuck
    /// masks every part except the pelvis.
    /// </summary>
    public override void DoSetAnimatorPose_DEPR(GPlanPoseMask.LimbMask[] mask, int frm) {
        if (_action == Action.carry) {
            this.animatorController.SetToCarry();
            for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++) {
                MultiBodyBodyPartMass bp = sharedData.referenceModelCompare.bodyPartMasses[i];
                if (bp.role == ReferenceBodyPartMass.Role.Hand || bp.role == ReferenceBodyPartMass.Role.Arm0FromHand || 
                    bp.role == ReferenceBodyPartMass.Role.Arm1FromHand || 
                    bp.role == ReferenceBodyPartMass.Role.Arm2FromHand) {
                    Quaternion toMatch = this.animatorController.GetComponent<PhysicsRig2AnimRigMap>().limbMappings[i].GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                    mask[i].SetMaskAndTargetRot(true, toMatch);
                }
            }
        } else if (_action == Action.tuck) {
            this.animatorController.SetToTuck();
            for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++) {
                if (sharedData.referenceModelCompare.bodyPartMasses[i].role != ReferenceBodyPartMass.Role.Pelvis) {
                    Quaternion toMatch = this.animatorController.GetComponent<PhysicsRig2AnimRigMap>().limbMappings[i].GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                    mask[i].SetMaskAndTargetRot(true, toMatch);
                }
            }
        }
    }
    
    /// <summary>
    /// Places both hand IK targets half a unit out from the head, then pins the hand effectors to
    /// them at full position weight. With forward (0,0,1) and up (0,1,0), Cross gives (-1,0,0), so
    /// the left target lands at head+(0.5,0,0.5) and the right target at head+(-0.5,0,0.5). The
    /// offset scales with the length of the forward vector, which is not normalized.
    /// </summary>
    public override void DoConfigureIK_DEPR() {
        Vector3 apparentWorldUpAgent = agent.GetCurrentBrainData(stepTracker.frameCounter).baseFrm.GetApparentGravityUpWld(stepTracker.frameCounter);
        Vector3 apparentWorldFwdAgent = agent.GetCurrentBrainData(stepTracker.frameCounter).baseFrm.GetBaseFrameForward_Wld(stepTracker.frameCounter);
        Vector3 dirRightFwd = Vector3.Cross(apparentWorldFwdAgent, apparentWorldUpAgent).normalized;
        Vector3 head = sharedData.bugController.GetHead().transform.position;
        animatorController.IKTargetLeftHand.transform.position = head + (apparentWorldFwdAgent - dirRightFwd) * 0.5f;
        animatorController.IKTargetRightHand.transform.position = head + (apparentWorldFwdAgent + dirRightFwd) * 0.5f;
        this.fullBodyIK.solver.leftHandEffector.target = animatorController.IKTargetLeftHand;
        this.fullBodyIK.solver.leftHandEffector.positionWeight = 1.0f;
        this.fullBodyIK.solver.rightHandEffector.target = animatorController.IKTargetRightHand;
        this.fullBodyIK.solver.rightHandEffector.positionWeight = 1.0f;
    }

    public override int Priority() {
        return 0;
    }

    /// <summary>
    /// The carry button is checked before the tuck button, so carry wins when both are pressed.
    /// </summary>
    public override bool DoWeWantToActivate() {
        if (sharedData.userInput.state.btnCarry.pressed) {
            Debug.LogError("TODO should check that pose is standing. Should have a single method for that.");
            _action = Action.carry;
            reasonForActivation = " Carry button was pressed and is getup.";
            return true;
        } else if (sharedData.userInput.state.btnTuck.pressed) {
            _action = Action.tuck;
            reasonForActivation = " Tuck button was pressed.";
            return true;
        } else {
            return false;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on the brain's state name: any state other than "walk" or "idle"
    /// asks for deactivation. Otherwise it returns false and leaves the reason untouched.
    /// </summary>
    public override bool DoWeWantToDeactivate(ref String reasonForDeactivation) {
        bool isGetup = agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.stateName.Equals("walk") || 
                       agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.stateName.Equals("idle");
        if (!isGetup) {
            reasonForDeactivation = "Brain state was not upright walk, run, idle.";
            return true;
        }

        return false;
    }
}

/// <summary>
/// Base for the button-driven action plans. It holds the chosen _action and the shared pose and IK
/// logic used by the _DEPR path.
/// </summary>
public abstract class GPlanActionBase : GPlanLayerBase {
    public enum Action {
        unknown,
        tuck,
        extend,
        carry,
    }

    protected Action _action;
    public GPlanActionBase(string name, 
        GPlanMixerHumanoidComplex.BodyPartLayers layer,
        HumanoidMecanimRigCharacterAnimationController animatorController,
        RootMotion.FinalIK.FullBodyBipedIK fullBodyIK,
        IAgentBrainProvider ag,
        BugCrawlerAgentSharedReferences sd, 
        LifecycleTracker st, Action act
    ) : base(name, layer, animatorController, fullBodyIK, ag, sd, st) {
        // New plans start with the active flag set.
        isPlanActive_DEPR = true;
        _action = act;
    }

    public override void CalcIsPlanActive_DEPR(int frameStamp) {
        isPlanActive_DEPR = false;
        if (sharedData.userInput.state.btnCarry.pressed) {
            isPlanActive_DEPR = true;
            _action = Action.carry;
        } else if (sharedData.userInput.state.btnTuck.pressed) {
            isPlanActive_DEPR = true;
            _action = Action.tuck;
        }
    }
    
    public override void DoSetAnimatorPose_DEPR(GPlanPoseMask.LimbMask[] mask, int frm) {
        if (_action == Action.carry) {
            this.animatorController.SetToCarry();
            for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++) {
                MultiBodyBodyPartMass bp = sharedData.referenceModelCompare.bodyPartMasses[i];
                if (bp.role == ReferenceBodyPartMass.Role.Hand || bp.role == ReferenceBodyPartMass.Role.Arm0FromHand || 
                    bp.role == ReferenceBodyPartMass.Role.Arm1FromHand || 
                    bp.role == ReferenceBodyPartMass.Role.Arm2FromHand) {
                    Quaternion toMatch = this.animatorController.GetComponent<PhysicsRig2AnimRigMap>().limbMappings[i].GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                    mask[i].SetMaskAndTargetRot(true, toMatch);
                }
            }
        } else if (_action == Action.tuck) {
            this.animatorController.SetToTuck();
            for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++) {
                if (sharedData.referenceModelCompare.bodyPartMasses[i].role != ReferenceBodyPartMass.Role.Pelvis) {
                    Quaternion toMatch = this.animatorController.GetComponent<PhysicsRig2AnimRigMap>().limbMappings[i].GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                    mask[i].SetMaskAndTargetRot(true, toMatch);
                }
            }
        }
    }
    
    public override void DoConfigureIK_DEPR() {
        Vector3 apparentWorldUpAgent = agent.GetCurrentBrainData(stepTracker.frameCounter).baseFrm.GetApparentGravityUpWld(stepTracker.frameCounter);
        Vector3 apparentWorldFwdAgent = agent.GetCurrentBrainData(stepTracker.frameCounter).baseFrm.GetBaseFrameForward_Wld(stepTracker.frameCounter);
        Vector3 dirRightFwd = Vector3.Cross(apparentWorldFwdAgent, apparentWorldUpAgent).normalized;
        Vector3 head = sharedData.bugController.GetHead().transform.position;
        animatorController.IKTargetLeftHand.transform.position = head + (apparentWorldFwdAgent - dirRightFwd) * 0.5f;
        animatorController.IKTargetRightHand.transform.position = head + (apparentWorldFwdAgent + dirRightFwd) * 0.5f;
        this.fullBodyIK.solver.leftHandEffector.target = animatorController.IKTargetLeftHand;
        this.fullBodyIK.solver.leftHandEffector.positionWeight = 1.0f;
        this.fullBodyIK.solver.rightHandEffector.target = animatorController.IKTargetRightHand;
        this.fullBodyIK.solver.rightHandEffector.positionWeight = 1.0f;
    }
}

/// <summary>
/// Drives only the arms (bothArms layer) into the carry pose.
/// </summary>
public class GPlanActionCarry : GPlanActionBase {
    public GPlanActionCarry(string name, 
            HumanoidMecanimRigCharacterAnimationController animatorController,
            RootMotion.FinalIK.FullBodyBipedIK fullBodyIK,
            IAgentBrainProvider ag,
            BugCrawlerAgentSharedReferences sd, 
            LifecycleTracker st) : base(
        name, GPlanMixerHumanoidComplex.BodyPartLayers.bothArms,
        animatorController, fullBodyIK, ag, sd, st, Action.carry) {
        isPlanActive_DEPR =true;
    }

    public override int Priority() {
        return 0;
    }

    /// <summary>
    /// Runs on each animation pass while the plan is used. Only the hand and the three arm roles
    /// get a mask and a target rotation.
    /// </summary>
    public override void StepAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm) {
        this.animatorController.SetToCarry();
        for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++) {
            MultiBodyBodyPartMass bp = sharedData.referenceModelCompare.bodyPartMasses[i];
            if (bp.role == ReferenceBodyPartMass.Role.Hand || bp.role == ReferenceBodyPartMass.Role.Arm0FromHand || 
                bp.role == ReferenceBodyPartMass.Role.Arm1FromHand || 
                bp.role == ReferenceBodyPartMass.Role.Arm2FromHand) {
                Quaternion toMatch = this.animatorController.GetComponent<PhysicsRig2AnimRigMap>().limbMappings[i].GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                mask[i].SetMaskAndTargetRot(true, toMatch);
            }
        }
    }

    /// <summary>
    /// Both conditions are needed: an upright brain state and the carry button held.
    /// </summary>
    public override bool DoWeWantToActivate() {
        bool isGetup = agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.IsUprightBrainState();
        if (isGetup && sharedData.userInput.state.btnCarry.pressed) {
            reasonForActivation = " Carry button was pressed and is getup.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only releasing the button ends the plan, so leaving the upright state while holding it keeps
    /// carry active.
    /// </summary>
    public override bool DoWeWantToDeactivate(ref String reasonForDeactivation) {
        if (!sharedData.userInput.state.btnCarry.pressed) {
            reasonForDeactivation = " Carry button was unpressed.";
            return true;
        }

        return false;
    }
}

/// <summary>
/// Full-body plan that holds the extend pose while its button is held.
/// </summary>
public class GPlanActionExtend : GPlanActionBase {
    public GPlanActionExtend(string name, 
        HumanoidMecanimRigCharacterAnimationController animatorController,
        RootMotion.FinalIK.FullBodyBipedIK fullBodyIK,
        IAgentBrainProvider ag,
        BugCrawlerAgentSharedReferences sd, 
        LifecycleTracker st
        ) : base(name, GPlanMixerHumanoidComplex.BodyPartLayers.fullBody, 
        animatorController, fullBodyIK, ag, sd, st, Action.extend) {
    }

    public override int Priority() {
        return 0;
    }

    /// <summary>
    /// The base call does nothing but keeps any base behaviour in the chain. Every part except the
    /// pelvis is masked to match the extend animation.
    /// </summary>
    public override void StepAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm) {
        base.StepAnimationPass(mask, frm);
        this.animatorController.SetToExtend();
        for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++) {
            if (sharedData.referenceModelCompare.bodyPartMasses[i].role !=
                ReferenceBodyPartMass.Role.Pelvis) {
                Quaternion toMatch = this.animatorController.GetComponent<PhysicsRig2AnimRigMap>().limbMappings[i].GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                mask[i].SetMaskAndTargetRot(true, toMatch);
            }
        }
    }

    /// <summary>
    /// Activation depends only on the extend button, with no check of brain state.
    /// </summary>
    public override bool DoWeWantToActivate() {
        // can unconditionally activate this plan.
        if (sharedData.userInput.state.btnExtend.pressed) {
            reasonForActivation = " Extend button was pressed.";
            return true;
        }
        return false;
    }

    public override bool DoWeWantToDeactivate(ref string reasonForDeactivation) {
        if (!sharedData.userInput.state.btnExtend.pressed) {
            var str = " Extend button was unpressed.";
            reasonForDeactivation = str;
            return true;
        }
        return false;
    }
}

/// <summary>
/// Full-body plan that holds the star pose while the star button is held.
/// </summary>
public class GPlanActionStar : GPlanActionBase {
    public GPlanActionStar(string name, 
        HumanoidMecanimRigCharacterAnimationController animatorController,
        RootMotion.FinalIK.FullBodyBipedIK fullBodyIK,
        IAgentBrainProvider ag,
        BugCrawlerAgentSharedReferences sd, 
        LifecycleTracker st
        ) : base(name, GPlanMixerHumanoidComplex.BodyPartLayers.fullBody, 
        animatorController, fullBodyIK, ag, sd, st, Action.extend) {
    }

    public override int Priority() {
        return 0;
    }

    /// <summary>
    /// Every part except the pelvis is masked to match the star animation pose.
    /// </summary>
    public override void StepAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm) {
        base.StepAnimationPass(mask, frm);
        this.animatorController.SetToStar();
        for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++) {
            if (sharedData.referenceModelCompare.bodyPartMasses[i].role !=
                ReferenceBodyPartMass.Role.Pelvis) {
                Quaternion toMatch = this.animatorController.GetComponent<PhysicsRig2AnimRigMap>().limbMappings[i]
                    .GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                mask[i].SetMaskAndTargetRot(true, toMatch);
            }
        }
    }

    public override bool DoWeWantToActivate() {
        // can unconditionally activate this plan.
        if (sharedData.userInput.state.btnStarPose.pressed) {
            reasonForActivation = " Star button was pressed.";
            return true;
        }
        return false;
    }

    public override bool DoWeWantToDeactivate(ref string reasonForDeactivation) {
        if (!sharedData.userInput.state.btnStarPose.pressed) {
            var str = " Star button was unpressed.";
            reasonForDeactivation = str;
            return true;
        }

        return false;
    }
}

/// <summary>
/// Full-body plan that holds the tuck pose while the tuck button is held.
/// </summary>
public class GPlanActionTuck : GPlanActionBase {
    public GPlanActionTuck(string name, 
        HumanoidMecanimRigCharacterAnimationController animatorController,
        RootMotion.FinalIK.FullBodyBipedIK fullBodyIK,
        IAgentBrainProvider ag,
        BugCrawlerAgentSharedReferences sd, 
        LifecycleTracker st
        ) : base(name, GPlanMixerHumanoidComplex.BodyPartLayers.fullBody, 
        animatorController, fullBodyIK, ag, sd, st, Action.tuck) {
        _action = Action.tuck;
    }

    public override int Priority() {
        return 0;
    }

    /// <summary>
    /// Every part except the pelvis is masked to match the tuck animation pose.
    /// </summary>
    public override void StepAnimationPass(GPlanPoseMask.LimbMask[] mask, int frm) {
        base.StepAnimationPass(mask, frm);
        this.animatorController.SetToTuck();
        for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++) {
            if (sharedData.referenceModelCompare.bodyPartMasses[i].role !=
                ReferenceBodyPartMass.Role.Pelvis) {
                Quaternion toMatch = this.animatorController.GetComponent<PhysicsRig2AnimRigMap>().limbMappings[i]
                    .GetPhysicsBodyLocalRotationThatMatchesAnimBody();
                mask[i].SetMaskAndTargetRot(true, toMatch);
            }
        }
    }

    public override bool DoWeWantToActivate() {
        if (sharedData.userInput.state.btnTuck.pressed) {
            reasonForActivation = " Tuck button was pressed.";
            return true;
        }
        return false;
    }

    public override bool DoWeWantToDeactivate(ref string reasonForDeactivation) {
        if (!sharedData.userInput.state.btnTuck.pressed) {
            var str = " Tuck button was unpressed.";
            reasonForDeactivation = str;
            return true;
        }
        return false;
    }
}

/// <summary>
/// Hip-layer plan that runs an AirbourneStabilizer only while the current brain is in the airborne
/// phase of a jump. Priority is 1000, against 0 for every action plan in this file.
/// </summary>
public class GPlanAirbourneStabilizer : GPlanLayerBase {
    private AirbourneStabilizer airbourneStabilizer;
    private ConfigurationConfigurableJoint skyhookJointConfig;

    public GPlanAirbourneStabilizer(string name, 
        HumanoidMecanimRigCharacterAnimationController animatorController,
        RootMotion.FinalIK.FullBodyBipedIK fullBodyIK,
        IAgentBrainProvider ag,
        BugCrawlerAgentSharedReferences sd, 
        LifecycleTracker st
        ) : base(name, GPlanMixerHumanoidComplex.BodyPartLayers.hipsSkyhook, 
        animatorController, fullBodyIK, ag, sd, st) {
        // Scans every brain. The last one whose state is "jump" and which is a jumping brain
        // supplies the skyhook joint config; if none matches, the config stays null.
        ConfigurationConfigurableJoint jointConfig = null;
        for (int i = 0; i < ag.GetAllBrains().Length; i++) {
            if (ag.GetAllBrains()[i].brainConfig.stateName.Equals("jump") &&
                ag.GetAllBrains()[i].brainConfig.jumpData.isJumpingBrain) {
                jointConfig = ag.GetAllBrains()[i].brainConfig.jumpData.configJointAirbourneStabilizer.configJointConfig;
            }
        }
        skyhookJointConfig = jointConfig;
        airbourneStabilizer = new AirbourneStabilizer();
    }

    void _DeactivatePlan() {
        airbourneStabilizer.Disconnect();
    }

    /// <summary>
    /// Initializes the stabilizer only when a config exists and the agent is already airborne in a
    /// jump. Because &amp;&amp; short-circuits, the cast runs only for a "jump" brain; it throws
    /// InvalidCastException if that brain's collector is another type.
    /// </summary>
    void _OnActivateFirstFrameSetup() {
        if (skyhookJointConfig != null) {
            bool isState = agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.stateName.Equals("jump") && 
                           ((ObservationCollectorJumpImpl)agent.GetCurrentBrainData(
                               stepTracker.frameCounter).observationCollector).jumpState ==
                           ObservationCollectorJumpImpl.JumpState.inJumpAirbourne;
            if (isState) {
                airbourneStabilizer.Initialize(
                    this.sharedData, this.stepTracker, 
                    animatorController.hipSkyhookTarget,
                    this.skyhookJointConfig, 
                    agent.GetCurrentBrainData(stepTracker.frameCounter)
                );
                airbourneStabilizer.UpdateSkyHookStabilizer(isState);
            }
        }
    }
    
    public override void DoSetAnimatorPose_DEPR(GPlanPoseMask.LimbMask[] mask, int frm) {
    }

    public override void DoConfigureIK_DEPR() {
        return;
    }

    /// <summary>
    /// Passes the current airborne flag to the stabilizer on every IK pass.
    /// </summary>
    public override void StepIKPass(GPlanPoseMask.LimbMask[] mask, int frm) {
        bool isState = agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.stateName.Equals("jump") && 
                       ((ObservationCollectorJumpImpl)agent.GetCurrentBrainData(stepTracker.frameCounter).observationCollector).jumpState ==
                       ObservationCollectorJumpImpl.JumpState.inJumpAirbourne;
        airbourneStabilizer.UpdateSkyHookStabilizer(isState);
    }

    public override int Priority() {
        return 1000;
    }

    public override bool DoWeWantToActivate() {
        bool isState = false;
        if (agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.stateName.Equals("jump") && 
            ((ObservationCollectorJumpImpl)agent.GetCurrentBrainData(stepTracker.frameCounter).observationCollector).jumpState ==
            ObservationCollectorJumpImpl.JumpState.inJumpAirbourne) {
            isState = true;
        }

        if (isState) {
            reasonForActivation = "jump became airbourne.";
            return true;
        } else {
            return false;
        }
    }

    /// <summary>
    /// This is the exact complement of DoWeWantToActivate, so the plan wants to stay active exactly
    /// while a jump brain is airborne.
    /// </summary>
    public override bool DoWeWantToDeactivate(ref string reasonForDeactivation) {
        bool isState = false;
        if (agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.stateName.Equals("jump") && 
            ((ObservationCollectorJumpImpl)agent.GetCurrentBrainData(stepTracker.frameCounter).observationCollector).jumpState ==
            ObservationCollectorJumpImpl.JumpState.inJumpAirbourne) {
            isState = true;
        }

        if (isState) {
            return false;
        } else {
            reasonForDeactivation = "not airbourne anymore.";
            return true;
        }
    }

    /// <summary>
    /// Clears the flag first, then disconnects the stabilizer.
    /// </summary>
    public override void Deactivate() {
        base.Deactivate();
        _DeactivatePlan();
    }

    /// <summary>
    /// Sets the flag first, then runs the first-frame stabilizer setup.
    /// </summary>
    public override void Activate(IGPlan prevPlan) {
        base.Activate(prevPlan);
        _OnActivateFirstFrameSetup();
    }

    public override void OnDrawGizmos() {
        airbourneStabilizer.DoDrawGizmos();
    }
}
