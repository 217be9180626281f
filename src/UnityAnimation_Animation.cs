/*
 * Poses a legacy Animation component by sampling all its states at a fixed time, then rebuilds the
 * root transform from baked root-motion curves. The constructor caches the root's grounded start
 * pose, the curve offset at sampleStart, and the translation and rotation between sampleStart and
 * sampleEnd. PoseModel chains that per-cycle step once for each elapsed cycle, then adds the
 * in-cycle motion measured from sampleStart. Both posing methods also copy base-frame linear and
 * angular velocity from the curves into the sampler.
 */
using System.IO.Compression;

using UnityEngine;

public class UnityAnimation_Animation : UnityAnimation {

    private RootMotionAnimationCurvesScriptableObject rootMotionCurves;


    // cached start data of animation
    private Vector3 startPosition = Vector3.zero;
    private Quaternion startRotation = Quaternion.identity;

    // offset of the animation root motion at the start frame
    private Vector3 animStartOffset = Vector3.zero;
    private Quaternion invAnimStartRotOffset = Quaternion.identity;

    // how much the model is going to be translated by with each cycle
    // end frame pos - start frame pos 
    private Vector3 cycleTranslation = Vector3.zero;
    // internal rotation within the cycle
    private Quaternion cycleRotation = Quaternion.identity;
    /// <summary>
    /// Angle in degrees and axis of cycleRotation, filled by ToAngleAxis at construction.
    /// </summary>
    private float cycleRotationDeg = 0.0f;
    private Vector3 cycleRotationAxis;

    public UnityAnimation_Animation(ReferenceAnimatorSampler referenceSampler, RootMotionAnimationCurvesScriptableObject rmc) {
        this.rootMotionCurves = rmc;

        GetClip(referenceSampler);

        // store our reference world starting position
        startPosition = referenceSampler.rootAnim.localPosition;
        startRotation = referenceSampler.rootAnim.localRotation;
        startPosition.y = 0; // ground on start

        // calculate the rest pose construct
        animStartOffset = new Vector3(
            rootMotionCurves.MotionTx.Evaluate(rootMotionCurves.sampleStart),
            rootMotionCurves.MotionTy.Evaluate(rootMotionCurves.sampleStart),
            rootMotionCurves.MotionTz.Evaluate(rootMotionCurves.sampleStart));
        // Inverting the start rotation lets later samples be expressed relative to sampleStart, so
        // a sample taken at sampleStart becomes identity.
        invAnimStartRotOffset = Quaternion.Inverse(rootMotionCurves.GetQuaternionAtTime(rootMotionCurves.sampleStart));

        cycleTranslation = new Vector3(
            rootMotionCurves.MotionTx.Evaluate(rootMotionCurves.sampleEnd),
            rootMotionCurves.MotionTy.Evaluate(rootMotionCurves.sampleEnd),
            rootMotionCurves.MotionTz.Evaluate(rootMotionCurves.sampleEnd))-
                    new Vector3(
            rootMotionCurves.MotionTx.Evaluate(rootMotionCurves.sampleStart),
            rootMotionCurves.MotionTy.Evaluate(rootMotionCurves.sampleStart),
            rootMotionCurves.MotionTz.Evaluate(rootMotionCurves.sampleStart));

        var qEnd = rootMotionCurves.GetQuaternionAtTime(rootMotionCurves.sampleEnd);
        var qStart = rootMotionCurves.GetQuaternionAtTime(rootMotionCurves.sampleStart);
        // Rotation from the start frame to the end frame; PoseModel applies it on the left to turn
        // the model once per elapsed cycle.
        cycleRotation = qEnd * Quaternion.Inverse(qStart);
        cycleRotation.ToAngleAxis(out cycleRotationDeg, out cycleRotationAxis);
    }


    public AnimationClip GetClip(ReferenceAnimatorSampler referenceSampler) {
        return referenceSampler.GetComponent<Animation>().clip;
    }

