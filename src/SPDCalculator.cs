using UnityEngine;

public class SPDFloatCalculator
{
    public float kp, kd;

    /// <summary>
    /// Stable PD: the spring uses the position predicted one fixed step ahead, and the damping
    /// accounts for the acceleration the force itself causes in that step, so large gains stay
    /// stable.
    /// </summary>
    public float ComputeSDPForce(
        float position, float velocity, 
        float p_desired_next, float velocityDesired, 
        float mass)
    {
        // simulate at velocity for 1/60s
        float dtForce = Time.fixedDeltaTime;

        // this is the position we would reach after dtForce due to the current velocity
        float displacementFromVelocity =  position + dtForce * velocity;
        float PD = -kp * (displacementFromVelocity - p_desired_next) - kd * velocity;// This is minus propF
        // Acceleration implied by the force over the step, found implicitly; the kd*dt term in the
        // denominator is the damping response in that step.
        float propF = PD / (mass + kd * dtForce);

        return PD - kd * (dtForce * propF - velocityDesired);// final force
    }
}

public class SPDVector3Calculator
{
    public float kp, kd;

    public Vector3 ComputeSDPForce(
        Vector3 position, Vector3 velocity,
        Vector3 p_desired_next, Vector3 velocityDesired,
        float mass, Vector3 externalForces)
    {
        // simulate at velocity for 1/60s
        float dtForce = Time.fixedDeltaTime;

        // this is the position we would reach after dtForce due to the current velocity
        Vector3 displacementFromVelocity = position + dtForce * velocity;
        Vector3 PD = -kp * (displacementFromVelocity - p_desired_next) - kd * velocity;// This is minus propF
        // External forces are included in the predicted acceleration so the damping term accounts
        // for them, but they are not added to the returned force.
        Vector3 propF = (PD + externalForces) / (mass + kd * dtForce);

        return PD - kd * (dtForce * propF - velocityDesired);// final force
    }
}

public class SPDQuaternionCalculator
{
    public float kp, kd;

    #region simple pd controller
    /// <summary>
    /// Explicit PD in world space, scaled by the inertia tensor in its principal frame so each axis
    /// gets a torque matching its inertia.
    /// </summary>
    public Vector3 ComputeTorqueSimplePID(Quaternion desiredRotation, Transform transform, Rigidbody rigidbody)
    {
        // https://pdfs.semanticscholar.org/0609/bab6658f59a3b63d10145d6dcd1f4c628f3c.pdf
        Vector3 axis;
        float angle;

        Quaternion errorProduct = desiredRotation * Quaternion.Inverse(transform.rotation);
        if (errorProduct.w < 0) errorProduct = new Quaternion(-errorProduct.x, -errorProduct.y, -errorProduct.z, -errorProduct.w);

        errorProduct.ToAngleAxis(out angle, out axis);

        axis.Normalize();
        // ToAngleAxis gives degrees, so the angle scale is applied through the axis before kp
        // multiplies them.
        axis *= Mathf.Deg2Rad;

        // compute the error residuals
        Vector3 torque = kp * axis * angle - kd * rigidbody.angularVelocity;

        // transform a torque in the global frame of reference into this frame of reference.
        Quaternion iRotation = (transform.rotation * rigidbody.inertiaTensorRotation);
        torque = Quaternion.Inverse(iRotation) * torque;
        // multiply the torque by the inenrtia relative
        torque.Scale(rigidbody.inertiaTensor);
        // transform back from the inertia tensor frame of reference into the world frame of reference
        torque = iRotation * torque;

        return torque;
    }
    #endregion

    #region SDPController
    /// <summary>
    /// This still uses q = q * e^(w dt), but it assumes the existance of new angular momentum
    /// and has a damping term that is aware of angular momentum
    /// so at w=0 the the damping term totally goes away if q = qd
    /// </summary>
    public Vector3 ComputeTorqueSDP(
        Vector3 r,
        Quaternion desiredRotation,
        Vector3 desiredAngularVelocity,
        float mass, Vector3 w)
    {
        float dt = Time.fixedDeltaTime;
        float targetW = w.magnitude; // rad / s
        Quaternion currentRotation;
        if (targetW < 1e-7f)
        {
            currentRotation = Quaternion.identity;
        }
        else
        {
            currentRotation = Quaternion.AngleAxis(targetW * dt * Mathf.Rad2Deg, w / targetW);
        }

        Quaternion diffQ = (desiredRotation * Quaternion.Inverse(currentRotation));
        if (diffQ.w < 0) diffQ = new Quaternion(-diffQ.x, -diffQ.y, -diffQ.z, -diffQ.w);
        float errAngle;
        Vector3 errAxis;
        diffQ.ToAngleAxis(out errAngle, out errAxis);
        errAxis.Normalize();
        errAngle *= Mathf.Deg2Rad;

        // the negative damp term ensures that angular momentum cannot drive the spring infinitely fast
        var springTerm = kp * errAxis * errAngle - kd * w;

        Vector3 mGeom = Vector3.one * (mass * Vector3.Dot(r, r));

        Vector3 t_instant = Vector3.zero;
        t_instant.x = springTerm.x / (mGeom.x + kd * dt);
        t_instant.y = springTerm.y / (mGeom.y + kd * dt);
        t_instant.z = springTerm.z / (mGeom.z + kd * dt);
        Vector3 t_Final = springTerm - kd * (t_instant * dt - desiredAngularVelocity);
        // Logs every call.
        Debug.Log("Compute torque prop part=" + kp * errAxis * errAngle +
            " damp part=" + -kd * (w + t_instant * dt - desiredAngularVelocity));

        t_Final.Scale(mGeom);
        return t_Final;
    }

