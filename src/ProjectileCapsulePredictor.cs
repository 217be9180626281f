/*
 * Predicts where a capsule-shaped body following a ballistic arc will first touch geometry on the
 * given layers. Each walk starts as a sphere at the hip center and grows the capsule toward its
 * ideal dimensions where there is free room. It then steps along the closed-form projectile curve
 * in time increments from computeDtApprox, sphere-casting the head, center and foot from their
 * previous positions to their next ones. The first hit stops the walk and stores the contact, the
 * landing pose and the estimated air time in private fields that the getters return. Per-step
 * samples are kept in lists for OnDrawGizmos, and the getters return defaults until
 * WalkCurveDoingCasts has run.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[Serializable]
public class ProjectileCapsulePredictor
{
    public enum ReasonForCastEnd
    {
        noHit,
        hit,
    }

    /// <summary>
    /// Radius plus separate distances from the center to the upper and lower sphere centers, so one
    /// side can stay short when it is blocked.
    /// </summary>
    public struct CapsuleDim
    {
        public float radius;
        public float halfHeightUp;
        public float halfHeightDown;
    }

    /// <summary>
    /// idealDims is the fixed target set in the constructor; capsule holds the working dimensions,
    /// which are reset at the start of each walk and grown toward idealDims.
    /// </summary>
    public CapsuleDim idealDims;
    public CapsuleDim capsule;
    /// <summary>
    /// Radius the working capsule starts each walk with, before any growth.
    /// </summary>
    public float safeHipColliderRadius;
    /// <summary>
    /// Target distance per step along the arc; it also scales a hit distance into a fraction of a
    /// step when air time is estimated.
    /// </summary>
    public float desiredStep;

    public string debugContextString;

    /// <summary>
    /// Air time, in seconds, that GetJumpProgressObservation maps onto the 0..1 range.
    /// </summary>
    public float measureJumpProgressTimeWindow;
    public ReasonForCastEnd reasonForCastEnd;

    Vector3 _predictedCapsuleCenter;
    Vector3 _predictedCapsuleHead;
    Vector3 _predictedCapsuleFoot;
    Vector3 _predictedUp;
    Vector3 _predictedForward;
    RaycastHit _predictedGroundHit;
    /// <summary>
    /// float.MaxValue means the last walk found no hit.
    /// </summary>
    float _predictedAirDuration;

    public Vector3 startCapsuleHead;
    public Vector3 startCapsuleFoot;
    public float startCappsuelRad;
    public int frameStampCalced;

    public float _cachedTimeToCastFor;

    public float predictedHorizontalAirDuration;
    public float predictedJumpHeightStartToPeek;
    public Vector2 predictedJumpDirection;
    public float predictedHorizontalDist;

    /// <summary>
    /// Per-step samples with matching indices: each holds the pose at the start of a step, and
    /// OnDrawGizmos reads them together.
    /// </summary>
    public List<Vector3> centers;
    List<Vector3> heads;
    List<Vector3> feets;
    List<float> rads;
    List<Vector3> ups;
    List<Vector3> forwards;

    /// <summary>
    /// Counts DoSphereCast calls since the last walk reset it.
    /// </summary>
    int numCasts;

    /// <summary>
    /// Cast distances and direction from the step that hit, kept only for drawing.
    /// </summary>
    public float db_castDistHead;
    public float db_castDistCenter;
    public float db_castDistFoot;
    public Vector3 db_castDir;
    public bool db_footSphereCheck;

    public ProjectileCapsulePredictor(float measureJumpProgressTimeWindow, float safeHipColliderRadius, float idealRadius, float desiredStep, float idealHeight)
    {
        this.safeHipColliderRadius = safeHipColliderRadius;
        this.idealDims.radius = idealRadius;
        // Removes the two hemisphere caps so the halves span only the cylinder; the clamp turns a
        // capsule shorter than two radii into a sphere. Example: height 1.8 and radius 0.3 give
        // 1.2, so each half is 0.6.
        idealHeight = Mathf.Clamp(idealHeight - 2 * idealRadius, 0, idealHeight);
        this.idealDims.halfHeightUp = idealHeight / 2;
        this.idealDims.halfHeightDown = idealHeight / 2;
        this.desiredStep = desiredStep;
        this.measureJumpProgressTimeWindow = measureJumpProgressTimeWindow;
        centers = new List<Vector3>();
        heads = new List<Vector3>();
        feets = new List<Vector3>();
        rads = new List<float>();
        ups = new List<Vector3>();
        forwards = new List<Vector3>();
    }
    /// <summary>
    /// The frame argument is ignored; the value comes from the most recent walk.
    /// </summary>
    public float GetPredictedAirDuration(int frm)
    {
        return _predictedAirDuration;
    }
    public Vector3 GetPredictedLandingCapsuleCenter(int frm)
    {
        return _predictedCapsuleCenter;
    }
    public Vector3 GetPredictedLandingCapsuleForward(int frm)
    {
        return _predictedForward;
    }

    /// <summary>
    /// Closed-form projectile position at time t: horizontal v·cos(θ)·t along the flattened
    /// heading, vertical v·sin(θ)·t − ½·g·t². Example: v = 10, θ = 30° and t = 0.5 give 4.33
    /// horizontally and 2.5 − 0.125·g vertically.
    /// </summary>
    Vector3 centerAtTime(float t, Vector3 startPos, Vector3 heading, float initialVelocity, float elevationAngle_deg)
    {
        float braX = initialVelocity * Mathf.Cos(elevationAngle_deg * Mathf.Deg2Rad) * t;
        float braY = initialVelocity * Mathf.Sin(elevationAngle_deg * Mathf.Deg2Rad) * t - 1.0f / 2 * Gravity.mag * t * t;
        // Only the horizontal direction of heading is used; a vertical or zero heading normalizes
        // to zero, which leaves only vertical motion.
        heading.y = 0;
        heading.Normalize();
        Vector3 newCentPos = startPos + heading * braX;
        newCentPos.y += braY;
        return newCentPos;
    }
    public void GetGroundHit(out RaycastHit outHit, int frm)
    {
        outHit = _predictedGroundHit;
    }
    public Vector3 GetGroundHitPoint(int frm)
    {
        return _predictedGroundHit.point;
    }
    public Vector3 GetGroundHitNormal(int frm)
    {
        return _predictedGroundHit.normal;
    }
    /// <summary>
    /// 1 − airTime/window, clamped. Example: a window of 0.5 and an air time of 0.2 give 0.6; an
    /// air time of 0.5 or more gives 0, and so does a walk without a hit.
    /// </summary>
    public float GetJumpProgressObservation(int frm)
    {
        if (this._predictedAirDuration == float.MaxValue)
            return 0;
        return Mathf.Clamp(1 - this._predictedAirDuration / this.measureJumpProgressTimeWindow, 0, 1);
    }
    /// <summary>
    /// Rebuilds the launch state of a parabola that passes through the current position and
    /// velocity, given the height gained since launch. The launch vertical speed follows from v0y²
    /// = vy² + 2·g·Δh, and dt = |vy − v0y|/g is the time since launch. The start position backs off
    /// along the flat heading by the horizontal distance covered in dt and down by Δh.
    /// </summary>
    public static void CalcProjectileInitialStateFromCurrent(
        Vector3 gravityDir,
        Vector3 baseFrameHeading,
        float deltaHeightFromLaunch,
        Vector3 currentVel,
        Vector3 currentPos,
        out Vector3 velInitial,
        out Vector3 posInitial,
        out float elevationAngle_deg,
        out float dt)
    {
        float currentVelFromInit = currentVel.magnitude;
        // Elevation above the horizontal: straight up gives 90, horizontal gives 0, and straight
        // down gives −90.
        float elevationAngle = 90 - Vector3.Angle(currentVel, Gravity.up);
        float g = Gravity.mag;

        float curvedVel_Horizontal = currentVelFromInit * Mathf.Cos(elevationAngle * Mathf.Deg2Rad);
        float curvedVel_Vertical = currentVelFromInit * Mathf.Sin(elevationAngle * Mathf.Deg2Rad);
        float straightVel_Vertical;
        // Example: vy = 2, g = 10 and Δh = 1 give v0y = √24 ≈ 4.9 and dt ≈ 0.29.
        straightVel_Vertical = Mathf.Sqrt(Mathf.Abs(curvedVel_Vertical * curvedVel_Vertical + 2 * g * deltaHeightFromLaunch));
        dt = Mathf.Abs((curvedVel_Vertical - straightVel_Vertical) / g);

        Vector3 desiredFlatHeading = currentVel;
        desiredFlatHeading.y = 0;
        // A purely vertical velocity has no flat direction, so the supplied base heading is used
        // instead.
        if (desiredFlatHeading.magnitude < 1E-9f)
        {
            desiredFlatHeading = baseFrameHeading;
            desiredFlatHeading.y = 0;
        }
        desiredFlatHeading.Normalize();
        posInitial = new Vector3(
            currentPos.x - desiredFlatHeading.x * curvedVel_Horizontal * dt,
            currentPos.y - deltaHeightFromLaunch,
            currentPos.z - desiredFlatHeading.z * curvedVel_Horizontal * dt);

        velInitial = new Vector3(desiredFlatHeading.x * curvedVel_Horizontal,
                                 straightVel_Vertical,
                                 desiredFlatHeading.z * curvedVel_Horizontal);
        elevationAngle_deg = 0f;
        // A zero current speed leaves the elevation at 0 instead of taking the angle of a zero
        // vector.
        if (currentVelFromInit > 1E-15f)
        {
            elevationAngle_deg = 90 - Vector3.Angle(velInitial.normalized, Gravity.up);
        }
    }

    /// <summary>
    /// Roots of a·t² + b·t + c. When the discriminant is negative it returns false but still writes
    /// the vertex −b/(2a) into both outputs.
    /// </summary>
    bool solveQuadraticFormula(float a, float b, float c, out float r1, out float r2)
    {
        float discr = b * b - 4 * a * c;
        if (discr > 0)
        {
            r1 = (-b + Mathf.Sqrt(discr)) / (2 * a);
            r2 = (-b - Mathf.Sqrt(discr)) / (2 * a);
            return true;
        }
        else if (discr == 0)
        {
            r1 = r2 = -b / (2 * a);
            return true;
        }
        else
        {
            r1 = r2 = -b / (2 * a);
            return false;
        }
    }

    /// <summary>
    /// Returns the smallest positive time among the time to cover desiredStep horizontally
    /// (step/vx) and the times to rise or fall by desiredStep vertically. Example: vx = 5 and a
    /// step of 0.5 cap dt at 0.1.
    /// </summary>
    float computeDtApprox(float desiredStep, float vx, float vy)
    {
        // finds dt
        // can Use quadratic equation to calculate the dt s.t we advance desiredStep distance along the ballistic curve
        // based on the velocity vx/vy at that point
        // we do this recentering of the projectile round at its current position
        // -> this helps represent how the trajectory will change as the user moves back and forth through the jump (and we recalibrate every physics frame)
        float dtHR;
        if (vx > 1E-11f)
        {
            dtHR = desiredStep / vx;
        }
        else
        {
            dtHR = float.MaxValue;
        }

        float dtV0;
        float dtV1;
        if (vy < 0)
        {
            // While falling, this solves for the time to drop by desiredStep. c/a is negative, so
            // one root is positive and the other is negative.
            solveQuadraticFormula(0.5f * -Gravity.mag, vy,  desiredStep, out dtV0, out dtV1);
        }
        else
        {
            // While rising, this solves for the time to climb by desiredStep. If the apex is less
            // than a step away there is no real root, so the drop equation is used instead.
            if (!solveQuadraticFormula(0.5f * -Gravity.mag, vy,  -desiredStep, out dtV0, out dtV1))
                // likely if success false we are at the highest point in our arc so we can just go forward by the desired Step
                solveQuadraticFormula(0.5f * -Gravity.mag, vy, desiredStep, out dtV0, out dtV1);
        }
        // Negative roots lie in the past; mapping them to MaxValue excludes them from the minimum.
        // If every candidate is excluded, the result is MaxValue.
        if (dtV0 < 0) dtV0 = float.MaxValue;
        if (dtV1 < 0) dtV1 = float.MaxValue;
 
        return Mathf.Min(dtV0, dtV1, dtHR);
    }

    /// <summary>
    /// True when the ideal capsule centered here overlaps nothing on groundLayers.
    /// </summary>
    public bool CheckCapsuleIsClean(Vector3 capsuleCenter, Vector3 capsuleUp, LayerMask groundLayers)
    {
        Vector3 head = capsuleCenter + capsuleUp * idealDims.halfHeightUp;
        Vector3 bot = capsuleCenter - capsuleUp * idealDims.halfHeightDown;
        float radius = idealDims.radius;
        int mask = (int) groundLayers;
        return !Physics.CheckCapsule(head, bot, radius, mask);
    }

    /// <summary>
    /// Grows each dimension on its own. The radius jumps straight to ideal only if a sphere of
    /// ideal radius at the center is free. Each half-height is found by casting outward from the
    /// center with the current radius and stopping at 99% of the hit distance. The radius goes
    /// first, so the height casts use the grown radius.
    /// </summary>
    void TryToGrowCapsuleToIdeal(Vector3 capsuleCenter, Vector3 capsuleUp, LayerMask groundLayers, int frm)
    {
        if (capsule.radius == idealDims.radius &&
            capsule.halfHeightDown == idealDims.halfHeightDown &&
            capsule.halfHeightUp == idealDims.halfHeightUp)
            return;
        if (capsule.radius < idealDims.radius)
        {
            if (!Physics.CheckSphere(capsuleCenter, idealDims.radius, (int)groundLayers))
                capsule.radius = idealDims.radius;
        }

        if (capsule.halfHeightUp < idealDims.halfHeightUp)
        {
            float dist;
            bool f;
            RaycastHit hit;
            if (!DoSphereCast(capsuleCenter, capsuleCenter + capsuleUp * idealDims.halfHeightUp, groundLayers, out dist, out f, out hit))
            {
                capsule.halfHeightUp = idealDims.halfHeightUp;
            }
            else if (dist < idealDims.halfHeightUp)
            {
                // Example: an ideal half of 0.6 and a hit at 0.4 give 0.396, which keeps the end
                // sphere just short of contact.
                capsule.halfHeightUp = dist * 0.99f;
            }
        }

        if (capsule.halfHeightDown < idealDims.halfHeightDown)
        {
            float dist;
            bool f;

            RaycastHit hit;
            if (!DoSphereCast(capsuleCenter, capsuleCenter - capsuleUp * idealDims.halfHeightDown, groundLayers, out dist, out f, out hit))
            {
                capsule.halfHeightDown = idealDims.halfHeightDown;
            }
            else if (dist < idealDims.halfHeightDown)
            {
                capsule.halfHeightDown = dist * 0.99f;
            }

        }

    }

    /// <summary>
    /// Stamps the frame, caches the cast time and turns a velocity vector into a flat direction,
    /// speed and elevation for the main overload. A purely vertical velocity falls back to
    /// jumpDirection2D.
    /// </summary>
    public void WalkCurveDoingCasts(
        Vector3 gravityDir,
        Vector3 startUp,
        Vector3 startForward,
        Vector3 startPosHipCenter,
        Vector3 velocity,
        Vector3 jumpDirection2D,
        Vector3 angularVelo,
        float timetoCastFor,
        LayerMask groundLayers,
        int frm,
        string contextString,
        int minSteps = 3)
    {
        frameStampCalced = frm;
        _cachedTimeToCastFor = timetoCastFor;
        this.debugContextString = contextString;

        Vector3 dirToUse = velocity;
        float vel = velocity.magnitude;

        dirToUse.y = 0;
        if (dirToUse.magnitude < 1E-15f)
        {
            dirToUse = jumpDirection2D.normalized;
        }
        else
        {
            dirToUse.Normalize();
        }
        float elevationAngle_deg = 0f;
        if (vel > 1E-15f)
        {
            elevationAngle_deg = 90 - Vector3.Angle(velocity.normalized, Gravity.up);
        }

        WalkCurveDoingCasts(gravityDir, startUp, startForward, startPosHipCenter, dirToUse, vel, elevationAngle_deg, angularVelo, timetoCastFor, groundLayers, frm, minSteps);
    }

    /// <summary>
    /// Splits the speed into vx and vy and derives summary figures. The apex height is vy²/(2g),
    /// and the air time back to launch height, 2·√(2h/g), equals 2·vy/g. The horizontal distance is
    /// that time multiplied by vx.
    /// </summary>
    public void CalcPredictions(Vector3 jumpDirection2D, float initialSpeed, float elevationAngle_deg, out float vx, out float vy)
    {
        vx = initialSpeed * Mathf.Cos(elevationAngle_deg * Mathf.Deg2Rad);
        vy = initialSpeed * Mathf.Sin(elevationAngle_deg * Mathf.Deg2Rad);

        if (vy > 0)
        {
            predictedJumpHeightStartToPeek = vy * vy / (2 * Gravity.mag);
        }
        else
        {
            predictedJumpHeightStartToPeek = 0;
        }
        this.predictedJumpDirection = new Vector2(jumpDirection2D.x, jumpDirection2D.z).normalized;

        predictedHorizontalAirDuration = 2 * Mathf.Sqrt((2 * predictedJumpHeightStartToPeek) / Gravity.mag);

        predictedHorizontalDist = predictedHorizontalAirDuration * vx;

    }

    /// <summary>
    /// The loop runs while time &lt; timetoCastFor or steps ≤ minSteps, so without a hit it makes
    /// at least minSteps + 1 steps (four by default).
    /// </summary>
    public void WalkCurveDoingCasts(
        Vector3 gravityDir,
        Vector3 startUp,
        Vector3 startForward,
        Vector3 startPosHipCenter,
        Vector3 jumpDirection2D,
        float initialSpeed,
        float elevationAngle_deg,
        Vector3 angularVelo,
        float timetoCastFor,
        LayerMask groundLayers,
        int frm,
        int minSteps = 3)
    {
        if (timetoCastFor < 0)
            timetoCastFor = 0;

        jumpDirection2D.Normalize();

        centers.Clear();
        heads.Clear();
        feets.Clear();
        ups.Clear();
        forwards.Clear();
        rads.Clear();

        numCasts = 0;

        // Each walk restarts as a hip sphere of safe radius with zero half-heights; growth then
        // happens only where there is space.
        this.capsule.radius = this.safeHipColliderRadius; // we can grow this later
        this.capsule.halfHeightUp = 0;
        this.capsule.halfHeightDown = 0;

        this.TryToGrowCapsuleToIdeal(startPosHipCenter, startUp, groundLayers, frm);

        Physics.CheckSphere(
            startPosHipCenter - startUp * capsule.halfHeightDown,
            capsule.radius, (int) groundLayers);

        this.reasonForCastEnd = ReasonForCastEnd.noHit;
        this._predictedUp = startUp;
        this._predictedForward = startForward;
        this._predictedAirDuration = float.MaxValue;
        this._predictedCapsuleCenter = startPosHipCenter;
        this._predictedCapsuleHead = _predictedCapsuleCenter + _predictedUp * capsule.halfHeightUp;
        this._predictedCapsuleFoot = _predictedCapsuleCenter - _predictedUp * capsule.halfHeightDown;
        this.startCapsuleHead = _predictedCapsuleHead;
        this.startCapsuleFoot = _predictedCapsuleFoot;
        this.startCappsuelRad = capsule.radius;

        float vx, vy;
        CalcPredictions(jumpDirection2D, initialSpeed, elevationAngle_deg, out vx, out vy);

        float time = 0;
        int steps = 0;
        while (time < timetoCastFor || steps <= minSteps)
        {
            steps++;
            // Samples are recorded before the step moves, so the lists hold the start pose of
            // every step that was taken.
            centers.Add(_predictedCapsuleCenter);
            heads.Add(_predictedCapsuleHead);
            feets.Add(_predictedCapsuleFoot);
            ups.Add(_predictedUp);
            forwards.Add(_predictedForward);
            rads.Add(capsule.radius);

            // dt adapts to the current slope, but the position comes from the closed form at the
            // accumulated time, so step error does not build up in the path.
            float dt = computeDtApprox(this.desiredStep, vx, vy);
            Vector3 newCentPos = centerAtTime(time + dt, startPosHipCenter, jumpDirection2D, initialSpeed, elevationAngle_deg);
            // Up and forward are rotated by the angular velocity over dt; the rotation is
            // converted from radians to degrees.
            Quaternion deltaRot = Quaternion.AngleAxis(angularVelo.magnitude * Mathf.Rad2Deg * dt, angularVelo.normalized);
            _predictedUp = deltaRot * _predictedUp;
            _predictedForward = deltaRot * _predictedForward;
            
            // adjust vspeed due to gravity.
            vy += Physics.gravity.y * dt;

            // The new head and foot use the current half-heights along the rotated up vector.
            Vector3 newHead = newCentPos + _predictedUp * capsule.halfHeightUp;
            Vector3 newFoot = newCentPos - _predictedUp * capsule.halfHeightDown;

            float dist = float.MaxValue;
            bool r;
            float distHead, distCenter, distFoot = dist;
            distCenter = dist;
            distHead = dist;

            RaycastHit headHit, centerHit, footHit;
            // The non-short-circuit | lets all three casts run, so every distance is filled before
            // they are compared.
            bool castHead = DoSphereCast(_predictedCapsuleHead, newHead, groundLayers, out distHead, out r,out headHit);
            bool castCenter = DoSphereCast(_predictedCapsuleCenter, newCentPos, groundLayers, out distCenter, out r, out centerHit);
            bool castFoot = DoSphereCast(_predictedCapsuleFoot, newFoot, groundLayers, out distFoot, out db_footSphereCheck, out footHit);
            if (castHead | castCenter | castFoot)
            {
                db_castDistHead = distHead;
                db_castDistCenter = distCenter;
                db_castDistFoot = distFoot;
                db_castDir = (newCentPos - _predictedCapsuleCenter).normalized;


                // All three points advance by the shortest hit distance along their own
                // directions, so the capsule keeps its shape at contact. Foot hits take priority
                // over center hits, and center hits over head hits.
                float shortestDist = Mathf.Min(distHead, distCenter, distFoot);
                _predictedCapsuleHead += (newHead - _predictedCapsuleHead).normalized * shortestDist;
                _predictedCapsuleCenter += (newCentPos - _predictedCapsuleCenter).normalized * shortestDist;
                _predictedCapsuleFoot += (newFoot - _predictedCapsuleFoot).normalized * shortestDist;
                if (castFoot)
                {
                    _predictedGroundHit = footHit;
                } 
                else if (castCenter)
                {
                    _predictedGroundHit = centerHit;
                }
                else if (castHead)
                {
                    _predictedGroundHit = headHit;
                }
                // Air time is the start time of the step plus the covered fraction; InverseLerp
                // clamps the fraction to 0..1 over desiredStep. Example: time 1.0, dt 0.1, step
                // 0.5 and a hit at 0.2 give 1.04.
                _predictedAirDuration = time + Mathf.InverseLerp(0, desiredStep, shortestDist) * dt;
                this.reasonForCastEnd = ReasonForCastEnd.hit;
                return;
            }

            // Without a hit the capsule moves on and tries to grow again at its new position, so
            // it can widen in mid-air.
            _predictedCapsuleHead = newHead;
            _predictedCapsuleCenter = newCentPos;
            _predictedCapsuleFoot = newFoot;
            _predictedAirDuration = float.MaxValue;

            TryToGrowCapsuleToIdeal(this._predictedCapsuleCenter, this._predictedUp, groundLayers, frm);

            time = time + dt;
        }
    }

    /// <summary>
    /// Sweeps a sphere of the current capsule radius from 'from' toward 'to', over exactly their
    /// distance. A hit returns its distance; a miss returns MaxValue and a default hit. checkSphere
    /// is true when the start sphere overlaps nothing.
    /// </summary>
    bool DoSphereCast(Vector3 from, Vector3 to, LayerMask groundLayers, out float castDist, out bool checkSphere, out RaycastHit hitCollider)
    {
        numCasts++;
        Vector3 diff = (to - from);
        float diffDist = diff.magnitude;
        checkSphere = !Physics.CheckSphere(from, capsule.radius, (int)groundLayers);
        if (!checkSphere)
        {
            Debug.Break();
        }
        RaycastHit hit;
        if (Physics.SphereCast(from, capsule.radius, diff/diffDist, out hit, diffDist, (int)groundLayers))
        {
            castDist = hit.distance;
            hitCollider = hit;
            return true;
        }
        else
        {
            castDist = float.MaxValue;
            hitCollider = new RaycastHit();
            return false;
        }
    }

    /// <summary>
    /// Samples are tinted from green toward red by jump progress, and the start capsule is drawn in
    /// cyan. After a hit, the contact capsule and the cast rays are drawn as well.
    /// </summary>
    public void OnDrawGizmos(int frm)
    {
        if (centers == null) return;
        Gizmos.color = Color.Lerp(new Color(0, 1, 0, 0.2f), new Color(1, 0, 0, 0.1f), this.GetJumpProgressObservation(frm));
        for (int i = 0; i < centers.Count; i++)
        {
            Gizmos.DrawSphere(heads[i], rads[i]);
            Gizmos.DrawSphere(feets[i], rads[i]);
            Gizmos.DrawRay(centers[i], forwards[i]);
        }

        Gizmos.color = Color.cyan * 0.5f;
        Gizmos.DrawWireSphere(startCapsuleHead, startCappsuelRad);
        Gizmos.DrawWireSphere(startCapsuleFoot, startCappsuelRad);

        if (this.reasonForCastEnd == ReasonForCastEnd.hit)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(this._predictedCapsuleHead, capsule.radius);
            // A false value means the foot's start sphere was already overlapping geometry on the
            // step that hit.
            if (!db_footSphereCheck)
                Gizmos.color = Color.magenta;

            Gizmos.DrawWireSphere(this._predictedCapsuleFoot, capsule.radius);

            Gizmos.color = Color.green;
            Gizmos.DrawRay(_predictedCapsuleHead, db_castDir * db_castDistHead);
            Gizmos.DrawRay(_predictedCapsuleCenter, db_castDir * db_castDistCenter);
            Gizmos.DrawRay(_predictedCapsuleFoot, db_castDir * db_castDistFoot);
        }
    }


}
