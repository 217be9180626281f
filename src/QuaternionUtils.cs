using UnityEngine;

public static class QuaternionUtils
{
    /// <summary>
    /// q and -q are the same rotation; the one with w >= 0 turns by at most 180 degrees.
    /// </summary>
    public static Quaternion ConvertToSmallestPathAroundSphere(Quaternion q)
    {
        if (q.w < 0f)
        {
            return new Quaternion(-q.x, -q.y, -q.z, -q.w);
        }
        return q;
    }

    /// <summary>
    /// The shortest world-frame rotation d with d * current == target, so it is applied on the
    /// left: target = d * current.
    /// </summary>
    public static Quaternion FindQuaternionDifference_0_180(Quaternion target, Quaternion current)
    {
        return ConvertToSmallestPathAroundSphere(target * Quaternion.Inverse(current));
    }

    /// <summary>
    /// Splits q into q = swing * twist, where twist is the rotation about axis and swing the rest.
    /// When q has no part about the axis (e.g. a half turn about a perpendicular axis), twist is
    /// identity.
    /// </summary>
    public static void SwingTwistDecomposition(Quaternion q, Vector3 axis, out Quaternion swing, out Quaternion twist)
    {
        Vector3 n = axis.normalized;
        Vector3 v = new Vector3(q.x, q.y, q.z);
        Vector3 p = Vector3.Dot(v, n) * n;
        float mag = Mathf.Sqrt(p.x * p.x + p.y * p.y + p.z * p.z + q.w * q.w);
        if (mag < 1e-6f)
        {
            twist = Quaternion.identity;
        }
        else
        {
            twist = new Quaternion(p.x / mag, p.y / mag, p.z / mag, q.w / mag);
        }
        swing = q * Quaternion.Inverse(twist);
    }
}
