/*
 * Ends the agent's episode early when pose tracking goes bad, checked once per fixed step. Init
 * must run first; a null rewarder sets disableMe and turns the check off. Each step it uses the
 * clip with the highest reward. After a delay, it ends the episode if the pose or effector reward
 * is under its threshold and still dropping. It also ends the episode if the center-of-mass height
 * difference falls below comHeightMinTolerance. OnReset clears the timer and the stored rewards.
 */
using UnityEngine;


public class CustomEarlyTerminateIfBadPose : MonoBehaviour, ICustomAgentScript
{
    /// <summary>
    /// Reward from the previous step; NaN means no step has run since Init or OnReset.
    /// </summary>
    public float poseLastFrameReward;

    public float effectorLastFrameReward;

    public bool disableMe;

    [HideInInspector]
    public RewarderSimpleComponent rewarder;

    public float timer;

    public bool rigSettled;

    /// <summary>
    /// With -0.5, the compared model's center of mass may sit up to 0.5 units below the clip's
    /// before the episode ends.
    /// </summary>
    public float comHeightMinTolerance = -.50f;

    bool _initialized = false;

    public void Init(RewarderSimpleComponent r)
    {
        _initialized = true;
        rewarder = r;

        if (rewarder == null)
        {
            disableMe = true;
        }

        poseLastFrameReward = float.NaN;
        effectorLastFrameReward = float.NaN;
    }

    public void OnFixedUpdate()
    {
        if (disableMe)
            return;

        if (rewarder.waitForRigReady.isWaitForRigReady)
        {
            //if we are sure the character is inactive and waiting in an ideal pose at start of an epsiode,
            //do this check, otherwise we will very likely terminate
            return;
        }


        var cba = rewarder.agent;
        timer += Time.fixedDeltaTime;

        var refModel = rewarder.agent.data.referenceModelCompare;

        ReferenceAnimatorSampler rasCu = rewarder.GetClipWithMaxReward();

        var poseThresholdEarlyTermination = rewarder.earlyTerminationPose;
        var effectorThresholdEarlyTermination = rewarder.earlyTerminationEffector;

        var comVerticalDistanceFromRef = refModel.GetCenterOfMassPos_wldFrm(cba.stepTracker.frameCounter).y - rasCu.centerOfMass_wldFrm.y;

        var poseRewardThisFrame = rasCu.rewardData.poseReward01;
        var effectorRewardThisFrame = rasCu.rewardData.effectorReward01;

        // On the first step, last is set equal to current, so the "still dropping" test cannot
        // pass on that step.
        if (float.IsNaN(poseLastFrameReward))
        {
            poseLastFrameReward = poseRewardThisFrame;
        }

        if (float.IsNaN(effectorLastFrameReward))
        {
            effectorLastFrameReward = effectorRewardThisFrame;
        }


        // The delay gates only the pose and effector tests; the center-of-mass test below runs
        // from the first step.
        if (timer > rewarder.BadPoseEarlyTermDelay)
        {
            // Example: threshold 0.3 and last 0.28 with this 0.25 ends the episode; this 0.29 is
            // rising, so it does not.
            if ((rewarder.BadPoseEarlyTermPoseEnabled && poseRewardThisFrame < poseThresholdEarlyTermination && poseRewardThisFrame < poseLastFrameReward)
                || (rewarder.BadPoseEarlyTermEffectorEnabled && effectorRewardThisFrame < effectorThresholdEarlyTermination && effectorRewardThisFrame < effectorLastFrameReward))
            {
                var reason = "";

                if (rewarder.BadPoseEarlyTermPoseEnabled && poseRewardThisFrame < poseThresholdEarlyTermination)
                {
                    reason = "poseToleranceEarlyTermination ";
                }

                // When both tests fail, the effector reason overwrites the pose reason.
                if (rewarder.BadPoseEarlyTermEffectorEnabled && effectorRewardThisFrame < effectorThresholdEarlyTermination)
                {
                    reason = "effectorToleranceEarlyTermination";
                }

                cba.DoneWithReason(reason);
            }
        }

        // This test is independent of the one above and can also call DoneWithReason in the same
        // step.
        if (rewarder.BadPoseEarlyTermCOMEnabled && comVerticalDistanceFromRef < comHeightMinTolerance)
        {
            var reason = "comHeightMinToleranceEarlyTermination";
            cba.DoneWithReason(reason);
        }


        // Stored on every step, including during the delay, so the drop test always compares
        // against the step just before.
        poseLastFrameReward = poseRewardThisFrame;
        effectorLastFrameReward = effectorRewardThisFrame;
    }


    public void OnReset()
    {
        timer = 0f;
        poseLastFrameReward = float.NaN;
        effectorLastFrameReward = float.NaN;
    }
}
