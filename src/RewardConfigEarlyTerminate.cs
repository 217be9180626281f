/*
 * Holds one stage's early-termination settings and copies them onto a rewarder. ConfigureRewarder
 * writes the pose and effector thresholds, the delay and the three enable flags into the
 * rewarder's own fields. It then passes the wrong-direction delay to a CustomEarlyTerm_Walk
 * component when one sits on the rewarder's object.
 */
using UnityEngine;

/// <summary>
/// Reward Config holds a group of clips that are going to be sampled as reference motions
/// </summary>
public class RewardConfigEarlyTerminate : MonoBehaviour
{   
    /// <summary>
    /// Defining The Early termination properties
    /// </summary>
    public float BadPoseEarlyTermDelay;
    /// <summary>
    /// Both thresholds default to -1 and are copied unchanged by ConfigureRewarder.
    /// </summary>
    public float earlyTerminationPose = -1f;
    public float earlyTerminationEffector = -1f;
    public float wrongDirEarlyEermTimeDelay_sec = 0.75f;    

    public bool BadPoseEarlyTermPoseEnabled = true;
    public bool BadPoseEarlyTermEffectorEnabled = true;
    public bool BadPoseEarlyTermCOMEnabled = true;

    public void Validate(PoseRewardsExpConstants pc, RewarderSimpleComponent rw)
	{
        if(
            (wrongDirEarlyEermTimeDelay_sec != 0.75f) && (wrongDirEarlyEermTimeDelay_sec != 0)
            )
		{
            var ec = rw.GetComponent<CustomEarlyTerm_Walk>();
		}
	}

    public virtual void ConfigureRewarder(RewarderSimpleComponent rw)
    {
        rw.earlyTerminationEffector = earlyTerminationEffector;
        rw.earlyTerminationPose = earlyTerminationPose;

        rw.BadPoseEarlyTermCOMEnabled = BadPoseEarlyTermCOMEnabled;
        rw.BadPoseEarlyTermDelay = BadPoseEarlyTermDelay;
        rw.BadPoseEarlyTermEffectorEnabled = BadPoseEarlyTermEffectorEnabled;
        rw.BadPoseEarlyTermPoseEnabled = BadPoseEarlyTermPoseEnabled;

        // The wrong-direction delay reaches only a CustomEarlyTerm_Walk on the rewarder's own
        // object; without one, the value is dropped silently.
        var ec = rw.GetComponent<CustomEarlyTerm_Walk>();
        if (ec != null)
        {
            ec.wrongDirEarlyEermTimeDelay_sec = wrongDirEarlyEermTimeDelay_sec;
        }
    }
}
