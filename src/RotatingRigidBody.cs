/*
 * Drives a rigidbody platform that registers with RigidBodyPlatformStepper while enabled. Each
 * StepFrame zeroes the linear velocity and applies the stored angular velocity, through the
 * rigidbody when it is dynamic or by rotating the transform when it is kinematic. It then stamps
 * the pose and velocities into a JerkAndAccelerationTracker. Acceleration, jerk and
 * apparent-gravity queries read that tracker by frame number. Apparent-gravity queries also update
 * two remembered directions that later act as fallbacks. Enabling zeroes the local pose, records
 * it as the start pose, and runs a reset that restores that pose and steps the current frame.
 */
using UnityEngine;
using CircularBuffer;

public class RotatingRigidBody : MonoBehaviour, IRigidbodyAccelerationProvider, IKinematicRigidbodyVelocityProvider {

    [System.Serializable]
    public class DB_FrameLog{
        public int frm;
        public string msg;
        public string msgAg;
    }

    /// <summary>
    /// Counts StepFrame calls; Awake sets it to zero and resets leave it alone.
    /// </summary>
    int _numTimesFixedUpdateCalled;
    /// <summary>
    /// Previous step's targets, copied at the start of StepFrame before the targets are
    /// overwritten.
    /// </summary>
    Vector3 _velocityLastFrame;
    Vector3 _angVelocityLastFrame;
    Vector3 _postionLastFrame;

    /// <summary>
    /// Points that OnDrawGizmos draws acceleration, jerk and apparent gravity for; null entries are
    /// skipped.
    /// </summary>
    public Transform[] testPnts;

    // The number of the last frame in which the velocity changed.
    int _frameUpdated;

    public float _time;
    /// <summary>
    /// Set to zero on every StepFrame before it is used, so a value set between steps only reaches
    /// _velocityLastFrame.
    /// </summary>
    public Vector3 _targVelocity;
    /// <summary>
    /// Unlike the linear target, this persists across steps and is applied on each StepFrame.
    /// </summary>
    public Vector3 _targAngularVelocity;
    /// <summary>
    /// Set to the transform position on each step; the kinematic branch stamps this position.
    /// </summary>
    public Vector3 _targPosition;

    Rigidbody _rb;

    /// <summary>
    /// Fallback direction handed to CalcApparentGravity when gravity minus ground acceleration is
    /// no stronger than VelocityUtils.EPSILON_ACC, such as when the platform accelerates exactly
    /// with gravity.
    /// </summary>
    public Vector3 _lastNonZeroApparentGravityDir_wld;

    public Vector3 startPos = new Vector3 (0, 0, 0);
    /// <summary>
    /// Replaced by the world pose captured in RememberStartConditionsAndStep before OnAgentReset
    /// reads it on the OnEnable path.
    /// </summary>
    public Quaternion startRot = new Quaternion (0, 0, 0, 0);

    bool DO_DEBUG = false;
    public DB_FrameLog[] db_log;
    public JerkAndAccelerationTracker _jerkAndAccelerationTracker = new JerkAndAccelerationTracker();

    /// <summary>
    /// Keeps the latest 50 frame entries with the newest at index 0; both debug writers push a new
    /// entry only when index 0 holds another frame, so their messages for one frame share an entry.
    /// </summary>
    public CircularBuffer.CircularBuffer<DB_FrameLog> db_FramesLog = new CircularBuffer.CircularBuffer<DB_FrameLog>(50);


    // Use this for initialization
    public void Awake(){
        Validate();
        _lastNonZeroApparentGravityDir_wld = Gravity.down;
        // -1 means no frame has been stepped yet.
        _frameUpdated = -1;

        _rb = GetComponent<Rigidbody>();
        // Solver counts come from Gravity rather than from this body's inspector settings.
        _rb.solverIterations = Gravity.solverIterations;
        _rb.solverVelocityIterations = Gravity.velocitySolverIterations;
        _time = 0;
        _numTimesFixedUpdateCalled = 0;
    }


    /// <summary>
    /// Resets the acceleration and jerk tracker.
    /// </summary>
    void ChooseRandomInitialConditions(){
        _jerkAndAccelerationTracker.Reset();
    }

    /// <summary>
    /// Registers the platform with the global stepper in Unity fixed update order.
    /// Also calls OnAgentReset()
    /// </summary>
    public void OnEnable(){
        RigidBodyPlatformStepper.RegisterPlatform(this);
        // Runs the full reset, so every enable restarts from the parent-relative origin.
        RememberStartConditionsAndStep();
    }

    /// <summary>
    /// Unregisters the platform with the global stepper in Unity fixed update order.
    /// </summary>
    public void OnDisable(){
        RigidBodyPlatformStepper.UnregisterPlatform(this);
        // SyncTransforms makes the physics scene see this reset pose at once instead of at the
        // next simulation step.
        this.transform.position = Vector3.zero;
        this.transform.rotation = Quaternion.identity;
        Physics.SyncTransforms();
    }

    public Vector3 GetVelocity(int frm){
        // Reads the rigidbody's current velocity; frm is ignored, unlike the tracker-based
        // acceleration queries.
        return _rb.velocity;
    }

