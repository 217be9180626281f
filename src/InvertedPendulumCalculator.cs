/*
 * Static inverted-pendulum formulas on the horizontal x and z axes, with y up. One computes a
 * clamped foot placement from current and target velocity. Two others convert between a desired
 * horizontal ground acceleration and a unit body tilt vector, and each is the inverse of the
 * other.
 */
using UnityEngine;

public class InvertedPendulumCalculator
{
    // x right
    // y up
    // z forward
    public static Vector3 ComputeFootPlacement(
        float gravity,
        float alpha,
        float maxStepLength,
        Vector3 velocity,
        Vector3 velocityTarget,
        float comHeightAboveFeet)
    {
        // Each horizontal axis is solved on its own and y is always zero. The combined step is
        // then scaled down to maxStepLength if it is longer, keeping its direction.
        var step = new Vector3(
            ComputeFootPlacement2D(gravity, alpha, velocity.x, velocityTarget.x, comHeightAboveFeet),
            0f,
            ComputeFootPlacement2D(gravity, alpha, velocity.z, velocityTarget.z, comHeightAboveFeet));

        if(step.magnitude > maxStepLength)
        {
            step = step.normalized * maxStepLength;
        }

        return step;
    }

    // X or Z is the view of the 2D system
    private static float ComputeFootPlacement2D(
        float gravity,
        float alpha,
        float velocity,
        float targetVelocity,
        float comHeightAboveFuturePointOfSupport)
    {
        // Computes v·sqrt(h/g + v²/(4g²)) − alpha·vt. For example, g 9.81, h 1, v 1 and alpha 0
        // give sqrt(0.1019 + 0.0026) ≈ 0.323. A gravity of zero divides by zero.
        return velocity * Mathf.Sqrt(
              comHeightAboveFuturePointOfSupport / gravity
            + velocity * velocity / (4f * gravity * gravity))
            - alpha * targetVelocity;
    }

    // positive accel we need to wiggle we need to compensate our body by forward tilting
    public static Vector3 ComputeTiltedAlignmentToAchieveDesiredGroundAcceleration(
        float gravityMag,
        Vector3 desiredAccelerationFlat)
    {
        // Without positive gravity there is no tilt to solve for, so the result is straight up.
        if(gravityMag <= 0.0f) return new Vector3(0f, 1f, 0f);
        // Each axis tilts by atan(a/g). Taking the sine gives that axis's component, and y fills
        // the rest of the unit length. For example, a.x equal to g gives 45°, so x and y are both
        // 0.707. If x² + z² goes above 1, Sqrt gets a negative value and y becomes NaN.
        var thetaX = Mathf.Atan(desiredAccelerationFlat.x / gravityMag);
        var thetaZ = Mathf.Atan(desiredAccelerationFlat.z / gravityMag);

        var outx = Mathf.Sin(thetaX);
        var outz = Mathf.Sin(thetaZ);

        var outy = Mathf.Sqrt(1f - outx * outx - outz * outz);

        return new Vector3(outx, outy, outz);
    }

    public static Vector3 ComputeDesiredGroundAccelerationFromBodyTilt(
        float gravityMag,
        Vector3 tilt)
    {
        Vector3 flatAccel;
        // Reverses the function above one axis at a time. For example, a component of 0.707 gives
        // 45° through asin, and tan(45°)·g gives an acceleration of g.
        var rx = Mathf.Asin(tilt.x);
        var rz = Mathf.Asin(tilt.z);

        flatAccel.x = Mathf.Tan(rx) * gravityMag;
        flatAccel.y = 0f;
        flatAccel.z = Mathf.Tan(rz) * gravityMag;
        return flatAccel;
    }
}
