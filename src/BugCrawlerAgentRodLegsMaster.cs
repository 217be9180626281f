/*
 * Turns each decision's network output into a force and a torque target for every rod leg, kept in
 * the base frame of the active brain. `_AgentAction` refreshes the brain's value estimate, wraps
 * the target parsing between the rewarder's `PreAgentAction` and its reward and `PostAgentAction`
 * calls, then advances the decision timer. Each `RodLegAgent` gets its leg index in
 * `InitializeAgent` and later reads its targets back through
 * `GetRawNNOutForceAndTorqueForLeg_wld`, which maps them into world space.
 */
using System;
using UnityEngine;

/// <summary>
/// As oppposed to arcade physiscs where the hip moves with no reaction torque
/// and the legs are controlled legs often ignore the reaction forces these rods 
/// do not ignore reaction torques.
/// 
/// This version controls the rod accelerations in forces and torques instead on target rotations and velocities.
/// </summary>
public class BugCrawlerAgentRodLegsMaster : BugCrawlerAgent
{
    [Serializable]
    public struct TargetForceAndTorqueForLeg
    {
        public Vector3 forceRawNNOutput_baseFrm;
        public Vector3 torqueRawNNOutput_baseFrm;
    }


    /// <summary>
    /// Frame counter value at which `targetsForLegs` was last filled from a new decision.
    /// </summary>
    int frameStampGotTargetsForLegs = 0;
    /// <summary>
    /// One entry per leg, in the order of `bugController.legs`, so the index handed to each
    /// `RodLegAgent` selects its entry here.
    /// </summary>
    public TargetForceAndTorqueForLeg[] targetsForLegs;

    public bool isDone = false;

    public float forceScale = 1000;
    public float torqueScale = 10000;






    public override void InitializeAgent()
    {
        Debug.LogError("TODO need to apply target rotations to the torso body parts.");
        
        // Runs the base initialisation first, since `data.bugController` is read below to size the
        // targets array.
        base.InitializeAgent();

        if(GetComponent<GiantBugRodLegsPhysicsRigController>())
        {
            GetComponent<GiantBugRodLegsPhysicsRigController>().Init();
        }

        targetsForLegs = new TargetForceAndTorqueForLeg[data.bugController.legs.Length];
        for (int i = 0; i < data.bugController.legs.Length; i++)
        {
            // Each leg learns its own index only after `targetsForLegs` exists, so it can read its
            // slot later.
            data.bugController.legs[i].GetComponent<RodLegAgent>().InitAfterMaster(i);
        }
    }

    protected override void _AgentAction(float[] vectorAction, string textAction)
    {
        data.dbg_AgentActionCount++;
        currentBrainData.SetValueEstimate(GetValueEstimate(), stepTracker.frameCounter);


        if (currentBrainData.rewardComponent != null)
            currentBrainData.rewardComponent.PreAgentAction();


        data.jdController.GetCurrentJointForces();

        // Targets change only on new decision steps; on the steps in between, the previous targets
        // stay in place.
        if (isNewDecisionStep)
        {
            int idx = 0;
            // Reads the action vector in blocks of six per leg: force x, y, z, then torque x, y,
            // z. For example, `vectorAction[6..11]` fills leg 1. The length must be a multiple of
            // six and no larger than six times the leg count.
            for (int i = 0; i < vectorAction.Length;)
            {
                targetsForLegs[idx].forceRawNNOutput_baseFrm.x = vectorAction[i+0];
                targetsForLegs[idx].forceRawNNOutput_baseFrm.y = vectorAction[i+1];
                targetsForLegs[idx].forceRawNNOutput_baseFrm.z = vectorAction[i+2];

                targetsForLegs[idx].torqueRawNNOutput_baseFrm.x = vectorAction[i+3];
                targetsForLegs[idx].torqueRawNNOutput_baseFrm.y = vectorAction[i+4];
                targetsForLegs[idx].torqueRawNNOutput_baseFrm.z = vectorAction[i+5];
                idx++;                i+= 6;
            }
            frameStampGotTargetsForLegs = stepTracker.frameCounter;
        }


        if (currentBrainData.rewardComponent != null)
        {
            currentBrainData.rewardComponent.CalculateAndApplyRewardToAgent();

            currentBrainData.rewardComponent.PostAgentAction();
        }

        IncrementDecisionTimer();
    }

    /// <summary>
    /// Rotates the stored base-frame vectors into world directions with the current brain's base
    /// frame at `frm`. The returned struct still holds the raw base-frame values.
    /// </summary>
    public TargetForceAndTorqueForLeg GetRawNNOutForceAndTorqueForLeg_wld(int legIdx, out Vector3 targetForce_wld, out Vector3 targetTorque_wld, int frm)
    {
        targetForce_wld = currentBrainData.baseFrm.TrnsBaseFrmDir2WldDir(targetsForLegs[legIdx].forceRawNNOutput_baseFrm, frm);
        targetTorque_wld = currentBrainData.baseFrm.TrnsBaseFrmDir2WldDir(targetsForLegs[legIdx].torqueRawNNOutput_baseFrm, frm);
        return targetsForLegs[legIdx];
    }

}
