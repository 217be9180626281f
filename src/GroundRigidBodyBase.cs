using UnityEngine;
using CircularBuffer;


/// <remarks> This represents the physics engine from the "ground" UP. It uses
/// the least amount of assumptions about the body, and hence is quite general.
/// A progression/specialization of this is:
/// 1] GroundRigidBodyBase class deals with "A rigidbody with given constraints"
///    The above represents the data that the most basic version of
///    RigidBodyBasedPhysicsCalc(needs in order to calc velocities and that -...
///    - when it's enough, it is enough).Physical constraint representation
/// 2] GroundRigidBodyBase to GroundRigidBodyConstrainedToKinematic
///    by holding a kinematic target position.
/// 3] Final: BalanceConstraintBodyConstrainedToKinematic
///    by holding a target rotation away from kinematic target position</remarks>
public abstract class GroundRigidBodyBase : MonoBehaviour, IRigidbodyAccelerationProvider, IKinematicRigidbodyVelocityProvider
{

    public Transform[] testPnts;

        protected int _frameUpdated;


    public float _time;
    public Vector3 _lastNonColinearApparentGravityDir_wld = Vector3.right;

    protected Rigidbody _rb;

    public Vector3 _lastNonZeroApparentGravityDir_wld;

    /// <summary>
    /// used to calculate apparent gravity
    /// </summary>
    public JerkAndAccelerationTracker _jerkAndAccelerationTracker = new JerkAndAccelerationTracker();
    public Vector3 startPos;
    public Quaternion startRot;
    protected bool DO_DEBUG = false;
    [System.Serializable]
    public class DB_FrameLog
    {
        public int frm;
       public string msg;
        public string msgAg;
    }
    public CircularBuffer<DB_FrameLog> db_FramesLog = new CircularBuffer<DB_FrameLog>(50);
    public DB_FrameLog[] db_log;

    protected Vector3 inegrityWldPos;
    protected Quaternion integrityWldRot;

    public virtual void Awake()
    {
        Validate();
        _jerkAndAccelerationTracker = new JerkAndAccelerationTracker();
        _lastNonZeroApparentGravityDir_wld = Gravity.down; //a value to be valid for the first frame
        _frameUpdated = -1;
        _rb = GetComponent<Rigidbody>();
        _rb.solverIterations = Gravity.solverIterations;
        _rb.solverVelocityIterations = Gravity.velocitySolverIterations;

        _time = 0;
    }

    protected virtual void ChooseRandomInitialConditions()
    {
        _jerkAndAccelerationTracker.Reset();
    }

    /// <summary>
    /// Re-implemented in subclasses
    /// </summary>

    public virtual void OnEnable()
    {
        RigidBodyPlatformStepper.RegisterPlatform(this);


        RememberStartConditionsAndStep();
    }
    public virtual void OnDisable()
    {
        RigidBodyPlatformStepper.UnregisterPlatform(this);
        // Moving the transform here also updates the rigidbody position in the same frame;
        // SyncTransforms then pushes the pose into the physics scene at once.
        transform.position = Vector3.zero;//this call also update the rigidbody.position so that they are the same at the same frame.
        transform.rotation = Quaternion.identity;
        Physics.SyncTransforms();

    }

    /// <summary>
    /// COM velo
    /// </summary>
    /// <returns></returns>
    public virtual Vector3 GetVelocity(int frm)
    {
        return _rb.velocity;
    }

    public virtual Vector3 GetVelocityAtPoint(Vector3 point, int frm)
    {
        return _rb.GetPointVelocity(point);
    }

    public virtual Vector3 GetAngularVelocity(int frm)
    {
        return _rb.angularVelocity;
    }

    public virtual void Validate()
    {
        _rb = GetComponent<Rigidbody>();
    }

    public virtual Vector3 GetAccelerationAtPnt(Vector3 point_wld, int frm)
    {
        Vector3 acc_wld, jerk_wld;
        _jerkAndAccelerationTracker.CalcLinearAccAndJerkAtPoint(frm, point_wld, out acc_wld, out jerk_wld);
        return acc_wld;
    }

