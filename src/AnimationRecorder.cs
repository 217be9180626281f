using System.Collections.Generic;
using UnityEngine;

using Debug = UnityEngine.Debug;
using System;

[Serializable]
public class AnimationRecorderSingle
{
    public string name;
    public AnimationClip animationClip;
    public RootMotionAnimationCurvesScriptableObject animationClipRootMotion;
    public string srcAnimName;

    [Space(20)]
    public bool extractSegment;
    public float extractSegmentStartTime = -1;
    public float extractSegmentDuration = 1;

    //--------------
    //This describes how to estimate the current goals at each timestep
    //using data from an animation file.
    public enum BaseFrameTrackingType
    {
        Forward,//Will assume world space forward is always correct
        ReverseForward,//Will assume that world space -z direction is forward.
        UseFixedWorldDir,//Use a fixed heading when computing goals.
    }
    public BaseFrameTrackingType baseFrameTrackingType;
    public Vector3 baseFrameFixedWorldDir = Vector3.forward;

    public ReferenceAnimatorSampler refSamp;

    public Animator sourceAnimator;
    public BaseFramePivotScript baseFramePivotScript;

    [Space(20)]
    public bool isMacanimSubstate;
    public float macanimSubstateDuration;

    [HideInInspector]
    public bool isRecording;
    [HideInInspector]
    public float elaspsedTime;
    //Should be the length of the animation.
    [HideInInspector]
    public float timeToRecordFor;

    [HideInInspector]
    public bool didRecording;

    List<TransformKeyframe>[] keyframes;
    List<TransformKeyframe> keyframesAnimatorTrans;

    Transform animatorTrans;
    Transform[] trans;
    Transform[] transCOM;

    //The raw time of the animation a pre and post frames.
    float timeToRecordRawInput;
    //The actual time to record without pre and post frames
    float timeToRecordWithoutPreAndPost;
    float sourceAnimationLength;

    float gameTimeStartedRecording;

    int numExtraFramesPreAndPost = 2;

    #region Anim Serialize Classes
    public class TransformKeyframe
    {
        /// <summary>
        /// Only the first 13 channels (position and rotation) are filled by the constructor; the
        /// array is sized from names, which lists 26.
        /// </summary>
        public const int numChannels = 13;
        /// <summary>
        /// Entries beyond index 6 stay default Keyframes because the constructor never sets them.
        /// </summary>
        public Keyframe[] ks = new Keyframe[names.Length];

        public const int px = 0;
        public const int py = 1;
        public const int pz = 2;
        public const int rx = 3;
        public const int ry = 4;
        public const int rz = 5;
        public const int rw = 6;
        public const int vx = 7;
        public const int vy = 8;
        public const int vz = 9;
        public const int avx = 10;
        public const int avy = 11;
        public const int avz = 12;
        public const int pcomx = 13;
        public const int pcomy = 14;
        public const int pcomz = 15;
        public const int rcomx = 16;
        public const int rcomy = 17;
        public const int rcomz = 18;
        public const int rcomw = 19;
        public const int rbvx = 20;
        public const int rbvy = 21;
        public const int rbvz = 22;
        public const int rbavx = 23;
        public const int rbavy = 24;
        public const int rbavz = 25;

        public Vector3 positionJointWorld;
        public Vector3 positionCOMWorld;
        public Quaternion rotationWorld;

        public Vector3 positionLocal;
        public Quaternion rotationLocal;

        public Vector3 velocity;
        public Vector3 angularVelocity;

        public Vector3 dbgSrcRbVelocityWld;
        public Vector3 dbgSrcRbAngularVelocityWld;

        public static string[] names = {
            "localPosition.x",
            "localPosition.y",
            "localPosition.z",

            "localRotation.x",
            "localRotation.y",
            "localRotation.z",
            "localRotation.w",

            "velocity_comPelvisFrm.x",
            "velocity_comPelvisFrm.y",
            "velocity_comPelvisFrm.z",

            "angularVelocity_comPelvisFrm.x",
            "angularVelocity_comPelvisFrm.y",
            "angularVelocity_comPelvisFrm.z",

            "position_comPelvisFrm.x",
            "position_comPelvisFrm.y",
            "position_comPelvisFrm.z",

            "rotation_comPelvisFrm.x",
            "rotation_comPelvisFrm.y",
            "rotation_comPelvisFrm.z",
            "rotation_comPelvisFrm.w",

            "debug_rbVelocity_world.x",
            "debug_rbVelocity_world.y",
            "debug_rbVelocity_world.z",

            "debug_rbAngularVelocity_world.x",
            "debug_rbAngularVelocity_world.y",
            "debug_rbAngularVelocity_world.z",
        };

