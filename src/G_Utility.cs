using UnityEngine;

/// <summary>
/// Small geometry queries: points against segments, lines and spheres.
/// </summary>
public static class G_Utility
{
    /// <summary>
    /// Distance from p to the segment a-b. t is where the closest point lies, 0 at a and 1 at b;
    /// a zero-length segment gives t = 0.
    /// </summary>
    public static float GetDistPointToLineSegment3D(Vector3 a, Vector3 b, Vector3 p, out float t)
    {
        Vector3 ab = b - a;
        float lenSqr = Vector3.Dot(ab, ab);
        if (lenSqr < 1e-12f)
        {
            t = 0f;
            return Vector3.Distance(p, a);
        }
        t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / lenSqr);
        return Vector3.Distance(p, a + ab * t);
    }

    /// <summary>
    /// True when p is inside the sphere or on its surface.
    /// </summary>
    public static bool IsInsideSphere(Vector3 c, float r, Vector3 p)
    {
        return (p - c).sqrMagnitude <= r * r;
    }

    /// <summary>
    /// Distance along the ray to where it meets the sphere, with pnt that point; -1 (and pnt zero)
    /// when it misses. A ray starting inside the sphere hits the far side.
    /// </summary>
    public static float RayCastAgainstSphere(Vector3 c, float r, Ray ray, out Vector3 pnt)
    {
        Vector3 d = ray.direction;
        Vector3 m = ray.origin - c;
        // Solve |m + d*t|^2 = r^2, i.e. a*t^2 + 2*b*t + cc = 0.
        float a = Vector3.Dot(d, d);
        float b = Vector3.Dot(m, d);
        float cc = Vector3.Dot(m, m) - r * r;
        float disc = b * b - a * cc;
        // A zero direction, outside and pointing away, or passing the sphere by.
        if (a <= 0f || (cc > 0f && b > 0f) || disc < 0f)
        {
            pnt = Vector3.zero;
            return -1f;
        }
        float sq = Mathf.Sqrt(disc);
        float dist = (-b - sq) / a;
        if (dist < 0f)
        {
            dist = (-b + sq) / a;
        }
        pnt = ray.GetPoint(dist);
        return dist;
    }

    /// <summary>
    /// Closest point to p on the infinite line through origin along unitDir (unitDir must be
    /// normalized).
    /// </summary>
    public static Vector3 GetClosestPointOnLine(Vector3 origin, Vector3 unitDir, Vector3 p)
    {
        return origin + unitDir * Vector3.Dot(p - origin, unitDir);
    }
}
