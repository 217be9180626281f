/*
 * Poses a model from an animation clip through a ReferenceAnimatorSampler, either by remapped and
 * raw time with elapsed cycles or by normalized time.
 */
using UnityEngine;

public interface UnityAnimation
{
    void PoseModel(ReferenceAnimatorSampler refSamp, float tRemapped, float rawWorldTime, int numCyclesElapsed);
    void PoseModelNormalizedTime(ReferenceAnimatorSampler referenceSampler, float normalizedTime);

    AnimationClip GetClip(ReferenceAnimatorSampler refSamp);
    float GetDuration();
    float GetStartTime();
}
