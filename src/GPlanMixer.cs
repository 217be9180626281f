/*
 * Base for the mixers that turn the active plans into joint targets each step, holding the shared
 * agent, rig, IK and limb-map references that subclasses fill in.
 */
using UnityEngine;
using RootMotion.FinalIK;

public abstract class GPlanMixer 
{
    public  IAgentBrainProvider agent;
    public  BugCrawlerAgentSharedReferences sharedData;
    public  LifecycleTracker stepTracker;
    public HumanoidMecanimRigCharacterAnimationController animatorController;
    public FullBodyBipedIK fullBodyIK;
    public PhysicsRig2AnimRigMap limbMap;    
   
    public abstract void ComposeMotion();
    public abstract void ForceDeactivateAllPlans();
    public abstract void ApplyTargetRotsAndStrengthsToJoints();
    public abstract void OnDrawGizmos();
    
}
