// Stand-in for the Unity engine: Joint and ConfigurableJoint with JointDrive and SoftJointLimit (settings kept; not solved, but for a weld to a kinematic body).
namespace UnityEngine {
    /// <summary>A drive's spring, damper and force cap. new JointDrive() is all zero, as in Unity.</summary>
    public struct JointDrive {
        float spring;
        float damper;
        float cap;

        public float positionSpring {
            get { return spring; }
            set { spring = value; }
        }

        public float positionDamper {
            get { return damper; }
            set { damper = value; }
        }

        public float maximumForce {
            get { return cap; }
            set { cap = value; }
        }
    }

    /// <summary>A joint limit (degrees for angular limits, metres for linear ones).</summary>
    public struct SoftJointLimit {
        float amount;

        public float limit {
            get { return amount; }
            set { amount = value; }
        }
    }

    /// <summary>A joint between this body and connectedBody (the world when null). The stand-in does not solve joints:
    /// the settings are kept and read back, and the joint exerts no force. One case is solved, as a weld: a non-kinematic
    /// body jointed to a kinematic connectedBody keeps the pose relative to it that it had when connectedBody was set
    /// (the physics step moves it along, Physics.StepSimulation).</summary>
    public class Joint : Component {
        Rigidbody other;
        Vector3 ownAnchor;
        Vector3 otherAnchor;
        bool autoAnchor = true;
        Vector3 primaryAxis = Vector3.right;
        Vector3 weldPosition;
        Quaternion weldRotation = Quaternion.identity;

        public Rigidbody connectedBody {
            get { return other; }
            set {
                other = value;
                if (other != null && transform != null) {
                    Quaternion toOther = Quaternion.Inverse(other.transform.rotation);
                    weldPosition = toOther * (transform.position - other.transform.position);
                    weldRotation = toOther * transform.rotation;
                }
            }
        }

        /// <summary>The weld: true when this joint's body is non-kinematic and connectedBody kinematic; then the world
        /// pose that keeps the body where it was, relative to connectedBody, when connectedBody was set.</summary>
        internal bool WeldedPose(Rigidbody body, out Vector3 position, out Quaternion rotation) {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (body == null || body.isKinematic || other == null || !other.isKinematic) { return false; }
            Transform t = other.transform;
            position = t.position + t.rotation * weldPosition;
            rotation = t.rotation * weldRotation;
            return true;
        }

        /// <summary>The joint's position in this body's local space.</summary>
        public Vector3 anchor {
            get { return ownAnchor; }
            set { ownAnchor = value; }
        }

        /// <summary>The joint's position in the connected body's local space (world space without one). While
        /// autoConfigureConnectedAnchor is on, it is where the anchor now lies.</summary>
        public Vector3 connectedAnchor {
            get {
                if (!autoAnchor || transform == null) { return otherAnchor; }
                Vector3 world = transform.TransformPoint(ownAnchor);
                return other != null ? other.transform.InverseTransformPoint(world) : world;
            }
            set { otherAnchor = value; }
        }

        public bool autoConfigureConnectedAnchor {
            get { return autoAnchor; }
            set { autoAnchor = value; }
        }

        public Vector3 axis {
            get { return primaryAxis; }
            set { primaryAxis = value; }
        }

        /// <summary>Zero: joints are not solved, so they carry no force.</summary>
        public Vector3 currentForce => Vector3.zero;

        /// <summary>Zero: joints are not solved, so they carry no torque.</summary>
        public Vector3 currentTorque => Vector3.zero;
    }

    public class ConfigurableJoint : Joint {
        Vector3 secondary = Vector3.up;
        ConfigurableJointMotion motionX = ConfigurableJointMotion.Free;
        ConfigurableJointMotion motionY = ConfigurableJointMotion.Free;
        ConfigurableJointMotion motionZ = ConfigurableJointMotion.Free;
        ConfigurableJointMotion motionAngularX = ConfigurableJointMotion.Free;
        ConfigurableJointMotion motionAngularY = ConfigurableJointMotion.Free;
        ConfigurableJointMotion motionAngularZ = ConfigurableJointMotion.Free;
        SoftJointLimit lowX;
        SoftJointLimit highX;
        SoftJointLimit limitY;
        SoftJointLimit limitZ;
        JointDrive driveX = DefaultDrive();
        JointDrive driveY = DefaultDrive();
        JointDrive driveZ = DefaultDrive();
        JointDrive driveAngularX = DefaultDrive();
        JointDrive driveAngularYZ = DefaultDrive();
        JointDrive driveSlerp = DefaultDrive();
        RotationDriveMode driveMode = RotationDriveMode.XYAndZ;
        Quaternion targetRot = Quaternion.identity;
        Vector3 targetPos;
        Vector3 targetSpin;
        JointProjectionMode projection = JointProjectionMode.None;
        bool swap;

        static JointDrive DefaultDrive() {
            return new JointDrive { positionSpring = 0f, positionDamper = 0f, maximumForce = float.MaxValue };
        }

        public Vector3 secondaryAxis {
            get { return secondary; }
            set { secondary = value; }
        }

        public ConfigurableJointMotion xMotion {
            get { return motionX; }
            set { motionX = value; }
        }

        public ConfigurableJointMotion yMotion {
            get { return motionY; }
            set { motionY = value; }
        }

        public ConfigurableJointMotion zMotion {
            get { return motionZ; }
            set { motionZ = value; }
        }

        public ConfigurableJointMotion angularXMotion {
            get { return motionAngularX; }
            set { motionAngularX = value; }
        }

        public ConfigurableJointMotion angularYMotion {
            get { return motionAngularY; }
            set { motionAngularY = value; }
        }

        public ConfigurableJointMotion angularZMotion {
            get { return motionAngularZ; }
            set { motionAngularZ = value; }
        }

        public SoftJointLimit lowAngularXLimit {
            get { return lowX; }
            set { lowX = value; }
        }

        public SoftJointLimit highAngularXLimit {
            get { return highX; }
            set { highX = value; }
        }

        public SoftJointLimit angularYLimit {
            get { return limitY; }
            set { limitY = value; }
        }

        public SoftJointLimit angularZLimit {
            get { return limitZ; }
            set { limitZ = value; }
        }

        public JointDrive xDrive {
            get { return driveX; }
            set { driveX = value; }
        }

        public JointDrive yDrive {
            get { return driveY; }
            set { driveY = value; }
        }

        public JointDrive zDrive {
            get { return driveZ; }
            set { driveZ = value; }
        }

        public JointDrive angularXDrive {
            get { return driveAngularX; }
            set { driveAngularX = value; }
        }

        public JointDrive angularYZDrive {
            get { return driveAngularYZ; }
            set { driveAngularYZ = value; }
        }

        public JointDrive slerpDrive {
            get { return driveSlerp; }
            set { driveSlerp = value; }
        }

        public RotationDriveMode rotationDriveMode {
            get { return driveMode; }
            set { driveMode = value; }
        }

        public Quaternion targetRotation {
            get { return targetRot; }
            set { targetRot = value; }
        }

        public Vector3 targetPosition {
            get { return targetPos; }
            set { targetPos = value; }
        }

        public Vector3 targetAngularVelocity {
            get { return targetSpin; }
            set { targetSpin = value; }
        }

        public JointProjectionMode projectionMode {
            get { return projection; }
            set { projection = value; }
        }

        public bool swapBodies {
            get { return swap; }
            set { swap = value; }
        }
    }
}
