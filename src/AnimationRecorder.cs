using System.Collections.Generic;
using UnityEngine;

using Debug = UnityEngine.Debug;
using System;
using System.IO;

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
        /// The first 13 channels: position, rotation, velocity and angular velocity (the root-motion
        /// channels). The ks array is sized from names, which lists 26.
        /// </summary>
        public const int numChannels = 13;
        /// <summary>
        /// The constructor sets entries 0-6; AnimationRecorderSingle.WriteRecording sets the rest.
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

    /// <summary>
    /// Starts recording: the transforms of refSamp's body parts and their COM helpers, empty key
    /// lists, and the source Animator playing srcAnimName from its start (or extractSegmentStartTime)
    /// at playbackSpeed. numExtraFramesPreAndPost frames are recorded before and after the clip so
    /// that the finite differences have neighbours at both ends. The Animator advances one frame
    /// before the first key is taken, so it starts that frame earlier too: a key stamped t holds the
    /// source at start + (t - extra frames) * playbackSpeed.
    /// </summary>
    public void StartRecording(float playbackSpeed, bool zeroSourceAnimatorAtStart)
    {
        trans = new Transform[refSamp.bodyPartMasses.Length];
        transCOM = new Transform[trans.Length];
        keyframes = new List<TransformKeyframe>[trans.Length];
        for (int i = 0; i < trans.Length; i++)
        {
            trans[i] = refSamp.bodyPartMasses[i].transform;
            transCOM[i] = refSamp.rbCOM[i];
            keyframes[i] = new List<TransformKeyframe>();
        }
        animatorTrans = sourceAnimator.transform;
        keyframesAnimatorTrans = new List<TransformKeyframe>();

        float extraTime = numExtraFramesPreAndPost * Time.fixedDeltaTime;
        sourceAnimator.speed = playbackSpeed;
        if (zeroSourceAnimatorAtStart)
            sourceAnimator.PlayInFixedTime(srcAnimName, 0, (extractSegment ? extractSegmentStartTime : 0) - (extraTime + Time.fixedDeltaTime) * playbackSpeed);
        else
            sourceAnimator.Play(srcAnimName, 0);

        sourceAnimationLength = GetSrcAnimDuration();
        timeToRecordWithoutPreAndPost = extractSegment ? extractSegmentDuration : sourceAnimationLength;
        timeToRecordFor = timeToRecordWithoutPreAndPost / playbackSpeed + 2 * extraTime;
        timeToRecordRawInput = timeToRecordFor * playbackSpeed;

        elaspsedTime = 0;
        gameTimeStartedRecording = Time.fixedTime;
        isRecording = true;
    }

    /// <summary>
    /// Writes the recording: fills every key's world velocities and channels 7-25 (COM velocity,
    /// angular velocity, COM position and rotation in the frame of refSamp.animRigBasePelvis, which
    /// must be one of the body parts; the twin rigidbody's world velocities), then puts the keys of
    /// the clip itself (extra frames dropped, times from 0) into animationClip, one curve per
    /// channel at the part's path below refSamp, and the source root's local motion with its
    /// velocities in the base frame into animationClipRootMotion. Keeps the largest limb angular
    /// velocity in AnimationRecorder.
    /// </summary>
    public void WriteRecording(Quaternion baseFrameRot, float rootMotionVelocityScaleFactor)
    {
        var pelvisKeys = keyframes[Array.IndexOf(trans, refSamp.animRigBasePelvis)];
        for (int i = 0; i < trans.Length; i++)
        {
            CalcVelocities(keyframes[i]);
            for (int f = 0; f < keyframes[i].Count; f++)
            {
                var k = keyframes[i][f];
                var p = pelvisKeys[f];
                var vel = TransformUtils.InverseTransformDirectionWld2Local(p.rotationWorld, k.velocity);
                var angVel = TransformUtils.InverseTransformDirectionWld2Local(p.rotationWorld, k.angularVelocity);
                var pos = TransformUtils.InverseTransformPointWld2Local(p.positionJointWorld, p.rotationWorld, k.positionCOMWorld);
                var rot = TransformUtils.Get_A_RotIn_B_Frm(k.rotationWorld, p.rotationWorld);
                var rbVel = k.dbgSrcRbVelocityWld;
                var rbAngVel = k.dbgSrcRbAngularVelocityWld;
                SetKeys(k, TransformKeyframe.vx, vel.x, vel.y, vel.z, angVel.x, angVel.y, angVel.z,
                    pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w,
                    rbVel.x, rbVel.y, rbVel.z, rbAngVel.x, rbAngVel.y, rbAngVel.z);

                if (InClip(k) && angVel.magnitude > AnimationRecorder.maxLimbAngularVelocity)
                {
                    AnimationRecorder.maxLimbAngularVelocity = angVel.magnitude;
                    AnimationRecorder.maxLimbAngularVelocityLimb = trans[i].name;
                }
            }

            var curves = CurvesOfClip(keyframes[i], TransformKeyframe.names.Length);
            var path = PathBelowRefSamp(trans[i]);
            for (int c = 0; c < curves.Length; c++)
                animationClip.SetCurve(path, TransformKeyframe.types[c], TransformKeyframe.names[c], curves[c]);
        }

        var rm = animationClipRootMotion;
        rm.maxSpeed = 0;
        rm.maxAngularSpeed = 0;
        CalcVelocities(keyframesAnimatorTrans);
        foreach (var k in keyframesAnimatorTrans)
        {
            var vel = TransformUtils.InverseTransformDirectionWld2Local(baseFrameRot, k.velocity) * rootMotionVelocityScaleFactor;
            var angVel = TransformUtils.InverseTransformDirectionWld2Local(baseFrameRot, k.angularVelocity);
            SetKeys(k, TransformKeyframe.vx, vel.x, vel.y, vel.z, angVel.x, angVel.y, angVel.z);
            if (InClip(k))
            {
                rm.maxSpeed = Mathf.Max(rm.maxSpeed, vel.magnitude);
                rm.maxAngularSpeed = Mathf.Max(rm.maxAngularSpeed, angVel.magnitude);
            }
        }

        // The first numChannels channels are the root motion: position, rotation, velocity, angular velocity.
        var motion = CurvesOfClip(keyframesAnimatorTrans, TransformKeyframe.numChannels);
        rm.MotionTx = motion[0];
        rm.MotionTy = motion[1];
        rm.MotionTz = motion[2];
        rm.MotionQx = motion[3];
        rm.MotionQy = motion[4];
        rm.MotionQz = motion[5];
        rm.MotionQw = motion[6];
        rm.VelocityX = motion[7];
        rm.VelocityY = motion[8];
        rm.VelocityZ = motion[9];
        rm.AngularVelocityX = motion[10];
        rm.AngularVelocityY = motion[11];
        rm.AngularVelocityZ = motion[12];
        rm.sampleStart = 0;
        rm.sampleEnd = timeToRecordFor - 2 * numExtraFramesPreAndPost * Time.fixedDeltaTime;
    }

    // World velocity of the COM and angular velocity (rad/s) by central differences, one-sided at the ends.
    static void CalcVelocities(List<TransformKeyframe> kfs)
    {
        for (int f = 0; f < kfs.Count; f++)
        {
            var a = kfs[Mathf.Max(f - 1, 0)];
            var b = kfs[Mathf.Min(f + 1, kfs.Count - 1)];
            float dt = b.ks[0].time - a.ks[0].time;
            kfs[f].velocity = (b.positionCOMWorld - a.positionCOMWorld) / dt;

            var dq = b.rotationWorld * Quaternion.Inverse(a.rotationWorld);
            if (dq.w < 0)
                dq = new Quaternion(-dq.x, -dq.y, -dq.z, -dq.w);
            dq.ToAngleAxis(out float angle, out Vector3 axis);
            kfs[f].angularVelocity = axis * (angle * Mathf.Deg2Rad / dt);
        }
    }

    static void SetKeys(TransformKeyframe k, int firstChannel, params float[] values)
    {
        for (int c = 0; c < values.Length; c++)
            k.ks[firstChannel + c] = new Keyframe(k.ks[0].time, values[c]);
    }

    // True for the keys of the clip itself, false for the extra frames before and after it.
    bool InClip(TransformKeyframe k)
    {
        float tm = k.ks[0].time - numExtraFramesPreAndPost * Time.fixedDeltaTime;
        return tm > -Time.fixedDeltaTime / 2 && tm < timeToRecordFor - (2 * numExtraFramesPreAndPost - 0.5f) * Time.fixedDeltaTime;
    }

    AnimationCurve[] CurvesOfClip(List<TransformKeyframe> kfs, int numCurves)
    {
        var curves = new AnimationCurve[numCurves];
        for (int c = 0; c < numCurves; c++)
        {
            curves[c] = new AnimationCurve();
            foreach (var k in kfs)
                if (InClip(k))
                    curves[c].AddKey(new Keyframe(k.ks[c].time - numExtraFramesPreAndPost * Time.fixedDeltaTime, k.ks[c].value));
        }
        return curves;
    }

    string PathBelowRefSamp(Transform t)
    {
        string path = "";
        for (; t != refSamp.transform; t = t.parent)
            path = path.Length == 0 ? t.name : t.name + "/" + path;
        return path;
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
        // A set repeatClipIdx records that clip every time instead of the cursor's.
        animRecorderCursor = clips[repeatClipIdx != -1 ? repeatClipIdx : cursorIdx];
        animRecorderCursor.StartRecording(playbackSpeedOverride, zeroSourceAnimatorAtStart);
        animRecorderCursor.baseFramePivotScript.PreStartRecording(animRecorderCursor);
        isRecordingMaster = true;
    }

    public void RecordingFixedUpdate2()
    { 
        // One clip at a time: a step with none recording starts the cursor's clip, each step after
        // that takes one key, and the step that reaches the clip's end writes and saves it.
        if (!isRecordingMaster)
        {
            recordingComplete = cursorIdx >= clips.Length;
            if (!recordingComplete)
                _StartRecording();
            return;
        }

        var rs = animRecorderCursor;
        rs.baseFramePivotScript.DoFixedUpdate(rs);
        rs.OnFixedUpdate();
        if (rs.CheckIfEnded())
        {
            rs.WriteRecording(rs.baseFramePivotScript.transform.rotation, rootMotionVelocityScaleFactor);
            if (doSave)
            {
                var file = Path.Combine(outputFolder, nameRoot + rs.srcAnimName);
                File.WriteAllText(file + ".json", JsonUtility.ToJson(rs.animationClip, true));
                File.WriteAllText(file + "RootMotion.json", JsonUtility.ToJson(rs.animationClipRootMotion, true));
            }
            rs.isRecording = false;
            rs.didRecording = true;
            isRecordingMaster = false;
            cursorIdx++;
            recordingComplete = cursorIdx >= clips.Length;
        }
    }
}
