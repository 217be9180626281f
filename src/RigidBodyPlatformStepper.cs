/*
 * Keeps one scene-wide stepper that advances every registered acceleration-providing platform once
 * per step and passes each a frame number. With an Academy, PreStepBrains runs on its
 * PreAcademyStepFrame event and the frame is the Academy's step count. Without one, FixedUpdate
 * calls PreStepBrains and counts the steps itself. Platforms may register before this component's
 * Start: the static methods then find the stepper in the scene and initialize it first.
 */
using System.Collections.Generic;
using UnityEngine;

public class RigidBodyPlatformStepper : MonoBehaviour
{
    private static RigidBodyPlatformStepper instance;
    MLAgents.Academy academy;
    bool _initialized = false;

    private List<IRigidbodyAccelerationProvider> platforms;

    //This is a global counter for environments that are run synchronously. ie editor debug.
    int myStepCount = 0;

    private void Start()
    {
        _Init();
    }

    void _Init()
    {
        // Stops a second initialization when Start runs after a static Init.
        if (_initialized)
            return;
        _initialized = true;
        instance = this;
        academy = FindObjectOfType<MLAgents.Academy>();

        var steppers = UnityEngine.Object.FindObjectsOfType<RigidBodyPlatformStepper>();

        if (academy != null)
        {
            academy.PreAcademyStepFrame += PreStepBrains;
            myStepCount = academy.GetStepCount();
        }
        platforms = new List<IRigidbodyAccelerationProvider>();
    }

    private void OnDestroy()
    {
        if (academy != null)
            academy.PreAcademyStepFrame -= PreStepBrains;

    }

    public static int GetFrame()
    {
        if (instance == null)
        {
            Init();
        }

        if (instance.academy != null)
        {
            return instance.academy.GetStepCount();
        }
        //this dont exist running editor in synchronus
        return instance.myStepCount;
    }

    public void PreStepBrains(int st)
    {
        // Pushes pending transform changes into physics before any platform steps.
        Physics.SyncTransforms();

        // The frame sent to the platforms comes from GetFrame, not from st.
        var frm = GetFrame();
        for (int i = 0; i < platforms.Count; i++)
        {
            platforms[i].StepFrame(frm);
        }
    }

    private static void Init()
    {
        // Needs a RigidBodyPlatformStepper in the scene.
        var stepper = FindObjectOfType<RigidBodyPlatformStepper>();
        stepper._Init();
    }

    public static void RegisterPlatform(IRigidbodyAccelerationProvider rigidbodyAccelerationProvider)
    {
        if (instance == null)
            Init();
        // Adding the same platform twice makes it step twice per frame.
        instance.platforms.Add(rigidbodyAccelerationProvider);
    }

    public static void UnregisterPlatform(IRigidbodyAccelerationProvider rigidbodyAccelerationProvider)
    {
        if (instance != null && instance.platforms != null)
            instance.platforms.Remove(rigidbodyAccelerationProvider);
    }

    private void FixedUpdate()
    {
        if (academy == null)
        {
            // Passes the count before incrementing it, so the first step is frame 0 when no
            // Academy was found.
            PreStepBrains(myStepCount);
            myStepCount++;
        }
    }
}
