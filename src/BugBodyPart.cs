using MLAgents;
using UnityEngine;

/// <summary>
/// Physics state of one crawler body part, as set up by BugJointDriveController.SetupBodyPart.
/// </summary>
public class BugBodyPart
{
    public Rigidbody rb;
    public ConfigurableJoint joint;
    public Vector3 startingPos;
    public Quaternion startingRot;
    public GroundContact groundContact;
    public BugJointDriveController thisJDController;

    // Filled by BugJointDriveController.GetCurrentJointForces. Despite the names, the SqrMag
    // fields hold the plain magnitude of the force and torque.
    public Vector3 currentJointForce;
    public float currentJointForceSqrMag;
    public Vector3 currentJointTorque;
    public float currentJointTorqueSqrMag;
    public AnimationCurve jointForceCurve = new AnimationCurve();
    public AnimationCurve jointTorqueCurve = new AnimationCurve();

    public int jointIndex;

    /// <summary>
    /// Puts bp back at the pose captured at setup, at rest and not touching the ground.
    /// </summary>
    public void Reset(BugBodyPart bp)
    {
        bp.rb.transform.position = bp.startingPos;
        bp.rb.transform.rotation = bp.startingRot;
        bp.rb.velocity = Vector3.zero;
        bp.rb.angularVelocity = Vector3.zero;
        if (bp.groundContact)
        {
            bp.groundContact.touchingGround = false;
        }
    }
}
