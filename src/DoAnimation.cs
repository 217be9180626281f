/*
 * Drives a model through an IAnimationPoser chosen by animPoserType, keeping the current clip time
 * in rawWorldTime and the normalized phase derived from it. Awake builds the poser, and Start
 * switches off any Animator or Animation so only the poser moves the model. Each posing path sets
 * rawWorldTime, poses the model at it and then refreshes phase. Starting points come from
 * SetStartTimeOffset, the normalized setter or SampleRandomPose01, which also sets the parent's
 * base rotation; Reset and FixedUpdate then pose from there.
 */
using UnityEngine;

public class DoAnimation : MonoBehaviour
{
    public float                    rawWorldTime;
    public bool                     doAnimate               = false;

    /// <summary>
    /// CreateAnimPoser reads this: FromAnimation builds AnimationPoser, KinematicBugRodLegWalker
    /// builds AnimationPoserBugWalkerRodLegs, and every other value falls through to
    /// AnimationPoserSinTest.
    /// </summary>
    public enum AnimPoserType
    {
        FromAnimation               = 0,
        Test                        = 1,
        TestHardCode                = 2,
        TestSinPoser                = 3,
        KinematicBugRodLegWalker    = 4
    }


    public Vector3                  startPostion            = new Vector3(0.0f, 0.0f, 0.0f);
    /// <summary>
    /// Base rotation written to the parent's localRotation by the sampling and start-time setters;
    /// it is identity until SampleRandomPose01 or SetBaseRotationLocal sets it.
    /// </summary>
    private Quaternion              startRotationLocal      = Quaternion.identity;

    private ReferenceAnimatorSampler         referenceSampler;

    [Range(0.0f, 1.0f)]
    public float                dbg_animTimeSetter_01   = 0.0f;

    private void Awake()
    {
        Init();
    }

    public void Init()
    {
        // get anim poser
        animPoser = CreateAnimPoser();
    }

    [ContextMenu("Debug Do Pose")]
    public void DebugDoPose()
    {
        if (animPoser == null)
        {
            Init();
        }

        PoseNormalizedTime(dbg_animTimeSetter_01, 0);
    }

    void Start()
    {
        Animator anim = GetComponent<Animator>();
        if (anim != null) {
            anim.enabled = false;       // Turn this off in case someone authored animation on our model
        }
        Animation  leg  = GetComponent<Animation>();
        if (leg != null) {
            leg.enabled = false;       // Turn this off in case someone authored animation on our model
        }

    }

    // returns the poser
    public IAnimationPoser CreateAnimPoser()
    {
        // Looked up once and cached, so later calls reuse the same sampler.
        if (referenceSampler == null)
        {
            referenceSampler = GetComponent<ReferenceAnimatorSampler>();
        }

        // This branch replaces the poser on every call, so each GetCycleDuration or GetStepPhase
        // call gets a fresh walker; the null check below then keeps that walker.
        if (animPoserType == AnimPoserType.KinematicBugRodLegWalker)
        {
            animPoser = new AnimationPoserBugWalkerRodLegs(referenceSampler);
        }

        // The remaining types build a poser only when none exists yet, so an existing poser stays
        // in use even if animPoserType later changes to another of these types.
        if (animPoserType == AnimPoserType.FromAnimation)
        {
            if (animPoser == null)
            {
                animPoser = new AnimationPoser(referenceSampler, rootMotionCurves, referenceSampler.animRigBasePelvis.position, referenceSampler.animRigBasePelvis);
            }
        } else
        {
            if (animPoser == null)
            {
                animPoser = new AnimationPoserSinTest(referenceSampler);
            }
        }

        return animPoser;
    }

    void FixedUpdate()
    {
        if (doAnimate)
        {
            DoFixedUpdateStep(0);
        }
    }

    private void DoFixedUpdateStep(int frame)
    {
        // This is for per frame sampling, probably not what we'll do for training but it should look good and is a
        // good debugger.
        AdvanceOneFrame(frame);
        int numElapsed;
        animPoser.GetAnimNormalizedTime(rawWorldTime, out numElapsed);
    }
    
    public void PoseNormalizedTime(float cycleNormalizedTime, int frame)
    {
        framePoseWasCalled = frame;

        // Converts the 0..1 cycle position to clip seconds, e.g. 0.25 of a 2 s cycle gives
        // rawWorldTime 0.5, so later frame steps continue from the posed point.
        rawWorldTime = cycleNormalizedTime * animPoser.GetAnimDuration();

        animPoser.PoseModelAtNormalizedTime(cycleNormalizedTime);

        int numElapsed;
        phase = animPoser.GetAnimNormalizedTime(rawWorldTime, out numElapsed);
    }

    public void Reset(int frame)
    {
        // resets to beggining of loop on first frame, start at offset
        _PoseModelAtTime(startTimeOffset, frame);
    }

    public void SetStartTimeOffset(float sto)
    {
        startTimeOffset = sto;
        // rawWorldTime moves too, but the model is not posed until the next Reset or frame step.
        rawWorldTime = startTimeOffset;
    }

    public float GetCycleDuration()
    {
        // Goes through CreateAnimPoser so a poser exists even if none has been made yet.
        animPoser = CreateAnimPoser();

        return animPoser.GetAnimDuration();
    }

    public float GetStepPhase(out int numElapsed)
    {
        animPoser = CreateAnimPoser();
        phase = animPoser.GetAnimNormalizedTime(rawWorldTime, out numElapsed);
        return phase;
    }

