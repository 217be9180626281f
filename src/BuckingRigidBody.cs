/*
 * Moves a kinematic target body with a sinusoidal back-and-forth velocity along shiftAxis and a
 * sinusoidal rocking angular velocity about rockAxis, advancing one fixed step per physics frame.
 * StepFrame evaluates both velocities at the shared _time, records the target's pre-move position,
 * integrates the target's position and rotation over Time.fixedDeltaTime, stamps this body's
 * rigidbody state into the jerk/acceleration tracker, and only then advances _time. When
 * doRandomStaConditions is set, the random initial conditions draw frequencies and amplitudes from
 * the BuckingBodySettings ranges. OnAgentReset seeds the rigidbody with the velocities of the last
 * completed step.
 */
using UnityEngine;

public class BuckingRigidBody : GroundRigidBodyConstrainedToKinematic
{
    public BuckingRigidBody.BuckingBodySettings randomSettings;
    public bool doRandomStaConditions = false;
    /// <summary>
    /// Set to zero on random start conditions; the velocity functions shown here do not read it.
    /// </summary>
    public float phase;
    /// <summary>
    /// Extra linear amplitude added to amplitude in Velo; StepFrame decays it toward zero.
    /// </summary>
    public float impulsAmp;
    public float db_MaxRotDelta;
    public float db_MaxRotDelta_this_kinematic;

    /// <summary>
    /// Cycles per second of the linear shift; a value of 3 gives a period of about 0.333 s.
    /// </summary>
    public float frequency = 3.0f;
    public float amplitude = 0.015f;
    public float rockFrequency = 3.0f;
    public float rockAmplitude = 3.0f;
    public Vector3 rockAxis = Vector3.right;
    public Vector3 shiftAxis = Vector3.right;


    /// <summary>
    /// Min/max ranges read by ChooseRandomInitialConditions via Random.Range, one pair per
    /// oscillation parameter.
    /// </summary>
    [System.Serializable]
    public class BuckingBodySettings
    {
        public float frequencyMin;
        public float frequencyMax;

        public float amplitudeMin;
        public float amplitudeMax;

        public float rockFrequencyMin;
        public float rockFrequencyMax;

        public float rockAmplitudeMin;
        public float rockAmplitudeMax;
    }

    protected override void ChooseRandomInitialConditions()
    {
        base.ChooseRandomInitialConditions();

        if (doRandomStaConditions==false)
            return;

        phase = 0.0f;
        frequency = Random.Range(randomSettings.frequencyMin, randomSettings.frequencyMax);
        amplitude = Random.Range(randomSettings.amplitudeMin, randomSettings.amplitudeMax);

        rockFrequency = Random.Range(randomSettings.rockFrequencyMin, randomSettings.rockFrequencyMax);
        rockAmplitude = Random.Range(randomSettings.rockAmplitudeMin, randomSettings.rockAmplitudeMax);

        shiftAxis = Random.onUnitSphere;

        // Scaling y by 0.3 before renormalizing leans the rocking axis toward horizontal, e.g.
        // (0.6, 0.8, 0) becomes (0.6, 0.24, 0) and then about (0.928, 0.371, 0).
        rockAxis = Random.onUnitSphere;
        rockAxis.y *= 0.3f;
        rockAxis.Normalize();
    }

    public override void Validate()
    {
        base.Validate();
    }

