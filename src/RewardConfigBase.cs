using UnityEngine;

/// <summary>
/// Base config that copies episode limits and the goal chooser onto the rewarder; subclasses call
/// base first.
/// </summary>
public class RewardConfigBase : MonoBehaviour
{

    public float bonusRewardForReachingEnd = 5f;
    public float extraExtendedTimeAtEnd = 0;
    public int maxSteps = 300;

    /// <summary>
    /// Tell the system that the Goal clip is always supposed to be the closest. If true, the onExitGroundMaskValue is set to zero for the whole episode after
    /// an exit is detected
    /// </summary>
    public bool forceMaxRewardClipSameAsGoal = false;
    public RandomGoalPoseChooser randomGoalPoseChooser;
	public virtual void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs)
	{		
	}

	public virtual void ConfigureRewarder(RewarderSimpleComponent rw)
    {
        rw.bonusRewardForReachingEnd = this.bonusRewardForReachingEnd;
        rw.extraExtendedTimeAtEnd = this.extraExtendedTimeAtEnd;
        rw.randomGoalPoseChooser = this.randomGoalPoseChooser;
        // Sets the agent's own step limit, so it also affects how long episodes last outside
        // reward code.
        rw.agent.agentParameters.maxStep = this.maxSteps;
        rw.forceMaxRewardClipSameAsGoal = this.forceMaxRewardClipSameAsGoal;
    }
}

public class RewardConfigBaseWalk : RewardConfigBase
{
	public override void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs)
	{
		base.Validate(cs, rs);
	}

	public override void ConfigureRewarder(RewarderSimpleComponent rw)
    {
        base.ConfigureRewarder(rw);
    }
}

public class RewardConfigBaseGetup: RewardConfigBase
{
	public override void Validate(RewarderSimpleComponent.CiriculumStage cs, RewarderSimpleComponent rs)
	{
		base.Validate(cs, rs);
	}

	public override void ConfigureRewarder(RewarderSimpleComponent rw)
    {		
		base.ConfigureRewarder(rw);
    }
}
