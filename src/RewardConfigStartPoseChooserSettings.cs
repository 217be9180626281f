/*
 * Copies start-pose settings onto the rewarder's RandomStartPoseChooser in ConfigureRewarder: the
 * flag that forces the goal clip, the random start-velocity switch and its top speed, and the
 * linear and angular speed multipliers.
 */
using UnityEngine;

public class RewardConfigStartPoseChooserSettings : MonoBehaviour
{
    /// <summary>
    /// Upper bound of the random start speed; it matters only when addRadomVelocityToStartRig is
    /// set.
    /// </summary>
    public float maxRandomStartPoseSpeed = 5;
    public float speedMultiplier = 1;
    public float speedMultiplierAV = 1;

    /// <summary>
    /// This is for playback, the clips has no rigidbody, the traning has
    /// </summary>
    public bool forceChooseGoalClip;	
    public bool addRadomVelocityToStartRig;

    public virtual void Validate()
	{
	}

    public virtual void ConfigureRewarder(RewarderSimpleComponent rw)
    {
        var csc = rw.randomStartPoseChooser;
        csc.forceChooseGoalClip = this.forceChooseGoalClip;
        csc.addRadomVelocityToStartRig = this.addRadomVelocityToStartRig;
        csc.maxRandomStartPoseSpeed = this.maxRandomStartPoseSpeed;
        csc.speedMultiplier = this.speedMultiplier;
        csc.speedMultiplierAV = this.speedMultiplierAV;
    }
}