    public virtual void GetAccelerationAndJerkAtPoint(
        Vector3 point_wld, out Vector3 acc_wld, out Vector3 jerk_wld, int frameNum)
    {

        _jerkAndAccelerationTracker.CalcLinearAccAndJerkAtPoint(frameNum, point_wld, out acc_wld, out jerk_wld);
        if (Application.isEditor && DO_DEBUG)
        {
            Vector3 dbPos = point_wld - transform.position;
            // At most one log entry per frame: a new entry is pushed only when the newest entry
            // belongs to a different frame, so repeated calls in the same frame overwrite it.
            if (db_FramesLog.Size == 0 || db_FramesLog[0].frm != frameNum)
            {
                var log = new DB_FrameLog { frm = frameNum };
                db_FramesLog.PushFront(log);
            }
            db_FramesLog[0].msg = $"acc {acc_wld.ToString("f3")} " + $"jerk {jerk_wld.ToString("f3")} " + $"dbPos {dbPos.ToString("f3")} " + $"velo {_rb.velocity.ToString("f3")}";
            db_log = db_FramesLog.ToArray();
        }
    }

    public virtual Vector3 GetApparentGravity(Vector3 pnt_wld, int frmNum,
        out Vector3 calcedGravityDir_wld, out float calcedGravityStrength, 
        out Vector3 grndAcc_wld, out Vector3 grndJerk_wld)
    {
        VelocityUtils.CalcApparentGravity(this, pnt_wld, _lastNonZeroApparentGravityDir_wld,
            out calcedGravityDir_wld, out calcedGravityStrength, out grndAcc_wld, out grndJerk_wld, frmNum);
        // The near-zero threshold keeps a degenerate direction from a vanishing apparent gravity
        // out of the fallback used on the next call.
        if (calcedGravityStrength > 1e-11f)
        {//found a gravity value we can use to remember it next time for this agent (they come in bursts/sequences)
            _lastNonZeroApparentGravityDir_wld = calcedGravityDir_wld;
        }

        Vector3 gravityUp = Gravity.up;
        // The absolute value of the dot product treats up and down as the same axis, so the angle
        // runs from 0 to 90 degrees and a gravity that merely flips does not count as
        // non-colinear.
        float dF_NormalizedGravity = Mathf.Acos(Mathf.Abs(Vector3.Dot(calcedGravityDir_wld, gravityUp))) * Mathf.Rad2Deg;//how far off is apparent gravity to the global gravity
        // The threshold is in degrees, because the angle was converted with Rad2Deg.
        if (dF_NormalizedGravity > 0.001f)//more than 1 mili angle difference is worth noting
        {
            _lastNonColinearApparentGravityDir_wld = calcedGravityDir_wld;
        }
         if (DO_DEBUG && Application.isEditor)
        {
            if (db_FramesLog.Size == 0 || db_FramesLog[0].frm != frmNum)
            {
                var log = new DB_FrameLog { frm = frmNum };
                db_FramesLog.PushFront(log);
            }
            db_FramesLog[0].msgAg = $"calcedGravDir {calcedGravityDir_wld.ToString("f3")} " + $"calcedGravStr {calcedGravityStrength.ToString("f3")} " + $"acc {grndAcc_wld.ToString("f3")} " + $"jerk {grndJerk_wld.ToString("f3")}";
            db_log = db_FramesLog.ToArray();
        }
        return calcedGravityStrength * calcedGravityDir_wld;
    }
    public virtual Quaternion CalculateGravUp2ApparentGravityUpRotation(Vector3 apparentGravityUp_wld)
    {
        return VelocityUtils.CalculateGravUp2ApparentGravityUpRotation(
            apparentGravityUp_wld, _lastNonColinearApparentGravityDir_wld
        );
    }




    /// <summary>
    /// Called from the PlatformStepper
    /// </summary>
    /// <param name="frm"></param>
    public virtual void StepFrame(int frm)
    {
        // Stepping is idempotent per frame: a repeated or older frame number returns without
        // restamping the history or advancing _time.
        if (frm <= _frameUpdated) return;
        // Increments rather than assigning frm, so the counter only tracks frm while frames arrive
        // one at a time; after a reset it is set to frame-1 so this lands exactly on the current
        // frame.
        _frameUpdated++;


        // Samples the rigidbody state, not the transform, so the tracker sees the physics engine's
        // own pose and velocities for this step.
        _jerkAndAccelerationTracker.StampForFrame(frm, _rb.position, _rb.rotation, _rb.velocity, _rb.angularVelocity);
        _time += Time.fixedDeltaTime;

        //store unity's physics engine integrated reference position so we can later compare
        inegrityWldPos = transform.position;
        integrityWldRot = transform.rotation;

    }

