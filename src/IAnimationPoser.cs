/*
 * Poses a model from an animation at raw world time or at normalized time; GetAnimNormalizedTime
 * also reports the number of elapsed cycles through its out parameter.
 */
using UnityEngine;

public interface IAnimationPoser
{

    void PoseModelAtNormalizedTime(float normalizedTime);
    void PoseModelAtTime(float rawWorldTime);
    float GetAnimNormalizedTime(float rawWorldTime, out int numElapsed);
    void FindAnimStartTranslationVelocity(out Vector3 animDisplacement, out Vector3 baseHipsStartPos, out float speed);

    float GetAnimDuration();
    float GetAnimStartTime();
}
