/*
 * Component carrying one BrainConfigurationSO, read from a reference sampler's GameObject.
 */
using UnityEngine;

public class RewarderWalkMetaStartBrainClip : MonoBehaviour
{
    public BrainConfigurationSO startBrainConfig;

    public void Validate()
    {
    }
}
