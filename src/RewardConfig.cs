using UnityEngine;

/// <summary>
/// Reward Config holds a group of clips that are going to be sampled as reference motions
/// </summary>
public class RewardConfig : MonoBehaviour
{
    [Multiline]
    public string notes;

    [Header("===== Clips For Adding =======")]
    public ClipsForAdding clipsForAdding;

    [Header("===== Set Symetry Role On All Clips =====")]
    [Multiline(10)]
    public string copySymetryRoleInstructions = "Go into prefab mode for training prefab. Add an instance of RefAnimSampler prefab with good symetry role set. Assign to this compoment. Run command, remember to delete extra prefab ianstanc.";
    public ReferenceAnimatorSampler sourceRefSampToCopySymetryRoleFrom;

    [Header("==============================")]
    [Header("WINDOW FOR COMPARING REWARD CONFIGS Tools:CompareRewardConfigs")]
    public PoseRewardsExpConstants rewardConstants;

    /// <summary>
    /// Bonus reward, extra time at the end, and the episode step limit.
    /// </summary>
    public float bonusRewardForReachingEnd = 5f;
    public float extraExtendedTimeAtEnd = 0;
    public int maxSteps = 300;

    public float BadPoseEarlyTermDelay;

    /// <summary>
    /// If poses and effectors go back to base config we make the yellow and grey background
    /// </summary>
    public bool BadPoseEarlyTermPoseEnabled = true;
    public bool BadPoseEarlyTermEffectorEnabled = true;
    public bool BadPoseEarlyTermCOMEnabled = true;

    public RandomGoalPoseChooser randomGoalPoseChooser;
    public RandomStartPoseChooser randomStartPoseChooser;

    public RewarderSimpleComponent.SrcReferenceClip[] sourcReferenceClips;

	/// <summary>
	/// Configure All The Items
	/// </summary>
    [System.Serializable]
    public class ClipsForAdding
    {
        [Multiline]
        public string note = "Use this in prefab mode to instantiate the prefabs and add them to the lists.";
        public GameObject[] prefabsToAdd;
        public RewardConfigSourceRefClips[] configsToAddToSrcRefClips;
        public RewardConfigStartPoseChooserClips[] configsToAddToStartClips;
    }
}