    public void PoseModelNormalizedTime(ReferenceAnimatorSampler referenceSampler, float normalizedTime) {
        var tClamped = normalizedTime;
        // For values above 1, the remainder by the integer part equals the fractional part,
        // because (n+f) mod n is f when n ≥ 1; for example, 3.75 % 3 = 0.75. Values of 1 or below
        // are used as given.
        if (normalizedTime > 1) {
            tClamped = normalizedTime % Mathf.FloorToInt(normalizedTime);
        }
        // Normalized time is scaled by the curve duration, not by the clip length.
        var absTime = tClamped * rootMotionCurves.GetDuration();

        var animComp = referenceSampler.GetComponent<Animation>();
        foreach (AnimationState state in animComp) {
            // Speed 0 stops the states from advancing on their own, so Sample captures exactly the
            // time just set.
            state.speed = 0;
            state.time = absTime;
        }
        animComp.Sample();
        referenceSampler.velocity_baseFrm = new Vector3(
            rootMotionCurves.VelocityX.Evaluate(absTime),
            rootMotionCurves.VelocityY.Evaluate(absTime),
            rootMotionCurves.VelocityZ.Evaluate(absTime));
        referenceSampler.angularVelocity_baseFrm = new Vector3(
            rootMotionCurves.AngularVelocityX.Evaluate(absTime),
            rootMotionCurves.AngularVelocityY.Evaluate(absTime),
            rootMotionCurves.AngularVelocityZ.Evaluate(absTime));
    }

    public void PoseModel(ReferenceAnimatorSampler referenceSampler, float tRemapped, float rawWorldTime, int numCyclesElapsed) {
        // tRemapped is used without wrapping, so the caller's remapping is what keeps it inside
        // the clip.
        var tClamped = tRemapped;

        var animComp = referenceSampler.GetComponent<Animation>();
        foreach (AnimationState state in animComp) {
            state.speed = 0;
            state.time = tClamped;
        }
        animComp.Sample();

        // calculate the rest pose construct
        {
            // perform offsets
            Vector3 modelPos = startPosition;
            Quaternion modelRot = startRotation;
            // Each elapsed cycle moves position by cycleTranslation along the current heading,
            // then turns the heading by cycleRotation. With identity start and cycle rotations and
            // cycleTranslation (0,0,1.2), three cycles give startPosition + (0,0,3.6). The loop
            // reruns from the start pose on every call.
            for (int i = 0; i < numCyclesElapsed; i++) {
                modelPos = modelPos + modelRot * cycleTranslation;
                modelRot = cycleRotation * modelRot;
            }

            // remove offset from model
            var translation = new Vector3(
                rootMotionCurves.MotionTx.Evaluate(tRemapped),
                rootMotionCurves.MotionTy.Evaluate(tRemapped),
                rootMotionCurves.MotionTz.Evaluate(tRemapped)) - animStartOffset;
            // Sampled rotation relative to sampleStart, so at sampleStart it is identity and the
            // model sits exactly at the accumulated cycle pose.
            var rotation = rootMotionCurves.GetQuaternionAtTime(tRemapped) * invAnimStartRotOffset;

            // The in-cycle translation is rotated into the accumulated heading before it is added,
            // and the in-cycle rotation is applied on the left of that heading.
            var offsetPos = modelPos + modelRot * translation;
            var offsetRot = rotation * modelRot;

            var velocity = new Vector3(
                rootMotionCurves.VelocityX.Evaluate(tRemapped),
                rootMotionCurves.VelocityY.Evaluate(tRemapped),
                rootMotionCurves.VelocityZ.Evaluate(tRemapped));
            var angularVelocity = new Vector3(
                rootMotionCurves.AngularVelocityX.Evaluate(tRemapped),
                rootMotionCurves.AngularVelocityY.Evaluate(tRemapped),
                rootMotionCurves.AngularVelocityZ.Evaluate(tRemapped));

            // Written after Sample, so this reconstructed pose is the one the root ends with.
            referenceSampler.rootAnim.transform.localPosition = offsetPos;
            referenceSampler.rootAnim.transform.localRotation = offsetRot;
            referenceSampler.velocity_baseFrm = velocity;
            referenceSampler.angularVelocity_baseFrm = angularVelocity;
        }
    }

    public float GetDuration() {
        return rootMotionCurves.GetDuration();
    }

    public float GetStartTime() {
        // sampleStart is also the reference point for animStartOffset and invAnimStartRotOffset.
        return rootMotionCurves.sampleStart;
    }
}
