// Stand-in for the Unity engine: the physics enums (force modes, trigger queries, joint motions and drive modes).
namespace UnityEngine {
    public enum ForceMode {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public enum QueryTriggerInteraction {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public enum ConfigurableJointMotion {
        Locked = 0,
        Limited = 1,
        Free = 2
    }

    public enum RotationDriveMode {
        XYAndZ = 0,
        Slerp = 1
    }

    public enum JointProjectionMode {
        None = 0,
        PositionAndRotation = 1,
        PositionOnly = 2
    }
}
