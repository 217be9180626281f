/*
 * Debug component that BuckingRigidBody calls through DoStep after each of its steps. Menu
 * commands only raise flags; DoStep consumes them inside the physics step, first re-taking start
 * conditions and then resetting the agent, before querying the body's apparent gravity at pnt into
 * the inspector-visible debug fields. OnDrawGizmos draws those vectors, the world gravity, and the
 * axes of the kinematic target beside this transform's axes.
 */
using UnityEngine;

public class BuckingRigidBodyTester : MonoBehaviour
{
    public Transform pnt;
    public bool showGizmos = false;
    public bool doCalcInGizmos = false;
    BuckingRigidBody _brb;

    [Header("Debug")]
    public Vector3 db_calcedGravityDir;
    public float db_calcedGravityStrength;
    public Vector3 db_grndAcc_wld;
    public Vector3 db_grndJerk_wld;


    bool doAgentReset = false;
    bool doStartCondReset = false;


    void Awake()
    {
        _brb = GetComponent<BuckingRigidBody>();
    }

    public void DoStep()
    {
        // Fetched again each step rather than relying only on the reference cached in Awake.
        _brb = GetComponent<BuckingRigidBody>();

        int frame = RigidBodyPlatformStepper.GetFrame();

        // Start conditions are re-taken before an agent reset when both flags are set in the same
        // step.
        if (doStartCondReset)
        {
            doStartCondReset = false;
            _brb.RememberStartConditionsAndStep();
        }
        if (doAgentReset)
        {
            doAgentReset = false;
            _brb.OnAgentReset();
        }

        // Results land in the db_ fields, which OnDrawGizmos draws later.
        _brb.GetApparentGravity(pnt.position, frame,
                             out db_calcedGravityDir, out db_calcedGravityStrength,
                             out db_grndAcc_wld, out db_grndJerk_wld);
    }

    [ContextMenu("Test Reset")]
    public void TestReset()
    {
        doAgentReset = true;
    }

    [ContextMenu("Test New Start Cond")]
    public void TestNewStartConditions()
    {
        doStartCondReset = true;
    }

    public void OnDrawGizmos()
    {
        if (showGizmos == false)
            return;

        // When enabled, recomputes the debug vectors in the editor draw pass instead of waiting
        // for DoStep.
        if (doCalcInGizmos)
        {
            int frame = RigidBodyPlatformStepper.GetFrame();

            _brb.GetApparentGravity(pnt.position, frame,
                                out db_calcedGravityDir, out db_calcedGravityStrength,
                                out db_grndAcc_wld, out db_grndJerk_wld);
        }


        Vector3 p = pnt.transform.position;

        Gizmos.color = Color.green;
        Gizmos.DrawRay(p, db_calcedGravityDir * db_calcedGravityStrength);

        Gizmos.color = Color.blue;
        // Drawn from the tip of the apparent gravity ray, so the green and blue rays join end to
        // end.
        Gizmos.DrawRay(p + (db_calcedGravityDir * db_calcedGravityStrength), db_grndAcc_wld);

        Gizmos.color = Color.red;
        Gizmos.DrawRay(p, Gravity.gravity);


        if (_brb == null)
            return;


        Vector3 pc = _brb.kenematicTargetBody.transform.position;

        Gizmos.color = Color.red;
        Gizmos.DrawRay(pc, _brb.kenematicTargetBody.transform.right);

        Gizmos.color = Color.green;
        Gizmos.DrawRay(pc, _brb.kenematicTargetBody.transform.up);

        Gizmos.color = Color.blue;
        Gizmos.DrawRay(pc, _brb.kenematicTargetBody.transform.forward);


        // Multiplying a Color scales alpha as well, so this transform's axes are drawn
        // half-transparent at the target's position for comparison with the full-color target
        // axes.
        Gizmos.color = Color.red * 0.5f;
        Gizmos.DrawRay(pc, this.transform.right);

        Gizmos.color = Color.green * 0.5f;
        Gizmos.DrawRay(pc, this.transform.up);

        Gizmos.color = Color.blue * 0.5f;
        Gizmos.DrawRay(pc, this.transform.forward);
    }
}
