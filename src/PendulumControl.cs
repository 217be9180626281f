/*
 * Draws a white reference up ray and, in blue, the body tilt that the inspector gravity and
 * desiredAcceleration ask for, both from the world origin.
 */
using UnityEngine;

public class PendulumControl : MonoBehaviour
{
    public float gravity;
    public Vector3 desiredAcceleration;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawRay(Vector3.zero, Vector3.up);
        Gizmos.color = Color.blue;
        Gizmos.DrawRay(Vector3.zero,
            InvertedPendulumCalculator.ComputeTiltedAlignmentToAchieveDesiredGroundAcceleration(
                gravity,
                desiredAcceleration));
    }
}
