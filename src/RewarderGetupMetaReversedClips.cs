using UnityEngine;

/// <summary>
/// Links a clip to its mirrored twin; RewarderGeneral.Init resolves the twin through its source
/// clip list.
/// </summary>
public class RewarderGetupMetaReversedClips : MonoBehaviour
{
    /// for example, a ReferenceAnimatorSampler that has RewarderGetupExtraData on a back-crawl cycle is the twin of a corresponding ReferenceAnimatorSampler with a RewarderGetupExtraData on the front-crawl.
	public ReferenceAnimatorSampler twin;

    public void Awake()
    {
        // Must be on the same object as a ReferenceAnimatorSampler, because lookups start from the
        // sampler.
        Debug.Assert(GetComponent<ReferenceAnimatorSampler>() != null);
    }
}
