/*
 * Makes the rig wait while a WaitToStartAgent is still running, and reports the one frame on which
 * that waiting state flips. CheckWaitForRigReady must be called every frame for the flip to be
 * caught. ResetWaitForRigReady resets the start agent and clears the recorded frame.
 */
using UnityEngine;

public class WaitForStartOtherBrain : RewarderSimpleComponent.WaitForRigReady
{
    private WaitToStartAgent startAgent;

    private bool lastisWaitForRigReady;
    private int frameSwitched;

    public WaitForStartOtherBrain(WaitToStartAgent startAgent)
    {
        this.startAgent = startAgent;
    }

    public override bool isWaitForRigReady => !startAgent.HasCompleted();

    public override bool DidWaitForStartBrainLoseControlThisFrame(int frm)
    {
        if (frm == frameSwitched)
            return true;

        return false;
    }

    public override void ResetWaitForRigReady()
    {
        startAgent.OtherAgentReset();

        lastisWaitForRigReady = !startAgent.HasCompleted();
        // Stays -1 until CheckWaitForRigReady records a change.
        frameSwitched = -1;
    }

    public override bool CheckWaitForRigReady(int frm)
    {
        var newV = !startAgent.HasCompleted();
        // A change in either direction stores the frame.
        if (lastisWaitForRigReady != newV)
        {
            frameSwitched = frm;
        }

        lastisWaitForRigReady = newV;

        return !startAgent.HasCompleted();
    }

    public override bool WaitForStartBrainHasControl()
    {
        return !startAgent.HasCompleted();
    }

    public override void OnAgentDone()
    {
        base.OnAgentDone();
        // Asks the start agent to reset once the base done handling has run.
        startAgent.TriggerAgentReset();
    }

    public override void OnChooseRandomClip(ReferenceAnimatorSampler refSamp, BugAgentGoals.GoalData goalData)
    {
        // The start clip settings come from the sampler's GameObject.
        var rewarderWalkMetaSample = refSamp.GetComponent<RewarderWalkMetaStartBrainClip>();

        startAgent.OnChooseRandomClip(rewarderWalkMetaSample, goalData);
    }
}
