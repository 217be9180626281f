/*
 * Poses a reference rig by handing each call to a UnityAnimation back end picked from the
 * components on the sampler. A legacy Animation gets the root-motion-curve back end and an
 * Animator gets the clip-playing one. World time is first remapped through the sampler's
 * timeRemapper, which yields the in-cycle time and the number of elapsed cycles; the back end uses
 * the cycle count to stack per-cycle displacement. Duration is read from the back end once and
 * then cached.
 */
using UnityEngine;

public class AnimationPoser : IAnimationPoser {

    private string[] bindingRotationNames = new string[] { "m_LocalRotation.x", "m_LocalRotation.y", "m_LocalRotation.z", "m_LocalRotation.w" };
    private string[] bindingPositionNames = new string[] { "m_LocalPosition.X", "m_LocalPosition.y", "m_LocalPosition.z" };

    private ReferenceAnimatorSampler referenceSampler;
    private Vector3 pelvisStartPos;
    private Transform pelvis;

    private UnityAnimation unityAnimComponent;

    public AnimationPoser(ReferenceAnimatorSampler animSampler, RootMotionAnimationCurvesScriptableObject rootMotionCurves, Vector3 pelvisStartPosa, Transform hips) {
        this.referenceSampler = animSampler;
        this.pelvisStartPos = pelvisStartPosa;
        this.pelvis = hips;

        // Both checks run in order, so when the sampler carries an Animation and an Animator, the
        // Animator back end replaces the first one.
        if (referenceSampler.GetComponent<Animation>() != null) {
            unityAnimComponent = new UnityAnimation_Animation(animSampler, rootMotionCurves);
        }

        if (referenceSampler.GetComponent<Animator>() != null) {
            unityAnimComponent = new UnityAnimation_Animator();
            // This call also stores the clip inside the Animator back end, and that back end's
            // GetDuration later reads the stored clip.
            unityAnimComponent.GetClip(animSampler);
        }

    }

    private int _numCycles = -1;

    public void SetAnimationTranslation(Vector3 tr) {
        translationOffset = tr;
    }

    public void PoseModelAtNormalizedTime(float normalizedTime) {
        unityAnimComponent.PoseModelNormalizedTime(referenceSampler, normalizedTime);
    }

    public void PoseModelAtTime(float rawWorldTime) {
        int numCyclesElapsed;
        float tRemapped;
        // The discarded out value is the normalized time; only the remapped time and the cycle
        // count are passed to the back end.
        tRemapped = referenceSampler.timeRemapper.MapTime(rawWorldTime, out numCyclesElapsed, out _);

        unityAnimComponent.PoseModel(referenceSampler, tRemapped, rawWorldTime, numCyclesElapsed);
    }

    public float GetAnimNormalizedTime(float rawWorldTime, out int numElapsed) {
        referenceSampler.timeRemapper.MapTime(rawWorldTime, out numElapsed, out float normalizedTime);
        return normalizedTime;
    }

    public void FindAnimStartTranslationVelocity(out Vector3 animDisplacement, out Vector3 baseHipsStartPos, out float speed) {
        animDisplacement = Vector3.zero;
        baseHipsStartPos = Vector3.zero;
        speed = 0;

        Debug.LogError("Not implemented");
    }


    private UnityEngine.AnimationClip GetClip() {
        return unityAnimComponent.GetClip(referenceSampler);
    }


    /// <summary>
    /// A negative value marks the duration as not read yet; the first GetAnimDuration call fills
    /// it, and later calls return the stored value without asking the back end.
    /// </summary>
    private float _cachedDuration = -1;

    public float GetAnimDuration() {
        if (_cachedDuration < 0) {
            _cachedDuration = unityAnimComponent.GetDuration();
        }
        return _cachedDuration;
    }

    public float GetAnimStartTime() {
        return unityAnimComponent.GetStartTime();
    }

    private Vector3 translationOffset = Vector3.zero;
}