    public override void StepFrame(int frm)
    {
        // Repeated calls for the same frame do nothing; _frameUpdated then advances by one per
        // accepted call, not to frm.
        if (frm <= _frameUpdated)
        {
            return;
        }
        _frameUpdated++;

        Vector3 targVelo = Velo(_time);
        float wMag;
        Vector3 targAngVelo = AngVelo(_time, out wMag);
        _targVelocity = targVelo;
        _targAngularVelocity = targAngVelo;


        // Captured before the move below, so _targPosition is where the target was at the start of
        // this step.
        _targPosition = kenematicTargetBody.transform.position;
        kenematicTargetBody.transform.position += _targVelocity * Time.fixedDeltaTime;

        // wMag is a signed angular speed in rad/s, converted to degrees for this step: wMag 3 with
        // a 0.02 s step turns about 3.44 degrees.
        kenematicTargetBody.transform.rotation *= Quaternion.AngleAxis(wMag * Time.fixedDeltaTime * Mathf.Rad2Deg, rockAxis.normalized);

        db_MaxRotDelta = Mathf.Max(db_MaxRotDelta, Quaternion.Angle(startRot, kenematicTargetBody.transform.rotation));
        db_MaxRotDelta_this_kinematic = Mathf.Max(db_MaxRotDelta_this_kinematic, Quaternion.Angle(transform.rotation, kenematicTargetBody.transform.rotation));
        // Lerp toward zero by 0.02 multiplies impulsAmp by 0.98 each step, e.g. 1.0, 0.98, 0.9604.
        impulsAmp = Mathf.Lerp(impulsAmp, 0.0f, 0.02f);

        _jerkAndAccelerationTracker.StampForFrame(frm, transform.position, transform.rotation,
                                                    _rb.velocity, _rb.angularVelocity);

        // Advanced after the velocities were evaluated, so this step used the previous value of
        // _time.
        _time += Time.fixedDeltaTime;

        //THIS IS USED FOR INTEGRITY STATS -- KEEP TRACK OF
        inegrityWldPos = this.transform.position;
        integrityWldRot = this.transform.rotation;


        BuckingRigidBodyTester brbt = GetComponent<BuckingRigidBodyTester>();
        if (brbt != null)
        {
            brbt.DoStep();
        }
    }

    public override void OnAgentReset()
    {
        // StepFrame evaluated the last velocities at _time before incrementing it, so _time minus
        // one step reproduces them.
        _rb.velocity = Velo(_time - Time.fixedDeltaTime);
        float wMag;
        _rb.angularVelocity = AngVelo(_time - Time.fixedDeltaTime, out wMag);

        base.OnAgentReset();
    }


    Vector3 Velo(float time)
    {
        // Zero velocity at time 0, peaking at (amplitude + impulsAmp) a quarter period later along
        // shiftAxis.
        return shiftAxis * (amplitude+impulsAmp) * Mathf.Sin(0.0f + time * frequency * 2.0f * Mathf.PI);
    }

    Vector3 AngVelo(float time, out float wMag)
    {
        wMag = Mathf.Sin(time * rockFrequency * 2.0f * Mathf.PI) * rockAmplitude;
        return rockAxis * wMag;
    }

    /// <summary>
    /// Uses the slowest frequencies with the largest amplitudes, then integrates 1000 fixed steps
    /// from the origin exactly as StepFrame does and logs the largest distance and angle reached.
    /// </summary>
    [ContextMenu("Test AngVelo")]
    void TestAngVelo()
    {
        frequency = randomSettings.frequencyMin;
        amplitude = randomSettings.amplitudeMax;

        rockFrequency = randomSettings.rockFrequencyMin;
        rockAmplitude = randomSettings.rockAmplitudeMax;

        Vector3 pos = Vector3.zero;
        Quaternion rot = Quaternion.identity;
        float maxDist = 0.0f;
        float maxAngle = 0.0f;
        float time = 0.0f;
        for (int i=0; i<1000; i++)
        {
            Vector3 velo = Velo(time);
            float wMag;
            Vector3 angVelo = AngVelo(time, out wMag);
            pos += velo * Time.fixedDeltaTime;

            rot *= Quaternion.AngleAxis(wMag * Time.fixedDeltaTime * Mathf.Rad2Deg, rockAxis.normalized);

            maxDist = Mathf.Max(maxDist, Vector3.Distance(Vector3.zero, pos));
            maxAngle = Mathf.Max(maxAngle, Quaternion.Angle(rot, Quaternion.identity));

            time += Time.fixedDeltaTime;
        }

        Debug.Log("MaxDis: " + maxDist + "  maxRot " + maxAngle);
    }
}