    /// <summary>
    /// This converts force and torques to the local frame
    /// where the proportional and derivative terms are computed as if they are
    /// along the principal axes of the inertia tensor.
    /// 
    /// After it computes them in the body frame it converts them back to our desired frame
    /// of reference.
    /// </summary>
    public Vector3 ComputeTorqueSPD(
        Quaternion desiredRotation,
        Vector3 desiredAngularVelocity,
        Quaternion currentRotation,
        Vector3 currentAngularVelo,
        Vector3 inertiaTensorDiagonal,
        Quaternion inertiaTensorRot,
        Vector3 externalTorques)
    {
        // simulate at velocity for 1/60s
        float dt = Time.fixedDeltaTime;
        // Predicts the rotation one fixed step ahead at the current angular velocity so the error
        // is measured against where the body is heading.
        float currentOmega = currentAngularVelo.magnitude;
        Quaternion currentQAxisAngle;
        if (currentOmega < 1e-7f)
        {
            currentQAxisAngle = Quaternion.identity;
        }
        else
        {
            currentQAxisAngle = Quaternion.AngleAxis(currentOmega*dt*Mathf.Rad2Deg, currentAngularVelo/currentOmega );
        }

        Quaternion currentRotationSDP = (currentRotation * currentQAxisAngle);


        // Desired quat error which (when applied together with the 
        // current angular velo) will lead us to the desired rotation
        Vector3 errAngleVector;
        float errAngleDeg;
        Quaternion diffQ = desiredRotation * Quaternion.Inverse(currentRotationSDP);
        // q and -q are the same rotation; forcing w >= 0 picks the short way so the error angle is
        // at most 180 degrees.
        if (diffQ.w < 0)
        {
            diffQ.x = -diffQ.x;
            diffQ.y = -diffQ.y;
            diffQ.z = -diffQ.z;
            diffQ.w = -diffQ.w;
        }
        diffQ.ToAngleAxis(out errAngleDeg, out errAngleVector);
        errAngleVector.Normalize();
        errAngleDeg *= Mathf.Deg2Rad;

        // the negative damp term ensures that angular momentum cannot drive the spring infinitely fast
        var springTerm = kp * errAngleVector * errAngleDeg - kd * currentAngularVelo;



        // The rotation needs to be accounted that we are transforming the rigidbodys
        // inertia tensor locally as we apply the torque.
        // So we compute this spring term in a frame of reference that is aligned with
        // the inertia tensor at the current rotation.
        Quaternion toTensorFrame = currentRotation * inertiaTensorRot;
        Quaternion invRotation = Quaternion.Inverse(toTensorFrame);
        Vector3 t_instant;
        Vector3 springTermInIntertiaFrame = invRotation * (springTerm + externalTorques);
        Vector3 mGeom = inertiaTensorDiagonal;
        t_instant.x = springTermInIntertiaFrame.x / (mGeom.x + kd * dt);
        t_instant.y = springTermInIntertiaFrame.y / (mGeom.y + kd * dt);
        t_instant.z = springTermInIntertiaFrame.z / (mGeom.z + kd * dt);
        t_instant = toTensorFrame * t_instant;
        Vector3 t_Final = springTerm - kd * (t_instant * dt - desiredAngularVelocity);
        t_Final = invRotation * t_Final;

        // Scaling by the principal inertias in the tensor frame turns angular acceleration into
        // torque.
        t_Final.Scale(mGeom);
        t_Final = toTensorFrame * t_Final;
        return t_Final;
    }
    private string PrintQuaternion(Quaternion q)
    {
        Vector3 axis;
        float angleD;
        q.ToAngleAxis(out angleD, out axis);
        return "euler " + q.eulerAngles + " ang " + angleD + " axis " + axis + " Q=" + q;
    }
    #endregion
}
