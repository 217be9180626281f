/*
 * Holds the sampler's root at its stored start rotation and reports zero base-frame linear and
 * angular velocity at every time. Time still goes through the timeRemapper, but the normalized
 * time it yields has no effect on the pose. Duration is fixed at 10 and start time at 0.
 */
using UnityEngine;

public class AnimationPoserBugWalkerRodLegs : IAnimationPoser {

    private ReferenceAnimatorSampler referenceSampler;
    private int _numCycles = -1;


    public AnimationPoserBugWalkerRodLegs(ReferenceAnimatorSampler animSampler) {
        this.referenceSampler = animSampler;
    }

    public void FindAnimStartTranslationVelocity(out Vector3 animDisplacement, out Vector3 baseHipsStartPos, out float velocity) {
        animDisplacement = Vector3.zero;
        baseHipsStartPos = Vector3.zero;
        velocity = 0;
    }

    public void PoseModelAtTime(float rawWorldTime) {
        // The remapped value is passed as t, yet the three-argument overload derives its
        // normalized time from rawWorldTime and does not read t or useCycleOffset.
        var realTime = referenceSampler.timeRemapper.MapTime(rawWorldTime);
        PoseModelAtTime(realTime, rawWorldTime, false);
    }

    public float GetAnimDuration() {
        return 10.0f;

    }

    public void PoseModelAtTime(float t, float rawWorldTime, bool useCycleOffset) {
        int numCyclesElapsed;
        float normalizedTime = GetAnimNormalizedTime(rawWorldTime, out numCyclesElapsed);

        PoseModelAtNormalizedTime(normalizedTime);
        referenceSampler.velocity_baseFrm = Vector3.zero;
        referenceSampler.angularVelocity_baseFrm = Vector3.zero;
    }

    public float GetAnimNormalizedTime(float rawWorldTime, out int numElapsed) {
        referenceSampler.timeRemapper.MapTime(rawWorldTime, out numElapsed, out float normalizedTime);
        return normalizedTime;
    }

    public float GetAnimStartTime() {
        return 0;
    }

    public void PoseModelAtNormalizedTime(float normalizedTime) {
        referenceSampler.rootAnim.localRotation = referenceSampler.startRotation;
    }
}