    /// <summary>
    /// Called Training.OnEnable() or TrainingManager.ExecuteOnAgentReset()
    /// </summary>
    public virtual void OnAgentReset()
    {
        db_FramesLog.Clear();
        _time = 0f;


        transform.position = startPos;
        transform.rotation = startRot;
        _rb.position = startPos;
        _rb.rotation = startRot;
        // Order matters: the kinematic target must sit at the start pose before the body is
        // stamped, or a joint would pull the body toward the target's old pose.
        ResetKinematicTarget();//need to first move the kinematic body into place before block body

        // Setting the counter to frame-1 lets the StepFrame call below pass its guard and stamp
        // the start pose, so the tracker has at least one sample before any acceleration query.
        _frameUpdated = RigidBodyPlatformStepper.GetFrame() - 1;//to make sure the "StepFrame" is stepped once to initialize the velocity calc cache with valid data of initial position(otherwise asserts)
        // Clearing the history drops samples from the previous episode; otherwise finite
        // differences would span the teleport to the start pose and produce a huge spike.
        _jerkAndAccelerationTracker.Reset();
        // Pushes the new transform and rigidbody poses into the physics scene before the first
        // sample is stamped.
        Physics.SyncTransforms();

        Validate();
        // Stamps the start pose as the first history sample; with one sample the tracker returns
        // zero acceleration and jerk.
        StepFrame(RigidBodyPlatformStepper.GetFrame());

        Physics.SyncTransforms();

    }

    /// <summary>
    /// empth implem here as a convenience - implemented in derived classes
    /// </summary>
    public virtual void ResetKinematicTarget()
    {

    }

    /// <summary>
    /// Also called After the kinmatic target body is intialized!
    /// </summary>
    public virtual void RememberStartConditionsAndStep()
    {
        //for fixed update
        _frameUpdated = (RigidBodyPlatformStepper.GetFrame() - 1);//a calc uses this as "absolute max", so to not allow calculations on self, decrease by 1

        _time = 0;
        // Snaps to the parent's origin, so the start pose captured below is the parent's world
        // pose before any random offset is applied.
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        Physics.SyncTransforms();

        // Subclasses may move the body here; startPos and startRot are read afterwards, so the
        // chosen offset becomes the episode start pose.
        ChooseRandomInitialConditions();

        startPos = transform.position;//this said position is not neccecerily the body's "rest" state....it's actually the state that is required to get us within the success range of the ball!!


        startRot = transform.rotation;

        // Runs a full reset, which also stamps the first tracker sample for the current frame.
        OnAgentReset();

    }


    public virtual void OnDrawGizmos()
    {
        if(testPnts == null) return;
        foreach (var testPnt in testPnts)
        {
            if(testPnt != null && _rb != null)
            {
                // This call's result is discarded; the tracker computes acceleration again right
                // below with the same frame and point, which only reads the cache.
                GetAccelerationAtPnt(testPnt.transform.position, _frameUpdated);
                Vector3 acc_wld, jerk_wld;
                _jerkAndAccelerationTracker.CalcLinearAccAndJerkAtPoint(_frameUpdated, testPnt.transform.position, out acc_wld, out jerk_wld);
                GetVelocityAtPoint(testPnt.transform.position, _frameUpdated);

                Vector3 calcedGravityDir_wld, grndAcc_wld, grndJerk_wld;
                float calcedGravityStrength;
                GetApparentGravity(testPnt.transform.position, _frameUpdated, out calcedGravityDir_wld, out calcedGravityStrength, 
                out grndAcc_wld, out grndJerk_wld);

                Gizmos.color = Color.cyan;
                Gizmos.DrawRay(testPnt.transform.position + Vector3.one*0.05f, acc_wld * 0.1f);

                
                Vector3 calcedGravityDir_wld2;
                float calcedGravityStrength2;
                Vector3 grndAcc_wld2, grndJerk_wld2;
                // Repeats the call above with identical arguments; only this second result is
                // drawn.
                GetApparentGravity(testPnt.transform.position, _frameUpdated, out calcedGravityDir_wld2, out calcedGravityStrength2, 
                    out grndAcc_wld2,  out grndJerk_wld2);
                Gizmos.color = Color.yellow;
                Gizmos.DrawRay(testPnt.transform.position + Vector3.one, calcedGravityDir_wld2);
            }
            }
    }


}