    public Vector3 GetVelocityAtPoint(Vector3 point, int frm){
        return _rb.GetPointVelocity(point);
    }

    public Vector3 GetAngularVelocity(int frm){
        return _rb.angularVelocity;
    }

    public void Validate(){
        _rb = GetComponent<Rigidbody>();
    }

    public Vector3 GetAccelerationAtPnt(Vector3 point_wld, int frm){
        // Jerk is computed but not returned.
        _jerkAndAccelerationTracker.CalcLinearAccAndJerkAtPoint(frm, point_wld, out Vector3 acc, out Vector3 jerk);

        return acc;
    }


    public void GetAccelerationAndJerkAtPoint(Vector3 point_wld, out Vector3 acc_wld, out Vector3 jerk_wld, int frameNum){
        _jerkAndAccelerationTracker.CalcLinearAccAndJerkAtPoint(frameNum, point_wld, out acc_wld, out jerk_wld);

        if (Application.isEditor && DO_DEBUG){
            Vector3 point_lcl = point_wld - transform.position;
            if( db_FramesLog.Size == 0 || db_FramesLog[0].frm != frameNum){
                DB_FrameLog frameLog = new DB_FrameLog() {  frm = frameNum };
                db_FramesLog.PushFront(frameLog);
            }
            db_FramesLog[0].msg = string.Format( "acc {0} jerk {1} dbPos {3} velo {4}", acc_wld.ToString("f3"), jerk_wld.ToString("f3"), point_lcl.ToString("f3") , _rb.velocity.ToString("f3"));
            db_log = db_FramesLog.ToArray();
        }
    }

    public Vector3 GetApparentGravity(Vector3 pnt_wld, int frmNum, out Vector3 calcedGravityDir_wld, out float calcedGravityStrength, out Vector3 grndAcc_wld, out Vector3 grndJerk_wld){
        VelocityUtils.CalcApparentGravity(this, pnt_wld, _lastNonZeroApparentGravityDir_wld, out calcedGravityDir_wld, out calcedGravityStrength, out grndAcc_wld, out grndJerk_wld, frmNum);
        // Only sufficiently strong directions are stored, so a near-zero apparent gravity leaves
        // the previous fallback in place for the next call.
        if(calcedGravityStrength > VelocityUtils.EPSILON_ACC){
            _lastNonZeroApparentGravityDir_wld = calcedGravityDir_wld;
        }
        var upVector = Gravity.up;

        // The absolute dot product gives 0 degrees for both parallel and antiparallel directions;
        // for example, a direction equal to -up gives acos(1)=0 and is not stored, while any tilt
        // above 0.001 degrees is.
        float angle = Mathf.Acos(Mathf.Abs(Vector3.Dot(calcedGravityDir_wld, upVector))) * Mathf.Rad2Deg;
        if(angle > 0.001f){
            _lastNonColinearApparentGravityDir_wld = calcedGravityDir_wld;
        }

        if (DO_DEBUG && Application.isEditor){
            Vector3 point_lcl = pnt_wld - transform.position;
            if( db_FramesLog.Size == 0 || db_FramesLog[0].frm != frmNum){
                DB_FrameLog frameLog = new DB_FrameLog() {  frm = frmNum };
                db_FramesLog.PushFront(frameLog);
            }
            db_FramesLog[0].msgAg = string.Format("calcedGravDir {0} calcedGravStr {1} acc {2} jerk {3}", calcedGravityDir_wld.ToString("f3"), calcedGravityStrength.ToString("f3"), grndAcc_wld.ToString("f3"), grndJerk_wld.ToString("f3"));
            db_log = db_FramesLog.ToArray();
        }
        return calcedGravityStrength * calcedGravityDir_wld;
    }

    /// <summary>
    /// Rotation from gravity up to the apparent gravity up, using the last non-colinear
    /// apparent gravity direction when the two are antiparallel.
    /// </summary>
    /// <param name="apparentGravityUp_wld"></param>
    /// <returns></returns>
    public Quaternion CalculateGravUp2ApparentGravityUpRotation(Vector3 apparentGravityUp_wld){
        // The stored direction matters only when the apparent up is nearly opposite gravity up,
        // where its cross product with up gives the axis for the 180-degree flip.
        return VelocityUtils.CalculateGravUp2ApparentGravityUpRotation(apparentGravityUp_wld, _lastNonColinearApparentGravityDir_wld);
    }

    /// <summary>
    /// Starts as Vector3.right and keeps that value until GetApparentGravity sees a tilted
    /// direction.
    /// </summary>
    public Vector3 _lastNonColinearApparentGravityDir_wld = Vector3.right;

