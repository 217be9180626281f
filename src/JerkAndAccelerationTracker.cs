/*
 * Keeps up to four recent frames of a rigid body's center-of-mass pose and velocities, and
 * estimates linear acceleration and jerk at a world point by finite differences of that point's
 * velocity over the stored frames. StampForFrame adds the newest sample or replaces it if the
 * frame repeats. CalcLinearAccAndJerkAtPoint expresses the point in the newest pose's local space
 * and places it in each older pose, so it follows the same body-fixed point back in time before
 * differentiating. Results are cached per frame and point, and Reset empties the history so
 * estimates start again from zero.
 */
using CircularBuffer;
using UnityEngine;
[System.Serializable]
public class JerkAndAccelerationTracker
{
    /// <summary>
    /// Together with _frameCalcedJerkAndAcc, forms the key for the cached acceleration and jerk.
    /// </summary>
    private Vector3 _cachedCalcPnt;
    private Vector3 _cachedAcceleration_wld;
    private Vector3 _cachedJerk_wld;
    /// <summary>
    /// Index 0 of every buffer is the newest sample; the five buffers are always pushed together,
    /// so the same index refers to the same frame in each.
    /// </summary>
    public CircularBuffer<int> frameStamp = new CircularBuffer<int>(4);
    public CircularBuffer<Vector3> position_wld = new CircularBuffer<Vector3>(4);
    public CircularBuffer<Quaternion> rotation_wld = new CircularBuffer<Quaternion>(4);
    public CircularBuffer<Vector3> velocity_wld = new CircularBuffer<Vector3>(4);
    public CircularBuffer<Vector3> angularVelocity_wld = new CircularBuffer<Vector3>(4);
    /// <summary>
    /// Scratch storage for the point's velocity in each stored frame; only the first Size entries
    /// are written by a calculation.
    /// </summary>
    [System.NonSerialized]
    public Vector3[] _velAtPnt_wld = new Vector3[4];
    /// <summary>
    /// Editor diagnostics: distances, angles in degrees, and velocity changes between consecutive
    /// samples; three slots fit the three gaps between four samples.
    /// </summary>
    public float[] db_posDeltas = new float[3];
    public float[] db_rotDeltas = new float[3];
    public float[] db_veloDeltas = new float[3];
    /// <summary>
    /// Plain-array copies of the buffers, refreshed on every stamp; entries beyond the current Size
    /// keep older values.
    /// </summary>
    public Vector3[] tmp_pos = new Vector3[4];
    public Vector3[] tmp_velocity = new Vector3[4];
    public Vector3[] tmp_angvelo = new Vector3[4];
    public Quaternion[] tmp_rot = new Quaternion[4];
    /// <summary>
    /// -1 marks that no calculation has been cached yet.
    /// </summary>
    private int _frameCalcedJerkAndAcc = -1;

    public void StampForFrame(int frm, Vector3 posCOM_wld, Quaternion rotCOM_wld, Vector3 veloCOM_wld, Vector3 angVeloCOM_wld)
    {
        // A second stamp in the same frame replaces the newest sample instead of adding one, so
        // the history holds at most one sample per frame.
        if (frameStamp.Size > 0 && frm == frameStamp[0])
        {//there is already a record for this frame - overwrite it with the current state
            position_wld[0] = posCOM_wld;
            rotation_wld[0] = rotCOM_wld;
            velocity_wld[0] = veloCOM_wld;
            angularVelocity_wld[0] = angVeloCOM_wld;
        }
        else
        {//there is not yet a record of this frame - push the current state to the stack
            frameStamp.PushFront(frm);
            position_wld.PushFront(posCOM_wld);
            rotation_wld.PushFront(rotCOM_wld);
            velocity_wld.PushFront(veloCOM_wld);
            angularVelocity_wld.PushFront(angVeloCOM_wld);
        }

        // Copies from newest (i = 0) to oldest.
        for (int i = 0; i < position_wld.Size; i++)
        {
            tmp_pos[i] = position_wld[i];
            tmp_velocity[i] = velocity_wld[i];
            tmp_angvelo[i] = angularVelocity_wld[i];
            tmp_rot[i] = rotation_wld[i];
        }
    }

