/*
 * Mixer with no plans: it only passes the brain's output to the physics joints when the agent
 * allows it, and its other steps do nothing.
 */
using UnityEngine;
using RootMotion.FinalIK;
public class GPlanMixerSimple : GPlanMixer
{
    public GPlanMixerSimple(IAgentBrainProvider ag, BugCrawlerAgentSharedReferences sd, LifecycleTracker st)
    {        
        this.agent = ag;
        this.sharedData = sd;
        this.stepTracker = st;        
    }

    public override void ComposeMotion()
    {

    }

    public override void ForceDeactivateAllPlans()
    {
    }

    public override void ApplyTargetRotsAndStrengthsToJoints()
    {
        if (agent.shouldAutoApplyBrainOutputToPhysicsRig())
        {
            agent.ApplyTargetRotsAndStrengthsToJoints();
        }        
    }

   public override void OnDrawGizmos()
    {

    }

}