    [ContextMenu("Print Random Sample Start And End From Anim")]
    void PrintRandomSampleStartAndEndFromAnim()
    {
        if (!Application.isPlaying)
        {
            Debug.LogError("App needs to be plying to us this.");
        }
        Debug.Log("Start " + referenceSampler.timeRemapper.startTime + " end " + referenceSampler.timeRemapper.endTime);
    }

    public float startTimeOffset;

    public void SampleRandomPose01(Quaternion baseFrameRot, int frame, RewarderSimpleComponent.RefClipRoot.RandomSampleSchemeData sampleScheme)
    {
        framePoseWasCalled = frame;
        // Each scheme picks startTimeOffset in clip seconds; NOT_CONFIGURED matches no branch and
        // keeps the previous offset.
        if (sampleScheme.randomSampleScheme == RandomSampleScheme.useAnimStartAndEnd)
        {
            startTimeOffset = UnityEngine.Random.Range(referenceSampler.timeRemapper.startTime, referenceSampler.timeRemapper.startTime + referenceSampler.timeRemapper.duration);
        } else if (sampleScheme.randomSampleScheme == RandomSampleScheme.custom)
        {
            startTimeOffset = UnityEngine.Random.Range(sampleScheme.randomSampleStartTime, sampleScheme.randomSampleEndTime);
        } else if (sampleScheme.randomSampleScheme == RandomSampleScheme.customBeginBias)
        {
            float       v   = UnityEngine.Random.value;

            // With a negative constant k, exp(k*v) - exp(k) falls from about 1 at v=0 to 0 at v=1,
            // so small offsets dominate; e.g. k=-5 and v=0.5 give 0.082-0.007=0.075, which is 7.5%
            // into the range.
            float       r   = Mathf.Exp(sampleScheme.randomSampleBeginBiasExpConst * v) - Mathf.Exp(sampleScheme.randomSampleBeginBiasExpConst);

            startTimeOffset  = sampleScheme.randomSampleStartTime + (sampleScheme.randomSampleEndTime - sampleScheme.randomSampleStartTime) * r;
        } else if (sampleScheme.randomSampleScheme == RandomSampleScheme.startAtBeginning)
        {
            startTimeOffset = 0.0f;
        } else if (sampleScheme.randomSampleScheme == RandomSampleScheme.startAtEnd)
        {
            // Backs off 0.001 s so the sample lands just inside the clip's end rather than exactly
            // on it.
            startTimeOffset = referenceSampler.timeRemapper.startTime + referenceSampler.timeRemapper.duration - 0.001f;
        }

        startRotationLocal = baseFrameRot;
        // Requires a parent transform; the rotation is applied to it, not to this object.
        transform.parent.localRotation = startRotationLocal;

        rawWorldTime = startTimeOffset;

        animPoser.PoseModelAtTime(rawWorldTime);

        int numElapsed;
        phase = animPoser.GetAnimNormalizedTime(rawWorldTime, out numElapsed);
    }

    private void SetSampleStartTime(float startOffset)
    {
        startTimeOffset = startOffset;

        // Reuses the stored base rotation instead of taking a new one.
        transform.parent.localRotation = startRotationLocal;

        rawWorldTime = startTimeOffset;

        animPoser.PoseModelAtTime(rawWorldTime);

        int numElapsed;
        phase = animPoser.GetAnimNormalizedTime(rawWorldTime, out numElapsed);
    }

    public void SetSampleStartTimeNormalized(float startOffset_01)
    {
        // Scales the 0..1 input by the cycle duration, e.g. 0.5 of a 1.6 s cycle gives 0.8 s.
        startTimeOffset = startOffset_01 * GetCycleDuration();

        SetSampleStartTime(startTimeOffset);
    }

    public void SetBaseRotationLocal(Quaternion baseRotLocal)
    {
        startRotationLocal = baseRotLocal;
        transform.parent.localRotation = baseRotLocal;
    }

    public Quaternion GetBaseRotationLocal()
    {
        return startRotationLocal;
    }

    private void _PoseModelAtTime(float t, int frame)
    {
        framePoseWasCalled = frame;
        rawWorldTime = t;

        animPoser.PoseModelAtTime(rawWorldTime);

        int numElapsed;
        phase = animPoser.GetAnimNormalizedTime(rawWorldTime, out numElapsed);
    }

    [ContextMenu("Advance One Frame")]
    public void AdvanceOneFrame(int frame)
    {
        // Steps by one physics tick, so FixedUpdate with doAnimate plays the clip at real-time
        // speed.
        _PoseModelAtTime(rawWorldTime + Time.fixedDeltaTime, frame);
    }

    [ContextMenu("Go Back One Frame")]
    private void GoBackOneFrame(int frame)
    {
        _PoseModelAtTime(rawWorldTime - Time.fixedDeltaTime, frame);
    }
    
    public enum RandomSampleScheme
    {
        useAnimStartAndEnd  = 0,
        custom              = 1,
        customBeginBias     = 2,
        startAtBeginning    = 3,
        NOT_CONFIGURED      = 4,
        startAtEnd          = 5
    } 

    public AnimPoserType                animPoserType       = AnimPoserType.FromAnimation;

    private IAnimationPoser             animPoser;


    public RootMotionAnimationCurvesScriptableObject    rootMotionCurves;

    // Realtime phase
    public float phase;

    /// <summary>
    /// Frame number passed by the most recent posing call; the FixedUpdate path always passes 0.
    /// </summary>
    [HideInInspector]
    public int framePoseWasCalled;
}