    public void DoDrawGizmos(Vector3 p_wld)
    {

        // The code below reads indices 0 to 3 directly, so it needs a full history.
        if (position_wld.Size < 4) return;
        Gizmos.color = Color.black;
        for (int i = 0; i < position_wld.Size; i++)
        {
            // Each sample moves the colour 20% further from black toward red, so the newest sample
            // is drawn darkest.
            Gizmos.color = Color.Lerp(Gizmos.color, Color.red, 0.2f);
            Gizmos.DrawRay(position_wld[i], velocity_wld[i]);
            Gizmos.DrawWireSphere(position_wld[i] + velocity_wld[i], 0.2f);

            Gizmos.DrawRay(position_wld[i], angularVelocity_wld[i]);
            Gizmos.DrawSphere(position_wld[i], 0.3f);
        }
        // The point in the newest pose's local space; mapping it through each stored pose gives
        // where that body point was in that frame.
        Vector3 p_lcl = TransformUtils.InverseTransformPointWld2Local(position_wld[0], rotation_wld[0], p_wld);
        Vector3[] velsAtPoint_wld = new Vector3[4];
        Vector3[] pointsWorld_wld = new Vector3[4];
        pointsWorld_wld[0] = TransformUtils.TransformPointLocal2Wld(position_wld[0], rotation_wld[0], p_lcl);
        velsAtPoint_wld[0] = VelocityUtils.GetVelocityAtPointOnBody_wld(position_wld[0], velocity_wld[0], angularVelocity_wld[0], pointsWorld_wld[0]);
        pointsWorld_wld[1] = TransformUtils.TransformPointLocal2Wld(position_wld[1], rotation_wld[1], p_lcl);
        velsAtPoint_wld[1] = VelocityUtils.GetVelocityAtPointOnBody_wld(position_wld[1], velocity_wld[1], angularVelocity_wld[1], pointsWorld_wld[1]);
        pointsWorld_wld[2] = TransformUtils.TransformPointLocal2Wld(position_wld[2], rotation_wld[2], p_lcl);
        velsAtPoint_wld[2] = VelocityUtils.GetVelocityAtPointOnBody_wld(position_wld[2], velocity_wld[2], angularVelocity_wld[2], pointsWorld_wld[2]);
        pointsWorld_wld[3] = TransformUtils.TransformPointLocal2Wld(position_wld[3], rotation_wld[3], p_lcl);
        velsAtPoint_wld[3] = VelocityUtils.GetVelocityAtPointOnBody_wld(position_wld[3], velocity_wld[3], angularVelocity_wld[3], pointsWorld_wld[3]);

        Gizmos.color = DebugColors.orange;
        for (int i = 0; i < position_wld.Size; i++)
        {
            Gizmos.color = Color.Lerp(Gizmos.color, Color.green, 0.2f);
            Gizmos.DrawRay(pointsWorld_wld[i], velsAtPoint_wld[i]);
            Gizmos.DrawSphere(pointsWorld_wld[i], 0.05f);
        }

    }


