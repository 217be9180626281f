/*
 * Keeps the head's body part marked as plan-driven while the brain is in the "walk" or "idle"
 * state. The head limb is found once, at construction. Its activation and deactivation checks are
 * exact complements, so the plan stays active exactly while the state is one of those two. Each IK
 * pass works out the base frame's forward and up directions relative to the head's parent bone. It
 * marks the head mask entry as used, with an identity local target.
 */
using UnityEngine;
using RootMotion.FinalIK;


public class GPlanLook : GPlanLayerBase
{
    PhysicsRig2AnimRigMap.LimbMapping head;
    int headBodyPartIdx = -1;
    public GPlanLook(string name, 
           HumanoidMecanimRigCharacterAnimationController animatorController, FullBodyBipedIK fullBodyIK, IAgentBrainProvider ag,
           BugCrawlerAgentSharedReferences sd, LifecycleTracker st
        ) : base(name, GPlanMixerHumanoidComplex.BodyPartLayers.head, animatorController, fullBodyIK, ag, sd, st)
    {
        var limbMap = animatorController.GetComponent<PhysicsRig2AnimRigMap>();
        // Assumes bodyPartMasses and limbMappings share indices. If several parts have the Head
        // role the last one wins; if none has it, headBodyPartIdx stays -1.
        for (int i = 0; i < sharedData.referenceModelCompare.bodyPartMasses.Length; i++)
        {
            if (sharedData.referenceModelCompare.bodyPartMasses[i].role == ReferenceBodyPartMass.Role.Head)
            {            
                head = limbMap.limbMappings[i];
                headBodyPartIdx = i;
            }
        }
    }


    public override void CalcIsPlanActive_DEPR(int frameStamp)
    {
        base.CalcIsPlanActive_DEPR(frameStamp);
        isPlanActive_DEPR = 
            agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.stateName.Equals("walk") || 
            agent.GetCurrentBrainData(stepTracker.frameCounter).brainConfig.stateName.Equals("idle");
    }

    public override void DoSetAnimatorPose_DEPR(GPlanPoseMask.LimbMask[] mask , int frm)
    {
        Transform headParent = head.physicsBoneParent.transform;
        // The rotations below use the base frame's world axes, converted into the head parent's
        // local space by the inverse parent rotation.
        Vector3 headForward = agent.GetCurrentBrainData(stepTracker.frameCounter).GetBaseFrame(frm).GetBaseFrameForward_Wld(frm);
        Vector3 headUp = agent.GetCurrentBrainData(stepTracker.frameCounter).GetBaseFrame(frm).GetBaseFrameUp_Wld(frm);
        Quaternion invRot = Quaternion.Inverse(headParent.rotation);        
        var localZ = invRot * headForward;
        var localY = invRot * headUp;

        // LookRotation builds a rotation from the local forward and up axes, and it is then
        // composed with the head bone's default local rotation.
        Quaternion normalPose_inWorld = Quaternion.LookRotation(localZ.normalized, localY.normalized) * head.physicsBoneDefaultLocalRot;

        GPlanPoseMask.LimbMask headMask = mask[headBodyPartIdx];
        headMask.SetMaskAndTargetRot(true, Quaternion.identity);

    }

    public override void DoConfigureIK_DEPR()
    {

    }

    public override void StepIKPass(GPlanPoseMask.LimbMask[] mask, int frm)
    {
        Transform headParent = head.physicsBoneParent.transform;
        Vector3 headForward = agent.GetCurrentBrainData(stepTracker.frameCounter).GetBaseFrame(frm).GetBaseFrameForward_Wld(frm);
        Vector3 headUp = agent.GetCurrentBrainData(stepTracker.frameCounter).GetBaseFrame(frm).GetBaseFrameUp_Wld(frm);
        // Multiplying by the inverse of the parent's rotation turns world directions into the
        // parent's local frame.
        Quaternion invRot = Quaternion.Inverse(headParent.rotation);
        var localZ = invRot * headForward;
        var localY = invRot * headUp;
        Quaternion normalPose_inWorld = Quaternion.LookRotation(localZ.normalized, localY.normalized) * head.physicsBoneDefaultLocalRot;
        GPlanPoseMask.LimbMask headMask = mask[headBodyPartIdx];
        // Marks the head as used with an identity local rotation, which
        // ApplyTargetRotsAndStrengthsToJoints then drives the head joint toward.
        headMask.SetMaskAndTargetRot(true, Quaternion.identity);
    }

    public override int Priority()
    {
        // Lowest priority, so any other plan on the head layer that wants activation takes
        // precedence.
        return 0;
    }

    public override bool DoWeWantToActivate()
    {
        var b = agent.GetCurrentBrainData(stepTracker.frameCounter);
        if (b.brainConfig.stateName.Equals("walk") || b.brainConfig.stateName.Equals("idle") )
        {
            reasonForActivation = "Brain state was upright walk, run, idle.";
            return true;
        }
        return false;
    }

    public override bool DoWeWantToDeactivate( ref string reasonForDeactivation)
    {
        var b = agent.GetCurrentBrainData(stepTracker.frameCounter);
        if (!(b.brainConfig.stateName.Equals("walk") || b.brainConfig.stateName.Equals("idle")))
        {
            reasonForDeactivation = "Brain state was not upright walk, run, idle.";
            return true;
        }

        return false;
    }

   
}