    /// <summary>
    /// Saves position rotation of last frame.
    /// Stamps the tracker for this frame.
    /// Sets velocity to zero
    /// </summary>
    public void StepFrame(int frm){
        _frameUpdated = frm;

        _velocityLastFrame = _targVelocity;
        _angVelocityLastFrame = _targAngularVelocity;
        _postionLastFrame = _targPosition;
        _numTimesFixedUpdateCalled += 1;

        _targVelocity = Vector3.zero;
        _targPosition = transform.position;

        if (!_rb.isKinematic){
            //Do everything with rigidBody
            _rb.velocity = _targVelocity;
            _rb.angularVelocity = _targAngularVelocity;
            // Dynamic bodies are stamped at the world center of mass, with the zeroed velocity
            // just written.
            _jerkAndAccelerationTracker.StampForFrame(frm, transform.TransformPoint(_rb.centerOfMass), transform.rotation, _targVelocity, _targAngularVelocity);
        }
        else{
            //set target position
            transform.position += _targVelocity * Time.fixedDeltaTime;
            //Set Target Rotation
            transform.rotation *= Quaternion.AngleAxis(_targAngularVelocity.magnitude * Mathf.Rad2Deg * Time.fixedDeltaTime, _targAngularVelocity.normalized);
            // The rotation above advances by |w|·dt; for example, w=(0,π,0) rad/s with dt 0.02
            // turns 3.6 degrees about y. A zero w gives a zero angle, so the rotation is
            // unchanged.
            _jerkAndAccelerationTracker.StampForFrame(frm, _targPosition, transform.rotation, _targVelocity, _targAngularVelocity);
        }
    }

    public void OnAgentReset(){
        db_FramesLog.Clear();
        _time = 0;
        // Transform and rigidbody poses are both set and then synced, so the StepFrame below
        // stamps the restored pose.
        transform.position = startPos;
        transform.rotation = startRot;
        _rb.position = startPos;
        _rb.rotation = startRot;
        // Set to one before the current frame; the StepFrame call below then marks the current
        // frame as stepped.
        _frameUpdated = RigidBodyPlatformStepper.GetFrame() -1;
        _jerkAndAccelerationTracker.Reset();
        Physics.SyncTransforms();
        Validate();
        StepFrame(RigidBodyPlatformStepper.GetFrame());
        Physics.SyncTransforms();
    }

    public void RememberStartConditionsAndStep(){
        _frameUpdated = RigidBodyPlatformStepper.GetFrame() - 1;
        _time = 0;
        // The local pose is zeroed first, so the start pose captured below equals the parent's
        // world pose.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        Physics.SyncTransforms();
        ChooseRandomInitialConditions();
        startPos = transform.position;
        startRot = transform.rotation;
        OnAgentReset();
    }

    private void OnDrawGizmos(){
        if (testPnts == null) return;
        foreach (Transform t in testPnts){
            if (t != null && _rb != null){
                Vector3 drawVect = GetAccelerationAtPnt(t.transform.position, _frameUpdated);

                _jerkAndAccelerationTracker.CalcLinearAccAndJerkAtPoint(_frameUpdated, t.transform.position, out Vector3 acc, out Vector3 jerk);

                Vector3 velo = GetVelocityAtPoint(t.transform.position, _frameUpdated);

                // Drawing gizmos calls GetApparentGravity, which also updates both stored fallback
                // directions.
                GetApparentGravity(t.transform.position, _frameUpdated, out Vector3 calcedGravityDir, out float calcedGravityStrength, out Vector3 calcedAccOfBody, out Vector3 calcedJerkOfBody);
                Gizmos.color = Color.blue;
                Gizmos.DrawRay(t.transform.position, drawVect);

                Gizmos.color = Color.cyan;
                // The small offsets keep the overlapping rays apart.
                Gizmos.DrawRay(t.transform.position + Vector3.one * 0.05f, acc);

                Gizmos.color = Color.cyan * 0.5f;
                Gizmos.DrawRay(t.transform.position + Vector3.one * 0.05f, jerk);

                Gizmos.color = Color.cyan * 0.5f;
                Gizmos.DrawRay(t.transform.position + Vector3.one * 0.06f, calcedJerkOfBody);

                GetApparentGravity(t.transform.position, _frameUpdated, out Vector3 calcedGravityDir1, out float calcedGravityStrength1, out Vector3 calcedAccOfBody1, out Vector3 calcedJerkOfBody1);

                Gizmos.color = Color.yellow;
                Gizmos.DrawRay(t.transform.position, calcedGravityDir1);
            }
        }
    }


    /// <summary>
    /// Logs a worked case: a quarter turn (90 degrees) about -z maps the offset (0,1,0) to (1,0,0),
    /// so p0 = (1,1,1)+(1,0,0)+(1,1,1)·1 = (3,2,2), up to float error.
    /// </summary>
    [ContextMenu("Test vel")]
    public void TestVel(){
       

        Vector3 positioninitial = Vector3.one;
        Vector3 positionSuffix = (Vector3.one + Vector3.up);
        Vector3 velocity = Vector3.one;



        float period = 1;
        
        Vector3 angVelo = Vector3.forward * (Mathf.PI / 2) / period;


        Vector3 localMoveBy = (Quaternion.AngleAxis((angVelo.magnitude * period * Mathf.Rad2Deg), -angVelo.normalized)) * ( positionSuffix - positioninitial);
        Vector3 p0 =  positioninitial+ localMoveBy + (velocity * period);
        Debug.Log("p0 "+p0);


        
    }

}