        /// <summary>
        /// Must stay index-aligned with names: each channel's component type is at the same
        /// position.
        /// </summary>
        public static Type[] types = {
            typeof(Transform),
            typeof(Transform),
            typeof(Transform),

            typeof(Transform),
            typeof(Transform),
            typeof(Transform),
            typeof(Transform),

            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),

            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),

            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),

            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),

            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),

            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),
            typeof(ReferenceBodyPartMass),
        };

        public TransformKeyframe(Vector3 posJointWld, Vector3 posCOMWld,
            Quaternion rotWorld, Vector3 posLocal, Quaternion rotLocal,
            Vector3 debRBVel, Vector3 dbRBAngVel, float tm)
        {
            positionJointWorld = posJointWld;
            positionCOMWorld = posCOMWld;

            rotationWorld = rotWorld;
            positionLocal = posLocal;
            rotationLocal = rotLocal;

            dbgSrcRbVelocityWld = debRBVel;
            dbgSrcRbAngularVelocityWld = dbRBAngVel;

            // Curve keys store local space values at the recording time tm.
            ks[0] = new Keyframe(tm, posLocal.x);
            ks[1] = new Keyframe(tm, posLocal.y);
            ks[2] = new Keyframe(tm, posLocal.z);

            ks[3] = new Keyframe(tm, rotLocal.x);
            ks[4] = new Keyframe(tm, rotLocal.y);
            ks[5] = new Keyframe(tm, rotLocal.z);
            ks[6] = new Keyframe(tm, rotLocal.w);
        }
    }
    #endregion

    public bool CheckIfEnded()
    {
        // Ends once elapsed time reaches the target, so the last step can overshoot by up to one
        // fixed delta time.
        if (elaspsedTime >= timeToRecordFor)
        {
            Debug.Log("CheckIfEnded = true recorded for " + timeToRecordFor);
            return true;
        }
        return false;
    }

    public float GetSrcAnimDuration()
    {
        if (isMacanimSubstate)
        {
            return macanimSubstateDuration;
        }
        else
        {
            // Reads layer 0 only, and the length is of the state currently playing at the time of
            // the call.
            return sourceAnimator.GetCurrentAnimatorStateInfo(0).length;
        }
    }

    public void OnFixedUpdate()
    {
        //Prior update the animation has been advanced to the next state or the current state sampled.
        //We can collect this frames transform.
        keyframesAnimatorTrans.Add(new TransformKeyframe(
            animatorTrans.position,
            animatorTrans.position,
            animatorTrans.rotation,
            animatorTrans.localPosition,
            animatorTrans.localRotation,
            Vector3.zero,
            Vector3.zero,
            elaspsedTime
            )); ;

        // trans, transCOM and refSamp.bodyPartMasses are indexed together and must have the same
        // order and length.
        for (int i = 0; i < trans.Length; i++)
        {
            var source = refSamp.bodyPartMasses[i].twin.GetComponent<Rigidbody>();

            var plocx = trans[i].localPosition;
            var prlocx = trans[i].localRotation;

            var tcom = transCOM[i].position;
            keyframes[i].Add(new TransformKeyframe(
                trans[i].position, 
                tcom,
                //This is the real rot
                trans[i].rotation,

                plocx, prlocx,

                source.velocity,
                source.angularVelocity,
                elaspsedTime
                ));
        }

        // Time advances after sampling, so the first keyframe is stamped 0 and each next one
        // fixedDeltaTime later.
        elaspsedTime += Time.fixedDeltaTime;
    }
}


/// <summary>
/// Drives recording of the configured clips; recording starts only after two seconds of fixed time.
/// </summary>
public class AnimationRecorder : MonoBehaviour
{
    public float playbackSpeedOverride = 1;
    public float rootMotionVelocityScaleFactor = 1;
    public bool zeroSourceAnimatorAtStart = true;
    public static float maxLimbAngularVelocity = 0;
    public static string maxLimbAngularVelocityLimb;

    [Header("Debugging")]
    public bool doSave = true;
    public int repeatClipIdx = -1;
    public ObservationsDataSO modelDimensionsData;
    public string nameRoot;
    public string outputFolder;
    public Vector3 startPosition;
    public bool autoRecord;

    public AnimationRecorderSingle[] clips;
    int cursorIdx = 0;
    AnimationRecorderSingle animRecorderCursor;

    bool isRecordingMaster;
    bool recordingComplete;

    float normalizedTime;
    float normalizedFixedTimeStep;

    [ContextMenu("Validate")]
    public void Validate()
    {
        for(int i = 0; i < clips.Length; i++)
        {
        }
    }

    public void Start()
    {
        Physics.autoSyncTransforms = true;

        maxLimbAngularVelocity = 0;
        maxLimbAngularVelocityLimb = "";

        // Repeating a single clip is a debug mode, so saving is turned off to avoid overwriting
        // output.
        if (repeatClipIdx != -1)
            doSave = false;

        Validate();
    }

    public void FixedUpdate()
    {
        // Gives the scene two seconds of fixed time to settle before any recording step.
        if (Time.fixedTime < 2.0f)
        {
            return;
        }

        RecordingFixedUpdate2();
    }

    [ContextMenu("Grab Names")]
    public void GrabNames()
    {
        for(int i = 0; i < clips.Length; i++)
        {
            var clip = clips[i];

            // Labels each entry as clip name plus animator so inspector lists are readable; a clip
            // with no animationClip throws here.
            clip.name = clip.animationClip.name + "  (" + clip.sourceAnimator + ")";
        }
    }

    void _StartRecording()
    {
    }

    public void RecordingFixedUpdate2()
    { 
    }
}
