using UnityEngine;
using UnityEngine.Assertions;
using System.Linq;

/// <summary>
/// Picks a horizontal heading for the base frame from the torso pose, the ground velocity or the
/// spin of the centre of mass, all worked in the apparent gravity frame.
/// </summary>
public class BaseFrameFinder
{


    /// <summary>
    /// Despite the name this holds a cosine, not degrees: cos(30°) is about 0.866, so it is
    /// compared against a dot product of unit vectors.
    /// </summary>
    public static float STANDING_ANGLE_2_UP_THRESHOLD_DEG = Mathf.Cos(30 * Mathf.Deg2Rad);

    //ground speed must be above this for Ground Speed to be used as the heading.
    public const float TUMBLING_SPEED_THRESHOLD = 1.6f;
    //also if the angular veloy is high the ground frame Relative velocity is not a good heading for the basefrmae
    public const float TUMBLING_ANG_VEL_THRESHOLD = 3f;


    /// <summary>
    /// Returns a horizontal heading in the apparent gravity frame.
    /// If the torso is tilted away from up, the groin to head direction is projected
    /// onto the horizontal plane, otherwise the body forward is projected.
    /// </summary>
    /// <returns>The heading wld.</returns>
    /// <param name="wld2ag">World to current apparetn gravity frame.</param>
    /// <param name="groinToHead_wld">Groin to head direction of the agent.</param>
    /// <param name="bodyForward_wld">Body forward direction of the agent.</param>
    public static Vector3 CalcHeading_Wld(Quaternion wld2ag, Vector3 groinToHead_wld, Vector3 bodyForward_wld) {

        Vector3 forwardHeading_Wld;

        Vector3 groinToHead_agFrm = wld2ag * groinToHead_wld;
        Vector3 bodyForward_agFrm = wld2ag * bodyForward_wld;

        Vector3 targetHeading_agFrm;
        // Below the threshold the torso is more than 30° from vertical, so groin to head still has
        // a usable horizontal part. Near upright that part shrinks towards zero and body forward
        // is used instead.
        if (Mathf.Abs(Vector3.Dot(
            groinToHead_agFrm,
            Vector3.up
        )) < BaseFrameFinder.STANDING_ANGLE_2_UP_THRESHOLD_DEG) {
            // Dropping y and normalizing projects onto the horizontal plane of the apparent
            // gravity frame.
            targetHeading_agFrm = groinToHead_agFrm;
            targetHeading_agFrm.y = 0;
            targetHeading_agFrm.Normalize();

        } else {
            Vector3 targBodyForwardProjectedOntoHrzPlane = bodyForward_agFrm;
            targBodyForwardProjectedOntoHrzPlane.y = 0;
            targBodyForwardProjectedOntoHrzPlane.Normalize();
            targetHeading_agFrm = targBodyForwardProjectedOntoHrzPlane;
        }

        // Rotates back to world; the result stays horizontal in the apparent gravity frame, not in
        // world space.
        forwardHeading_Wld = (Quaternion.Inverse(wld2ag) * targetHeading_agFrm);
        return forwardHeading_Wld;
    }




#pragma warning disable CS0168 // Variable is declared but never used
    /// <summary>
    /// The order sets priority: ground velocity first, then angular velocity, then torso pose. Each
    /// later step runs only if no earlier one produced a heading.
    /// </summary>
    public static Vector3 CalcHeadingConsideringVeloAndFacing_Wld(Quaternion wld2ag, Vector3 groinToHead_wld
        , Vector3 bodyForward_wld, Vector3 veloCom_wld, Vector3 angVeloCom_wld, out string db_str) {


        Vector3 veloCom_agFrm = wld2ag * veloCom_wld;
        Vector3 angVelocom_agFrm = wld2ag * angVeloCom_wld;

        // Only the horizontal part counts, so falling straight down never passes the speed test.
        veloCom_agFrm.y = 0;
        float groundSpeed = veloCom_agFrm.magnitude;
        //using the ag frame vs wld has a small but real difference
        bool hasCalcedABaseFrame = false;
        Vector3 base_wld = Vector3.one;
        db_str = "";
        // Above 1.6 the direction of travel beats the pose, because the pose spins while the body
        // tumbles.
        if (groundSpeed > TUMBLING_SPEED_THRESHOLD) {

            hasCalcedABaseFrame = true;
            var v = veloCom_agFrm; v.Normalize();
            base_wld = Quaternion.Inverse(wld2ag) * v;

            if (UnityEngine.Application.isEditor)
                db_str = "CalcedBaseFrameUsingGroundSpeed: " + groundSpeed;
        }

        if (!hasCalcedABaseFrame) {
            if (angVelocom_agFrm.magnitude > TUMBLING_ANG_VEL_THRESHOLD) {
                // A spin about a horizontal axis rolls the body along up × axis. A spin about up
                // gives a short cross product and is rejected below.
                Vector3 heading = Vector3.Cross(angVelocom_agFrm, Vector3.up);
                // This checks the horizontal part of the spin, since the cross product with up
                // drops the vertical part; the same 3 threshold is reused.
                if ( ( heading ).magnitude > TUMBLING_ANG_VEL_THRESHOLD) {
                    hasCalcedABaseFrame = true;
                    heading.Normalize();
                    base_wld = Quaternion.Inverse(wld2ag) * heading;
                    if (UnityEngine.Application.isEditor)
                        db_str = "CalcedBaseFrameUsingAngularVelo: " + angVelocom_agFrm;
                }

                else if (UnityEngine.Application.isEditor)
                    db_str = "FailedUsingAngularVeloTooVertical: " + angVelocom_agFrm;

            }
        }

        if (!hasCalcedABaseFrame) {
            hasCalcedABaseFrame = true;
            // Fallback when moving and spinning slowly: use the pose-based heading.
            base_wld = CalcHeading_Wld(wld2ag, groinToHead_wld, bodyForward_wld);
            base_wld.Normalize();
            if (UnityEngine.Application.isEditor)
                db_str += "  CalcedBaseFrameUsingBodyTorsoFwd";
        }


        return base_wld;

    }
#pragma warning restore CS0168 // Variable is declared but never used


}
