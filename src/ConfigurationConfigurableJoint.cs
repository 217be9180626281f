/*
 * A serializable description of a ConfigurableJoint's anchor, axes, motion limits, projection and
 * drives, which ApplyToJoint copies onto a live joint. Drives are listed as entries tagged by
 * DriveType. Each entry is written to the matching drive slot. Every slot that no entry names gets
 * a drive with zero spring, zero damper and maximum force. MakeDefaultJointDrive returns that same
 * zero-spring drive as a plain JointDrive.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class ConfigurationConfigurableJoint
{
    public enum DriveType
    {
        /// <summary>
        /// unknown has no drive slot; AssignDriveToJoint only logs an error for it.
        /// </summary>
        unknown,
        xPos,
        yPos,
        zPos,
        xRot,
        yzRot,
        slerpRot
    }

    [System.Serializable]
    public class JointDriveSerializable
    {
        public DriveType driveType;
        public float maxForce;
        public float posSpring;
        public float posDamper;
    }

    //ConfigurableJoint
    public Vector3 pivotPosition = Vector3.zero;
    public Vector3 primaryAxis = Vector3.right;
    public Vector3 secondaryAxis = Vector3.up;
    public Vector3 connectedAnchorPosition = Vector3.zero;

    public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion yMotion = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion zMotion = ConfigurableJointMotion.Free;

    public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion angularYMotion = ConfigurableJointMotion.Free;
    public ConfigurableJointMotion angularZMotion = ConfigurableJointMotion.Free;

    public JointProjectionMode projectionMode;
    public bool autoConfigureConnectedAnchor = true;
    public bool swapBodies;

    public RotationDriveMode rotationDriveMode = RotationDriveMode.Slerp;

    /// <summary>
    /// Entries are applied in order, so a later entry with the same DriveType overwrites an earlier
    /// one; a null array throws in ApplyToJoint.
    /// </summary>
    public JointDriveSerializable[] drives;

    //assuming we have a joint with rigidbody already attached (and anything else that needs to happen first),
    //this applies the data of this joint to the system
    public void ApplyToJoint(ConfigurableJoint cj)
    {
        cj.anchor = pivotPosition;
        cj.axis = primaryAxis;
        cj.secondaryAxis = secondaryAxis;

        cj.xMotion = xMotion;
        cj.yMotion = yMotion;
        cj.zMotion = zMotion;

        cj.angularXMotion = angularXMotion;
        cj.angularYMotion = angularYMotion;
        cj.angularZMotion = angularZMotion;

        cj.projectionMode = projectionMode;
        cj.autoConfigureConnectedAnchor = autoConfigureConnectedAnchor;
        // connectedAnchor is written only when auto-configuration is off, since otherwise the
        // engine computes it.
        if (!autoConfigureConnectedAnchor)
        {
            cj.connectedAnchor = connectedAnchorPosition;
        }

        cj.swapBodies = swapBodies;

        cj.rotationDriveMode = rotationDriveMode;


        // Records which slots the drives array set, so the fallback below leaves them untouched.
        var handled = new HashSet<DriveType>();
        for (int i = 0; i < drives.Length; i++)
        {
            var jds = drives[i];
            handled.Add(jds.driveType);
            AssignDriveToJoint(cj, jds);
        }

        //"unassigned drive" we want to be pretty floppy
        var floppyDrive = new JointDriveSerializable();
        floppyDrive.maxForce = float.MaxValue;
        floppyDrive.posDamper = 0f;
        floppyDrive.posSpring = 0f;

        // Example: if drives holds only a slerpRot entry, then xPos, yPos, zPos, xRot and yzRot
        // all receive the zero-spring drive.
        if (!handled.Contains(DriveType.xPos))
        {
            floppyDrive.driveType = DriveType.xPos;
            AssignDriveToJoint(cj, floppyDrive);
        }

        if (!handled.Contains(DriveType.yPos))
        {
            floppyDrive.driveType = DriveType.yPos;
            AssignDriveToJoint(cj, floppyDrive);
        }

        if (!handled.Contains(DriveType.zPos))
        {
            floppyDrive.driveType = DriveType.zPos;
            AssignDriveToJoint(cj, floppyDrive);
        }

        if (!handled.Contains(DriveType.xRot))
        {
            floppyDrive.driveType = DriveType.xRot;
            AssignDriveToJoint(cj, floppyDrive);
        }

        if (!handled.Contains(DriveType.yzRot))
        {
            floppyDrive.driveType = DriveType.yzRot;
            AssignDriveToJoint(cj, floppyDrive);
        }

        if (!handled.Contains(DriveType.slerpRot))
        {
            floppyDrive.driveType = DriveType.slerpRot;
            AssignDriveToJoint(cj, floppyDrive);
        }
    }

    public static JointDrive MakeDefaultJointDrive()
    {
        var floppyDrive = new JointDrive();
        floppyDrive.maximumForce = float.MaxValue;
        floppyDrive.positionDamper = 0f;
        floppyDrive.positionSpring = 0f;
        return floppyDrive;
    }

    static void AssignDriveToJoint(ConfigurableJoint cj, JointDriveSerializable jds)
    {
        // JointDrive is a struct, so it is built in full and then assigned to the joint property
        // as a whole.
        var drive = new JointDrive();
        drive.maximumForce = jds.maxForce;
        drive.positionDamper = jds.posDamper;
        drive.positionSpring = jds.posSpring;
        switch (jds.driveType)
        {
            case DriveType.xPos:
                cj.xDrive = drive;
                break;
            case DriveType.yPos:
                cj.yDrive = drive;
                break;
            case DriveType.zPos:
                cj.zDrive = drive;
                break;
            case DriveType.xRot:
                cj.angularXDrive = drive;
                break;
            case DriveType.yzRot:
                cj.angularYZDrive = drive;
                break;
            case DriveType.slerpRot:
                cj.slerpDrive = drive;
                break;
            default:
                Debug.LogError("ConfigurableJointConfig had bad joint type");
                break;
        }
    }
}
