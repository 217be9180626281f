/*
 * Holds a stage's list of source reference clips, checks it, and offers editor context-menu tools.
 * ConfigureRewarder hands this same array to the rewarder. Validate finds the BugCrawlerAgent
 * under the enclosing TrainingPrefabRoot and checks each clip, its root-motion curves and any jump
 * metadata on it. The tools relabel the entries, derive blend tree coordinates from each clip's
 * averaged root motion, and shrink custom sample windows.
 */
using UnityEngine;

public class RewardConfigSourceRefClips : MonoBehaviour
{
    /// <summary>
    /// Scales the forward and sideways speeds written by CopyBlendTreeValuesToClips; the turn rate
    /// is not scaled.
    /// </summary>
    public float SPEED_MULTIPLIER_COPY_SPEEDS = 1.0f;
    public RewarderSimpleComponent.SrcReferenceClip[] sourcReferenceClips;
	
	public virtual void Validate()
	{
        var bcr = transform.GetComponentInParent<TrainingPrefabRoot>().GetComponentInChildren<BugCrawlerAgent>();

        foreach (var item in sourcReferenceClips)
        {
            item.Validate(transform.parent.name + " : " + name, bcr);
            ValidateBlendTreeValuesForSingleClip(item);

			var jumpData = item.clip.GetComponent<RewarderJumpClipMetaData>();
            if(jumpData != null)
			{
                jumpData.Validate();
			}
        }
    }

    public virtual void ConfigureRewarder(RewarderSimpleComponent rw)
    {
        // The array is assigned, not copied, so changes made through either reference show in
        // both.
        rw.sourcReferenceClips = this.sourcReferenceClips;
    }

    [ContextMenu("Grab Names")]
    public void GrabNames()
    {
        for (int i = 0; i < sourcReferenceClips.Length; i++)
        {
            var item = sourcReferenceClips[i];

            item.name = "(wt:" + item.weight + ") : " + item.clip.name +
                " : " + item.pelvisAlignmentConstraintWhenAlignForCompare;
        }
    }

    [ContextMenu("Copy BlendTree Walk-Turn Values To Clips")]
    public void CopyBlendTreeValuesToClips()
    {
        for (int i = 0; i < sourcReferenceClips.Length; i++)
        {
            var item = sourcReferenceClips[i];

            RootMotionAnimationCurvesScriptableObject rmc = item.clip.GetComponent<DoAnimation>().rootMotionCurves;
            CalcBlendTreeValuesForSingleClip(rmc,out float turnAngV, out Vector3 velo2D);

            item.rewarderBlendTreeX = turnAngV;
            // Y gets the forward (z) speed and Z gets the sideways (x) speed, both times
            // SPEED_MULTIPLIER_COPY_SPEEDS; X gets the averaged yaw rate.
            item.rewarderBlendTreeY = velo2D.z * SPEED_MULTIPLIER_COPY_SPEEDS;
            item.rewarderBlendTreeZ = velo2D.x* SPEED_MULTIPLIER_COPY_SPEEDS;
        }
    }

    [ContextMenu("Change Clip Start End Settings")]
    public void ChangeClipStartEndSettings()
    {
        for (int i = 0; i < sourcReferenceClips.Length; i++)
        {
            var item = sourcReferenceClips[i];

            if (item.randomSampleScheme.randomSampleScheme == DoAnimation.RandomSampleScheme.custom || item.randomSampleScheme.randomSampleScheme == DoAnimation.RandomSampleScheme.customBeginBias)
            {
                // Both window bounds are divided by 1.25 every time the command runs, so two runs
                // divide them by 1.5625. Only the custom and customBeginBias schemes are changed.
                item.randomSampleScheme.randomSampleStartTime /= 1.25f;
                item.randomSampleScheme.randomSampleEndTime /= 1.25f;
            }
        }
    }

    public static void CalcBlendTreeValuesForSingleClip(RootMotionAnimationCurvesScriptableObject rmc, out float turnAngV, out Vector3 velo2D)
    {
        // The sampled span runs from the first to the last VelocityX key, and the other five
        // curves are read over that same span.
        float rmx = rmc.VelocityX.keys[rmc.VelocityX.length - 1].time;
        float rmb = rmc.VelocityX.keys[0].time;

        //CALCULATE REWARDER BLEND TREE STUFF
        Vector3 velo = Vector3.zero;
        Vector3 aveIdl = Vector3.zero;
        float idlsamps = 10;
        // With idlsamps = 10, v runs from 1 to 8, so the code samples at 10% to 80% of the span
        // and skips both ends. Dividing by idlsamps - 2 = 8 gives the mean. For example, a span of
        // 0 to 2 s is sampled at 0.2, 0.4, ..., 1.6 s.
        for (int v = 1; v < idlsamps - 1; v++)
        {
            float idlTm = rmb + ((v) * (rmx - rmb) / idlsamps);
            velo += new Vector3(rmc.VelocityX.Evaluate(idlTm), rmc.VelocityY.Evaluate(idlTm), rmc.VelocityZ.Evaluate(idlTm));
            aveIdl += new Vector3(rmc.AngularVelocityX.Evaluate(idlTm), rmc.AngularVelocityY.Evaluate(idlTm), rmc.AngularVelocityZ.Evaluate(idlTm));
        }
        velo /= (idlsamps - 2);
        aveIdl /= (idlsamps - 2);
        // Only the Y angular velocity is kept as the turn rate. The Y linear velocity is dropped,
        // which leaves a horizontal velocity.
        turnAngV = aveIdl.y;
        velo2D = new Vector3(velo.x, 0, velo.z);
    }


    public void ValidateBlendTreeValuesForSingleClip(RewarderSimpleComponent.SrcReferenceClip clip)
    {
        var rmc = clip.clip.GetComponent<DoAnimation>().rootMotionCurves;

        if (rmc != null)
        {
            CalcBlendTreeValuesForSingleClip(rmc, out float turnAngV, out Vector3 velo2D);
            
        }
        else
        {
            Debug.LogError("RootMotionCurves was null " + clip.clip);
        }
    }

    [ContextMenu("Print Paths To Anims")]
    void PrintPathsToAnims()
    {

    }
}
