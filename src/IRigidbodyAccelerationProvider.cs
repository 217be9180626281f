/*
 * Extends the velocity provider with per-frame acceleration, jerk and apparent gravity queries.
 * GetApparentGravity returns a vector and also reports gravity direction, gravity strength, and
 * ground acceleration and jerk through out parameters.
 */
using UnityEngine;

public interface IRigidbodyAccelerationProvider : IKinematicRigidbodyVelocityProvider
{
    void Validate();

    Vector3 GetAccelerationAtPnt(Vector3 point, int frm);

    void GetAccelerationAndJerkAtPoint(Vector3 point_wld, out Vector3 acc_wld, out Vector3 jerk_wld, int frm);

    Vector3 GetApparentGravity(Vector3 pnt, int frm, out Vector3 calcedGravityDir, out float calcedGravityStrength
        , out Vector3 grndAcc_wld, out Vector3 grndJerk_wld);

    Quaternion CalculateGravUp2ApparentGravityUpRotation(Vector3 apparentGravityUp_wld);

    void StepFrame(int frm);


    void OnAgentReset();

    void RememberStartConditionsAndStep();
}
