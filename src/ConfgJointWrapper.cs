/*
 * Wraps a ConfigurableJoint and the Rigidbody on the same object so the body can be placed,
 * attached to another body and then driven by local target rotations. Awake caches both
 * components. Connect must run before SetJointTargetRotation_local or LocalToJointSpace, because
 * it records the rest rotation and the joint-axis basis that the conversion relies on.
 * AlignMeWithConnectedBodyAndConnect places the body before connecting, so the recorded rest
 * rotation is the aligned one.
 */
using UnityEngine;

public class ConfgJointWrapper : MonoBehaviour
{
    public object lockOwner;
    public ConfigurableJoint joint;
    public Rigidbody rigidBody;

    /// <summary>
    /// Rotation relative to the connected body, captured by Connect and treated as the joint's
    /// neutral pose.
    /// </summary>
    Quaternion defaultLocalRotation_physHierarchy;

    Quaternion toJointSpaceInverse;
    Quaternion toJointSpaceDefault;

    Vector3 db_pos_wld;
    Quaternion db_rot_wld;

    private void Awake()
    {
        joint = GetComponent<ConfigurableJoint>();
        rigidBody = GetComponent<Rigidbody>();
    }


    public void Connect(Rigidbody connectedBody, object lockOwner)
    {
        joint.connectedBody = connectedBody;
        this.lockOwner = lockOwner;
		Debug.LogError("This code is untested.");
        // Must follow the connectedBody assignment, because the property reads
        // joint.connectedBody.rotation; a null body throws here.
        defaultLocalRotation_physHierarchy = localRotationRelToJntParent;

        // Right is perpendicular to both axes and up is re-crossed against axis, so the basis
        // stays orthonormal even if secondaryAxis is not perpendicular to axis.
        Vector3 worldRight = Vector3.Cross(joint.axis, joint.secondaryAxis).normalized;
        Vector3 worldUp = Vector3.Cross(worldRight, joint.axis).normalized;

        // LookRotation maps local z onto worldRight and local y onto worldUp.
        Quaternion toJointSpace = Quaternion.LookRotation(worldRight, worldUp);

        toJointSpaceInverse = Quaternion.Inverse(toJointSpace);
        toJointSpaceDefault = defaultLocalRotation_physHierarchy * toJointSpace;
    }


    Quaternion localRotationRelToJntParent
    {
        get
        {
            return Quaternion.Inverse(joint.connectedBody.rotation) * transform.rotation;
        }
    }

    public void SetJointTargetRotation_local(Quaternion localRot)
    {
        joint.targetRotation = LocalToJointSpace(localRot);
    }

    public Quaternion LocalToJointSpace(Quaternion localRot)
    {
        // Passing the rest rotation gives toJointSpaceInverse * toJointSpace = identity, which is
        // the joint's neutral target.
        return toJointSpaceInverse * Quaternion.Inverse(localRot) * toJointSpaceDefault;
    }

    public void AlignMeWithConnectedBodyAndConnect(Vector3 offset_connBodyFrm, Quaternion rotOffset_connBodyFrm, Rigidbody connectedBody, object lockOwner)
    {
        // TransformDirection rotates the offset into world space without applying scale.
        Vector3 offset_wld = connectedBody.transform.position + connectedBody.transform.TransformDirection(offset_connBodyFrm);
        Quaternion rotationOffset_wld = connectedBody.transform.rotation * rotOffset_connBodyFrm;

        // Placing the body first means Connect captures the rest rotation at the aligned
        // orientation.
        _PositionAndOrientNoCheck(offset_wld, rotationOffset_wld, lockOwner);
        Connect(connectedBody, lockOwner);
    }


    public bool JointHasConnectedBody()
    {
        return joint.connectedBody != null;
    }

    public void ApplyJointConfiguration(ConfigurationConfigurableJoint config)
    {
        config.ApplyToJoint(joint);
    }

    public void PositionAndOrient(Vector3 pos_wld, Quaternion rot_wld, object locker)
    {
        _PositionAndOrientNoCheck(pos_wld, rot_wld, locker);
    }

    void _PositionAndOrientNoCheck(Vector3 pos_wld, Quaternion rot_wld, object locker)
    {
        // Both the Rigidbody and the Transform are set, so physics and transform reads agree
        // immediately.
        rigidBody.position = pos_wld;
        rigidBody.rotation = rot_wld;
        transform.position = pos_wld;
        transform.rotation = rot_wld;


        db_pos_wld = pos_wld;
        db_rot_wld = rot_wld;
    }

    public void Disconnect()
    {
        joint.connectedBody = null;
        lockOwner = null;
    }
}