    /// <summary>
    /// Attempts to caculate acceleration from independent frames, all in world space. if fails, returns zero
    /// </summary>
    /// <param name="frm"></param>
    /// <param name="p_wld"></param>
    /// <param name="acc_wld"></param>
    public void CalcLinearAccAndJerkAtPoint(int frm, Vector3 p_wld, out Vector3 acc_wld, out Vector3 jerk_wld)
    {
        // Recomputes only when the frame or the point changes; e.g. two calls for frame 10 at the
        // same point run the differences once and the second returns the cache.
        if (frm != _frameCalcedJerkAndAcc || p_wld != _cachedCalcPnt)
        {
            //calc
            if (frameStamp.Size == 4)
            {
                // Sample 0 uses p_wld directly because mapping p_lcl back through the newest pose
                // would give p_wld again.
                Vector3 p_lcl = TransformUtils.InverseTransformPointWld2Local(position_wld[0], rotation_wld[0], p_wld);
                _velAtPnt_wld[0] = VelocityUtils.GetVelocityAtPointOnBody_wld(position_wld[0], velocity_wld[0], angularVelocity_wld[0], p_wld);
                _velAtPnt_wld[1] = VelocityUtils.GetVelocityAtPointOnBody_wld(
                    position_wld[1], velocity_wld[1], angularVelocity_wld[1], TransformUtils.TransformPointLocal2Wld(position_wld[1], rotation_wld[1], p_lcl));
                _velAtPnt_wld[2] = VelocityUtils.GetVelocityAtPointOnBody_wld(
                    position_wld[2], velocity_wld[2], angularVelocity_wld[2], TransformUtils.TransformPointLocal2Wld(position_wld[2], rotation_wld[2], p_lcl));
                _velAtPnt_wld[3] = VelocityUtils.GetVelocityAtPointOnBody_wld(
                    position_wld[3], velocity_wld[3], angularVelocity_wld[3], TransformUtils.TransformPointLocal2Wld(position_wld[3], rotation_wld[3], p_lcl));

                // Backward differences use Time.fixedDeltaTime as the spacing, which assumes the
                // stored samples are exactly one fixed step apart.
                _cachedAcceleration_wld = FiniteDifferenceUtils.Backward_1_DerivativeFromFourSamp(_velAtPnt_wld, Time.fixedDeltaTime);
                _cachedJerk_wld = FiniteDifferenceUtils.Backward_2_DerivativeFromFourSamp(_velAtPnt_wld, Time.fixedDeltaTime);
            }
            else if (frameStamp.Size == 3)
            {
                // With three samples, both acceleration and jerk use three-point formulas.
                Vector3 p_lcl = TransformUtils.InverseTransformPointWld2Local(position_wld[0], rotation_wld[0], p_wld);
                _velAtPnt_wld[0] = VelocityUtils.GetVelocityAtPointOnBody_wld(position_wld[0], velocity_wld[0], angularVelocity_wld[0], p_wld);
                _velAtPnt_wld[1] = VelocityUtils.GetVelocityAtPointOnBody_wld(
                    position_wld[1], velocity_wld[1], angularVelocity_wld[1], TransformUtils.TransformPointLocal2Wld(position_wld[1], rotation_wld[1], p_lcl));
                _velAtPnt_wld[2] = VelocityUtils.GetVelocityAtPointOnBody_wld(
                    position_wld[2], velocity_wld[2], angularVelocity_wld[2], TransformUtils.TransformPointLocal2Wld(position_wld[2], rotation_wld[2], p_lcl));


                _cachedAcceleration_wld = FiniteDifferenceUtils.Backward_1_DerivativeFromThreeSamp(_velAtPnt_wld, Time.fixedDeltaTime);
                _cachedJerk_wld = FiniteDifferenceUtils.Backward_2_DerivativeFromThreeSamp(_velAtPnt_wld, Time.fixedDeltaTime);
            }
            else if (frameStamp.Size == 2)
            {
                Vector3 p_lcl = TransformUtils.InverseTransformPointWld2Local(position_wld[0], rotation_wld[0], p_wld);
                _velAtPnt_wld[0] = VelocityUtils.GetVelocityAtPointOnBody_wld(position_wld[0], velocity_wld[0], angularVelocity_wld[0], p_wld);
                _velAtPnt_wld[1] = VelocityUtils.GetVelocityAtPointOnBody_wld(
                    position_wld[1], velocity_wld[1], angularVelocity_wld[1], TransformUtils.TransformPointLocal2Wld(position_wld[1], rotation_wld[1], p_lcl));


                // Two samples give a first derivative only; jerk needs at least three, so it is
                // set to zero.
                _cachedAcceleration_wld = FiniteDifferenceUtils.Backward_1_DerivativeFromTwoSamp(_velAtPnt_wld, Time.fixedDeltaTime);
                _cachedJerk_wld = Vector3.zero;
            }
            else
            {
                // With zero or one sample no difference can be formed, so both results are zero.
                _cachedAcceleration_wld = Vector3.zero;
                _cachedJerk_wld = Vector3.zero;
            }
            // The key is stored even for zero results, so repeated calls stay cheap until a new
            // frame or point is asked for.
            _cachedCalcPnt = p_wld;
            _frameCalcedJerkAndAcc = frm;
        }
        //return last calc
        acc_wld = _cachedAcceleration_wld;
        jerk_wld = _cachedJerk_wld;


        // Runs on every call in the editor, including cached ones; i starts at 1, so at most three
        // deltas are written.
        if (Application.isEditor)
        {
            for (int i = 1; i < position_wld.Size; i++)
            {
                db_posDeltas[i - 1] = Vector3.Distance(position_wld[i], position_wld[i - 1]);
                db_rotDeltas[i - 1] = Quaternion.Angle(rotation_wld[i], rotation_wld[i - 1]);
                db_veloDeltas[i - 1] = Vector3.Distance(velocity_wld[i], velocity_wld[i - 1]);
            }
        }
    }

    /// <summary>
    /// Clears the history and the cache frame; the tmp and db arrays keep their last values until
    /// the next stamp or calculation.
    /// </summary>
    public void Reset()
    {
        frameStamp.Clear();
        position_wld.Clear();
        rotation_wld.Clear();
        velocity_wld.Clear();
        angularVelocity_wld.Clear();
        _frameCalcedJerkAndAcc = -1;
    }
}
