using UnityEngine;

public abstract class GroundRigidBodyConstrainedToKinematic : GroundRigidBodyBase
{

    public Vector3 _targVelocity;
    public Vector3 _targAngularVelocity;

    public Vector3 _targPosition;
    public Rigidbody kenematicTargetBody;

    public override void OnDisable()
    {
        base.OnDisable();
        // Moves the target onto the body after base.OnDisable has zeroed the body's transform, so
        // the target lands at the origin too.
        kenematicTargetBody.transform.position = transform.position;//buggy block refuses to stay in current position, trying to move it back when disabled
        kenematicTargetBody.transform.rotation = transform.rotation;
    }

    public override void Validate()
    {
        base.Validate();
    }

    public override void ResetKinematicTarget()
    {
        // Both rigidbody and transform poses are set, so the physics pose and scene pose agree
        // before the joint is reattached.
        kenematicTargetBody.position = startPos;
        kenematicTargetBody.rotation = startRot;
        kenematicTargetBody.transform.position = startPos;
        kenematicTargetBody.transform.rotation = startRot;

        //make the configurable joint follow the kinematic body again(disabled upon being deactivated)
        ConfigurableJoint myJoint = GetComponent<ConfigurableJoint>();
        // Clearing connectedBody before reassigning it forces the joint to reconnect, taking the
        // target's new pose as its reference.
        myJoint.connectedBody = null;
        myJoint.connectedBody = kenematicTargetBody;
    }

    public override void RememberStartConditionsAndStep()
    {
        base.RememberStartConditionsAndStep();
        // After the base method has run a reset, puts the target exactly on the body's pose so the
        // joint starts with no offset.
        kenematicTargetBody.transform.position = transform.position;//buggy block refuses to stay in current position,
        kenematicTargetBody.transform.rotation = transform.rotation;
    }
}
