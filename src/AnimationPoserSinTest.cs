/*
 * Drives a test rig with a synthetic swing: every bone after the first gets a local rotation about
 * X of swingAmplitude·sin(freq·t). The analytic angular and linear velocities are written to the
 * public angVel and velocity arrays, which are indexed like the sampler's bones. The pelvis bone
 * can also carry a per-cycle displacement from the timeRemapper. _appliedCycleOffset tracks that
 * displacement so the previous offset is removed before a new one is added. One period, 2π/freq,
 * is the animation duration.
 */
using UnityEngine;

public class AnimationPoserSinTest : IAnimationPoser {

    private ReferenceAnimatorSampler referenceSampler;
    private int _numCycles = -1;
    // Cycle displacement currently applied on top of the pelvis local position.
    private Vector3 _appliedCycleOffset = Vector3.zero;

    public float freq = 1f;
    public float swingAmplitude = Mathf.PI * 0.25f;
    public Vector3[] angVel;
    public Vector3[] velocity;

    public AnimationPoserSinTest(ReferenceAnimatorSampler animSampler) {
        this.referenceSampler = animSampler;
        // Both arrays are sized once from the bone count at construction and share its indexing.
        angVel = new Vector3[referenceSampler.myBones.Length];
        velocity = new Vector3[referenceSampler.myBones.Length];
    }

    public void SetAnimationTranslation(Vector3 tr) {
    }

    public void FindAnimStartTranslationVelocity(out Vector3 animDisplacement, out Vector3 baseHipsStartPos, out float velocity) {
        animDisplacement = Vector3.zero;
        baseHipsStartPos = Vector3.zero;
        velocity = 0;
    }

    public void PoseModelAtTime(float rawWorldTime) {
        var realTime = referenceSampler.timeRemapper.MapTime(rawWorldTime);
        PoseModelAtTime(realTime, rawWorldTime, false);
    }

    public void PoseModelAtRawTime(float rawWorldTime) {
        PoseModelAtTime(rawWorldTime, rawWorldTime, false);
    }

    /// <summary>
    /// Treats q as the rotation over dt and returns its axis scaled by the angle in radians per
    /// second; for example, a 90° turn over 0.5 s gives π rad/s along the axis.
    /// </summary>
    private Vector3 TestCalcAngularVelocity(Quaternion q, float dt) {
        // angular velocity is perpendicular to the change in rotation and is a scaled
        // by the angular distance beetween the two quaternions.
        q.ToAngleAxis(out float angle, out Vector3 axis);
        angle = angle * Mathf.Deg2Rad;
        axis.Normalize();
        return (angle * axis) / dt;
    }


    /// <summary>
    /// Returns the rotation that, applied on the left of from, yields to; exact equality
    /// short-circuits to identity.
    /// </summary>
    public static Quaternion FromToRotation(Quaternion from, Quaternion to) {
        if (to == from) {
            return Quaternion.identity;
        }
        return to * Quaternion.Inverse(from);
    }

    public float GetAnimDuration() {
        // Period of sin(freq·t); with freq 1 this is 2π ≈ 6.283 seconds.
        return Mathf.PI * 2.0f / freq;
    }

