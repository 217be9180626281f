/*
 * Moves the character's hips toward a point on the ground with a spring joint when a forced getup
 * is requested during the "getup" brain state. On activation, the hip target position is stored in
 * the ground object's local space, and the joint is configured and connected to the hips
 * rigidbody. Each IK pass then eases the joint toward that point, so the target follows the ground
 * if it moves. The plan releases the joint once the brain has been out of "getup" for long enough.
 */
using UnityEngine;
using RootMotion.FinalIK;

public class GPlanEmergencyGetup : GPlanLayerBase
{

    ConfigurationConfigurableJoint jointConfigEmergencyGetup;
    ConfgJointWrapper skyhookJoint;
    float deactivateCountdownTimer;
    Transform hipTargetTransform;
    Transform groundCollider;
    Vector3 targetPositionOnGroundCollider_local;
    public GPlanEmergencyGetup(string name, 
               HumanoidMecanimRigCharacterAnimationController animatorController, FullBodyBipedIK fullBodyIK, IAgentBrainProvider ag,
               BugCrawlerAgentSharedReferences sd, LifecycleTracker st
    ) : base(name, GPlanMixerHumanoidComplex.BodyPartLayers.hipsSkyhook, animatorController, fullBodyIK, ag, sd, st)
    {
        // Stays null when no brain has the "getup" state; if several do, the last match is used.
        ConfigurationConfigurableJoint cchj = null;
        var brains = ag.GetAllBrains();
        for(int i=0;i< brains.Length; i++)
        {
            if (brains[i].brainConfig.stateName.Equals("getup"))
            {
                cchj = brains[i].brainConfig.configJointEmergencyGetupConfig.configJointConfig;
            }
        }
        skyhookJoint = animatorController.hipSkyhookTarget;
        jointConfigEmergencyGetup = cchj;
    }

    void _DeactivatePlan()
    {
        // Releases the hips so they are no longer pulled toward the ground point.
        skyhookJoint.Disconnect();
    }
    void _OnActivateFirstFrameSetup()
    {
        hipTargetTransform = animatorController.hipsTP_offset;
        var bd = agent.GetCurrentBrainData(stepTracker.frameCounter);
        var bf = bd.GetBaseFrame(stepTracker.frameCounter);
        groundCollider = bf.GetBestGroundTransform(stepTracker.frameCounter);
        // Storing the point in ground-local space lets TransformPoint later recover it in world
        // space even after the ground object has moved or rotated.
        targetPositionOnGroundCollider_local = groundCollider.transform.InverseTransformPoint(hipTargetTransform.position);
        
        skyhookJoint.ApplyJointConfiguration(jointConfigEmergencyGetup);
        skyhookJoint.AlignMeWithConnectedBodyAndConnect(Vector3.zero, Quaternion.identity, sharedData.bugController.hips.myRigidbody,this);
    }
    public override void DoConfigureIK_DEPR()
    {
        
    }
    public override void DoSetAnimatorPose_DEPR(GPlanPoseMask.LimbMask[] mask, int frm)
    {
    }

    public override void StepIKPass(GPlanPoseMask.LimbMask[] mask, int frm)
    {
        animatorController.SetToFullBodyIdlePose();
        // Index 0 of the limb mappings is treated as the hips here, matching mask[0] below.
        limbMap.limbMappings[0].animBone.position = groundCollider.transform.TransformPoint(targetPositionOnGroundCollider_local);

        // Moves 10% of the remaining gap each pass, so it eases in: a 1 m gap becomes 0.9 m after
        // one pass and about 0.35 m after ten.
        var p = Vector3.Lerp(skyhookJoint.transform.position, groundCollider.transform.TransformPoint(targetPositionOnGroundCollider_local), 0.1f);
        var r = Quaternion.Slerp(skyhookJoint.transform.rotation, hipTargetTransform.rotation, 0.1f);
        skyhookJoint.PositionAndOrient(p,r,this);
        
        GPlanPoseMask.LimbMask hips = mask[0];
        // Marks the hips as used. ApplyTargetRotsAndStrengthsToJoints starts at index 1, so this
        // entry is not driven there; the skyhook joint moves the hips instead.
        hips.SetMaskAndTargetRot(true, Quaternion.identity);
        
    }

    public override int Priority()
    {
        // Priorities are compared only among plans on the same layer, so this value outranks other
        // hipsSkyhook plans only.
        return 1000;
    }
    public override bool DoWeWantToActivate()
    {
        var b = agent.GetCurrentBrainData(stepTracker.frameCounter);
        if (b.brainConfig.stateName.Equals("getup") && sharedData.userInput.state.btnForceEmergencyGetup.pressed)
        {
            reasonForActivation = "force emergencyGetup was pressed and brainState is getup.";
            return true;
        }
        return false;
    }

    public override bool DoWeWantToDeactivate( ref string reasonForDeactivation)
    {
        var b = agent.GetCurrentBrainData(stepTracker.frameCounter);
        if (!b.brainConfig.stateName.Equals("getup"))
        {
            // The timer is reset only in Activate, so time spent outside "getup" keeps adding up
            // across gaps. At a 0.02 s fixed step, 0.75 s is exceeded on the 38th step (0.76 s).
            deactivateCountdownTimer += Time.fixedDeltaTime;
            if (deactivateCountdownTimer > 0.75f)
            {
                reasonForDeactivation = "deativation timer expired and brainstate is not getup.";
                return true;
            }
        }        
        return false;
    }
    public override void Deactivate()
    {
        base.Deactivate();
        _DeactivatePlan();
        
    }
    public override void Activate(IGPlan prevPlan)
    {
        base.Activate(prevPlan);
        deactivateCountdownTimer = 0;
        // Consumes the button press so that one press triggers only one activation.
        sharedData.userInput.state.ConsumeForcedGetup();
        _OnActivateFirstFrameSetup();        
    }
    public override  void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        // groundCollider is assigned only on activation, so this draws the target only after the
        // plan has been activated.
        Gizmos.DrawSphere(groundCollider.transform.TransformPoint(targetPositionOnGroundCollider_local),0.25f);
    }
}
