using UnityEngine;

/// <summary>
/// Conversions between world space and a frame given by a pivot (origin) and a rotation
/// (frame to world), without needing a Transform.
/// </summary>
public static class TransformUtils
{
    public static Vector3 InverseTransformPointWld2Local(Vector3 pivot_wld, Quaternion rot_wld, Vector3 p_wld)
    {
        return Quaternion.Inverse(rot_wld) * (p_wld - pivot_wld);
    }

    public static Vector3 TransformPointLocal2Wld(Vector3 pivot_wld, Quaternion rot_wld, Vector3 p_lcl)
    {
        return pivot_wld + rot_wld * p_lcl;
    }

    public static Vector3 InverseTransformDirectionWld2Local(Quaternion rot_wld, Vector3 dir_wld)
    {
        return Quaternion.Inverse(rot_wld) * dir_wld;
    }

    public static Vector3 TransformDirection(Quaternion rot_wld, Vector3 dir_lcl)
    {
        return rot_wld * dir_lcl;
    }

    /// <summary>
    /// Rotation a (world) expressed in frame b, so that b * result == a.
    /// </summary>
    public static Quaternion Get_A_RotIn_B_Frm(Quaternion a_wld, Quaternion b_frame)
    {
        return Quaternion.Inverse(b_frame) * a_wld;
    }

    /// <summary>
    /// Self-check: points given as (radius, azimuth, elevation) in Unity's frame (azimuth about up
    /// from +z towards +x, elevation up from the xz plane) against the same direction built by
    /// rotating Vector3.forward. Logs the error of each sample.
    /// </summary>
    public static void TestPolarConversion()
    {
        Vector3[] samples = {
            new Vector3(1f, 0f, 0f), new Vector3(1f, 90f, 0f), new Vector3(2f, 0f, 90f),
            new Vector3(1.5f, -45f, 30f), new Vector3(3f, 135f, -60f), new Vector3(0.5f, 200f, 10f),
        };
        float maxErr = 0f;
        foreach (Vector3 s in samples)
        {
            float r = s.x, az = s.y * Mathf.Deg2Rad, el = s.z * Mathf.Deg2Rad;
            Vector3 fromFormula = new Vector3(
                r * Mathf.Cos(el) * Mathf.Sin(az), r * Mathf.Sin(el), r * Mathf.Cos(el) * Mathf.Cos(az));
            Vector3 fromRotation = Quaternion.AngleAxis(s.y, Vector3.up) * Quaternion.AngleAxis(-s.z, Vector3.right)
                * Vector3.forward * r;
            float err = Vector3.Distance(fromFormula, fromRotation);
            maxErr = Mathf.Max(maxErr, err);
            Debug.Log("Polar (r,az,el)=" + s + " -> " + fromFormula + " rotation gives " + fromRotation + " err=" + err);
        }
        Debug.Log("TestPolarConversion max err=" + maxErr);
    }

    /// <summary>
    /// Self-check: sample points go cartesian -> (radius, azimuth, elevation) -> cartesian and the
    /// round-trip error of each is logged.
    /// </summary>
    public static void TestPolarConversionToFrom()
    {
        Vector3[] samples = {
            Vector3.forward, Vector3.right, Vector3.back * 2f, Vector3.up, Vector3.down * 0.5f,
            new Vector3(1f, 2f, 3f), new Vector3(-4f, 0.5f, -1f), new Vector3(0.3f, -0.7f, -2f),
        };
        float maxErr = 0f;
        foreach (Vector3 p in samples)
        {
            float r = p.magnitude;
            float az = Mathf.Atan2(p.x, p.z);
            float el = Mathf.Atan2(p.y, Mathf.Sqrt(p.x * p.x + p.z * p.z));
            Vector3 back = new Vector3(
                r * Mathf.Cos(el) * Mathf.Sin(az), r * Mathf.Sin(el), r * Mathf.Cos(el) * Mathf.Cos(az));
            float err = Vector3.Distance(p, back);
            maxErr = Mathf.Max(maxErr, err);
            Debug.Log("Polar round trip " + p + " -> (r=" + r + ", az=" + az * Mathf.Rad2Deg + ", el="
                + el * Mathf.Rad2Deg + ") -> " + back + " err=" + err);
        }
        Debug.Log("TestPolarConversionToFrom max err=" + maxErr);
    }
}