    public void PoseModelAtTime(float t, float rawWorldTime, bool useCycleOffset) {


        // Starts at 1, so bone 0 is never posed, and angVel[0] and velocity[0] keep whatever they
        // held, zero after construction.
        for (int i = 1; i < referenceSampler.myBones.Length; i++) {


            // Every bone gets the same absolute local rotation, not one built on top of its
            // parent's swing.
            var nowRot = Quaternion.AngleAxis(Mathf.Sin(t * freq) * swingAmplitude * Mathf.Rad2Deg, Vector3.right);
            // Analytic derivative of swingAmplitude·sin(freq·t). At t = 0 with the defaults this is π/4
            // rad/s.
            var vel = Mathf.Cos(t * freq) * swingAmplitude * freq;

            // Rotations 0.01 s either side of t; their difference gives the swing across 0.02 s as
            // an angle and axis.
            var time1 = t - 0.01f;
            var time2 = t + 0.01f;
            var angle1 = Mathf.Sin(time1 * freq) * swingAmplitude;
            var angle2 = Mathf.Sin(time2 * freq) * swingAmplitude;
            var quat1 = Quaternion.AngleAxis(angle1 * Mathf.Rad2Deg, Vector3.right);
            var quat2 = Quaternion.AngleAxis(angle2 * Mathf.Rad2Deg, Vector3.right);

            Quaternion fromQ = quat1;
            Quaternion toQ = quat2;

            float angularDisplacement;
            Vector3 axis;
            var diff = FromToRotation(fromQ, toQ);
            diff.ToAngleAxis(out angularDisplacement, out axis);
            angularDisplacement *= Mathf.Deg2Rad;
            axis.Normalize();

            var angVelocity = Vector3.right * vel;

            Vector3 angVelParent = Vector3.zero;
            if (i > 0) {
                angVelParent = angVel[i - 1];
            }
            // Angular velocities accumulate down the array, each bone adding its own X swing rate
            // to the previous total; at t = 0 with the defaults, bone 3 gets 3·π/4 ≈ 2.36 rad/s
            // along X.
            angVel[i] = angVelocity + angVelParent;

            var localPos = referenceSampler.myBones[i].localPosition;
            if (i == 0) {
                velocity[i] = Vector3.zero;
            } else {
                var vecRight = referenceSampler.myBones[i].parent.TransformDirection(localPos);
                // Linear velocity is ω × r, with both the bone's own swing rate and its offset
                // from the parent taken into world space through the parent; the parent's own
                // motion is not added.
                velocity[i] = Vector3.Cross(referenceSampler.myBones[i].parent.TransformDirection(angVelocity), vecRight);
            }

            if (referenceSampler.myBones[i] == referenceSampler.animRigBasePelvis) {
                if (useCycleOffset) {

                    //when the legs have wrapped around once, we must zero the animation out.
                    int numCyclesElapsed;
                    var anim_runningTimeNoOffset = referenceSampler.timeRemapper.GetSetOfCyclesDisplacementOffset(rawWorldTime, out numCyclesElapsed);

                    if (_numCycles != numCyclesElapsed) {
                        _numCycles = numCyclesElapsed;
                    }


                    // Removing the previously applied offset before adding the new one keeps the
                    // pelvis from drifting across calls; an old offset (0,0,1) followed by a new
                    // one (0,0,2) moves it by a net (0,0,1).
                    referenceSampler.myBones[i].transform.localPosition = localPos - _appliedCycleOffset + anim_runningTimeNoOffset;
                    _appliedCycleOffset = anim_runningTimeNoOffset;

                } else {
                    // Without the cycle offset, the last applied offset is removed and the tracker
                    // is reset, returning the pelvis to its base position.
                    referenceSampler.myBones[i].transform.localPosition = localPos - _appliedCycleOffset;
                    _appliedCycleOffset = Vector3.zero;
                }

            } else {
                referenceSampler.myBones[i].transform.localPosition = localPos;
            }

            referenceSampler.myBones[i].transform.localRotation = nowRot;
        }
    }

    public float GetAnimStartTime() {
        return 0.0f;
    }

    public void PoseModelAtNormalizedTime(float normalizedTime) {
        // The same scaled value is used for both times, so normalized 0.5 with freq 1 poses at t =
        // π.
        PoseModelAtTime(normalizedTime * GetAnimDuration(), normalizedTime * GetAnimDuration(), false);
    }

    public float GetAnimNormalizedTime(float rawWorldTime, out int numElapsed) {
        referenceSampler.timeRemapper.MapTime(rawWorldTime, out numElapsed, out float normalizedTime);
        return normalizedTime;
    }
}
