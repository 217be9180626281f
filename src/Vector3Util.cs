
public static class Vector3Util
{
    /// <summary>
    /// Below this a length or speed counts as zero.
    /// </summary>
    public const float EPS6 = 1e-6f;
}
