/*
 * Holds a stage's start-pose clips. ConfigureRewarder assigns the array by reference to the
 * rewarder's start pose chooser. Validate checks each clip and any RewarderJumpClipMetaData on it.
 */
using UnityEngine;

public class RewardConfigStartPoseChooserClips : MonoBehaviour
{   
    public RandomStartPoseChooser.StartClip[] startClips;


    [ContextMenu("Grab Names")]
    public void GrabNames()
    {
        for (int i = 0; i < startClips.Length; i++)
        {
            var item = startClips[i];

            item.name = "(wt:" + item.weight + ") : " + item.clip.name +
                " : " + item.pelvisAlignmentConstraintWhenAlignForCompare;
        }
    }

    /// <summary>
    /// Each clip's Validate receives nm followed by this component's name, so its messages name
    /// both.
    /// </summary>
    public virtual void Validate(string nm, BugCrawlerAgent agent)
    {
        for (int i = 0; i < startClips.Length; i++)
        {
            var item = startClips[i];
            item.Validate(nm + " " + name, agent);


            var nrcs = startClips[i].clip;

			var jumpData = item.clip.GetComponent<RewarderJumpClipMetaData>();
			if (jumpData != null)
			{
				jumpData.Validate();
			}

		}
	}

    public virtual void ConfigureRewarder(RewarderSimpleComponent rw)
    {
        rw.randomStartPoseChooser.startClips = startClips;
    }
}
