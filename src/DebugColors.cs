using UnityEngine;

/// <summary>
/// Colours for gizmos that Unity's Color has no name for.
/// </summary>
public static class DebugColors
{
    public static readonly Color orange = new Color(1f, 0.5f, 0f, 1f);
    // Translucent orange.
    public static readonly Color orangeTr = new Color(1f, 0.5f, 0f, 0.5f);
}
