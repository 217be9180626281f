/*
 * Raises the physics solver's position and velocity iteration counts for every listed rigid body.
 * It also records each non-null joint's starting local rotation in a parallel array; entries for
 * null joints keep the default quaternion value.
 */
using UnityEngine;

public class TestArmPhysicsController : MonoBehaviour
{
    public AnimationRecorder animationRecorder;

    public Rigidbody[] bodies;
    public ConfigurableJoint[] joints;
    public DoAnimation referenceDoAnimation;
    private Quaternion[] rotationOnStart;
    private int cycleNum = 0;
    private bool isRecording =false;

    public void Start()
    {
        //fine tune the iteration numbers for better behaving physics simulation
        for (int i = 0; i < bodies.Length; i++)
        {
            bodies[i].solverIterations = 20;
            bodies[i].solverVelocityIterations = 10;;
        }

        rotationOnStart = new Quaternion[joints.Length];
        for (int i = 0; i < joints.Length; i++)
        {
            if (joints[i] != null)
            {
                rotationOnStart[i] = joints[i].transform.localRotation;
            }
        }
    }

}
