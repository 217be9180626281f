/*
 * Stores one clip's root motion as per-component curves of position, rotation quaternion, velocity
 * and angular velocity, together with its peak speeds and the time window it was sampled over.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Data", menuName = "MLAgents/RootMotionAnimationCurves", order = 1)]
public class RootMotionAnimationCurvesScriptableObject : ScriptableObject
{
    public float maxSpeed;
    public float maxAngularSpeed;
    /// <summary>
    /// Window over which the curves are meant to be sampled; GetDuration returns its length.
    /// </summary>
    public float sampleStart = .0f;
    public float sampleEnd = 1;

    public AnimationCurve MotionTx;
    public AnimationCurve MotionTy;
    public AnimationCurve MotionTz;
    public AnimationCurve MotionQx;
    public AnimationCurve MotionQy;
    public AnimationCurve MotionQz;
    public AnimationCurve MotionQw;

    public AnimationCurve VelocityX;
    public AnimationCurve VelocityY;
    public AnimationCurve VelocityZ;

    public AnimationCurve AngularVelocityX;
    public AnimationCurve AngularVelocityY;
    public AnimationCurve AngularVelocityZ;

    public Quaternion GetQuaternionAtTime(float t)
    {
        //Linear interpolation between quaternions should be normalized to preserve rotation length
        var q = new Quaternion(MotionQx.Evaluate(t), MotionQy.Evaluate(t), MotionQz.Evaluate(t), MotionQw.Evaluate(t));
        q.Normalize();
        return q;
    }

    public float GetDuration()
    {
        // With the defaults this gives 1 - 0 = 1.
        return sampleEnd - sampleStart;
    }
}
