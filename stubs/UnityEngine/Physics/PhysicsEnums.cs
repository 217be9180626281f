// Stand-in for the Unity engine: the physics enums (force modes, constraints, trigger queries, joint motions and drive modes).
using System;

namespace UnityEngine {
    public enum ForceMode {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    [Flags]
    public enum RigidbodyConstraints {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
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
