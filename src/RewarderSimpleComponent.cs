/*
 * Abstract base for a rewarder attached beside a BugCrawlerAgent: it applies curriculum stages,
 * advances playback time of the best-matching reference clip, ends episodes, and places the
 * start-pose clip and physics rig for each new episode. Init validates every stage, applies the
 * agent's current stage through SetCiriculumLevel and caches one cycle duration per source clip.
 * Each step, PreAgentAction sets maxRewardClipIdx to -1 and clears per-clip reward data, a
 * subclass computes rewards, and PostAgentAction indexes cycleDuration with maxRewardClipIdx, so
 * it must hold a valid index by then. ChooseRandomBaseFrameAndGoalsAndStartPoseClip_VER2 records
 * its chosen start conditions in restartData, and ResetEverythingToStartPose_VER2 replays that
 * record.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using System.Linq;
using MLAgents;

/// <summary>
/// Subclasses supply the reward calculation and the two-part start clip choice. This base class
/// owns the curriculum, the clip timing, termination and start-pose placement.
/// </summary>
public abstract class RewarderSimpleComponent : MonoBehaviour
{
    /// <summary>
    /// Inspector settings that must be filled for every rewarder, including the ordered list of
    /// curriculum stages.
    /// </summary>
    [Serializable]
    public class MustConfig
    {
        /// <summary>
        /// Only used as the divisor that turns a stage's stepsToSwitch into a progress fraction:
        /// 5,000,000 / 20,000,000 gives a threshold of 0.25.
        /// </summary>
        public int maxTotalTrainingSteps = 20000000;

        /// <summary>
        /// In PostAgentAction, true wraps cycleNormalizedTime back into [0,1) and skips the
        /// end-of-clip termination; false clamps it at 1 and lets the clip end the episode.
        /// </summary>
        public bool isCyclic;
        public RandomGround randomGround;

        public CiriculumMeasure ciriculumMeasure;

        // need this line for prefab to keep editor changes
        public CiriculumStage[] ciriculumStages;

        // Required to work with MLAgents -- doesn't like running without ciriculm
        public int ciriculumMinLessonLength = 200;
        public bool ciriculumSignalSmoothing = true;

        /// <summary>
        /// Builds the ML-Agents curriculum description. The measure is "progress" for steps and
        /// "reward" for reward. Every stage gets a parameter entry, and every stage except the last
        /// gets a threshold, because the last stage never switches. With three stages,
        /// stepsToSwitch 2e6, 6e6 and 9e6, and maxTotalTrainingSteps 2e7, the result is levels
        /// [0,1,2], steps [2e6,6e6,9e6] and thresholds [0.1,0.3]. An empty stage array makes the
        /// thresholds array size -1, which throws.
        /// </summary>
        public BugAgentSetupUtils.CiriculumSettings GenerateCiriculumSettings()
        {
            BugAgentSetupUtils.CiriculumSettings d = new BugAgentSetupUtils.CiriculumSettings
            {
                measure = ciriculumMeasure == CiriculumMeasure.steps ? "progress" : "reward",
                min_lesson_length = ciriculumMinLessonLength,
                signal_smoothing = ciriculumSignalSmoothing
            };

            // The thresholds array is one shorter than the stage list, so thresholds[i] is the
            // switch from stage i to stage i+1.
            float[] thresholds = new float[ciriculumStages.Length - 1];
            var p = new BugAgentSetupUtils.CiriculumSettingsParams();

            p.ciriculum_level = new float[ciriculumStages.Length];
            p.steps = new int[ciriculumStages.Length];

            for (int i = 0; i < ciriculumStages.Length; i ++)
            {
                var s = ciriculumStages[i];

                // The curriculum parameter for each lesson is simply the stage index.
                p.ciriculum_level[i] = i;

                p.steps[i] = s.stepsToSwitch;

                // The last stage gets a steps entry but no threshold.
                if (i < ciriculumStages.Length - 1)
                {
                    if (ciriculumMeasure == CiriculumMeasure.reward)
                        thresholds[i] = ciriculumStages[i].rewardToSwitch;
                    else
                    {
                        // The cast to float comes before the division; integer division would give
                        // 0 for any stage below the total.
                        thresholds[i] = ((float)ciriculumStages[i].stepsToSwitch) / maxTotalTrainingSteps;
                    }
                }
            }

            d.thresholds = thresholds;
            d.parameters = p;

            return d;
        }
    }

    public enum CiriculumMeasure
    {
        reward,
        steps,
    }

    /// <summary>
    /// One curriculum lesson: a bundle of config objects. SetCiriculumLevel applies each of them
    /// through ConfigureRewarder, and Validate checks each of them.
    /// </summary>
    [Serializable]
    public class CiriculumStage
    {
        public PoseRewardsExpConstants poseRewardConstants;
        public GroundConfig groundConfig;

        public RewardStrategy rewardStrategy;

        public RewardConfigBase                             rewardConfigBase;
        public RewardConfigEarlyTerminate                   rewardConfigEarlyTerminate;
        public RewardConfigStartPoseChooserSettings         rewardConfigStartPoseChooserSettings;
        public RewardConfigStartPoseChooserClips            rewardConfigStartPoseClips;
        public RewardConfigSourceRefClips                   rewardConfigSourceRefClips;       // reference clips changed for this phase
        public RewardConfigMagicForces rewardConfigMagicForces;

        /// <summary>
        /// Only used as the threshold when the measure is reward.
        /// </summary>
        public float rewardToSwitch;
        /// <summary>
        /// Always copied into the steps parameters, and used as the threshold when the measure is
        /// steps.
        /// </summary>
        public int stepsToSwitch;
    }

    /// <summary>
    /// Wraps one reference animation sampler with its blend weight, pelvis alignment rule, random
    /// sampling settings and speed randomizer.
    /// </summary>
    [Serializable]
    public class RefClipRoot
    {
        public string name;
        public float weight = 1;
        public ReferenceAnimatorSampler clip;

        public ReferenceAnimatorSampler.PelvisAlignmentConstraintWhenAlignForCompare
            pelvisAlignmentConstraintWhenAlignForCompare;

        public RandomSampleSchemeData randomSampleScheme;

        /// <summary>
        /// Not serialized, so it is runtime-only; it is handed to the sampler when the imitation
        /// reward is computed.
        /// </summary>
        [NonSerialized]
        public Vector3 depenetrationOffset = Vector3.zero;

        public RandomSpeedVariationScheme speedVariationRandomizer;

        [Serializable]
        public class RandomSampleSchemeData
        {
            public DoAnimation.RandomSampleScheme randomSampleScheme 
                = DoAnimation.RandomSampleScheme.NOT_CONFIGURED;
            /// <summary>
            /// The -1 defaults leave the start and end times unset.
            /// </summary>
            public float randomSampleStartTime = -1;
            public float randomSampleEndTime = -1;

            [Range(-2, -6)]
            public float randomSampleBeginBiasExpConst = -4;
        }

        [Serializable]
        public class RandomSpeedVariationScheme
        {
            public enum SchemeType
            {
                None,
                simplePercent,
                exp,
            }

            public SchemeType type;
            public float simplePercentLinear = 0.7f;    // questionable if these actually help the rl
            public float simplePercentAngular = 0.3f;

            [Range(-2, -40)]
            public float expConst = -3;             // when type==SchemeType.exp, 

            public void Validate()
            {
            }

            /// <summary>
            /// Randomizes both inputs in place. simplePercent multiplies the angular speed and the
            /// linear speed by uniform factors in [1-p, 1+p]; with angularVelocityY 2 and the 0.3
            /// default, the result falls in [1.4, 2.6]. The direction of the linear velocity is
            /// kept and only its length changes. type None leaves both values untouched.
            /// </summary>
            public void randomizeVelocities(ref float angularVelocityY, ref Vector3 velRefRig_BaseFrm)
            {
                if (type == SchemeType.simplePercent)
                {
                    // NOTE: braking should NOT be 60%

                    float adder = angularVelocityY * UnityEngine.Random.Range(-simplePercentAngular, simplePercentAngular);
                    angularVelocityY = angularVelocityY + adder;

                    var goalVelMag = velRefRig_BaseFrm.magnitude;

                    // Below this length the vector has no usable direction, so normalized would
                    // not give a meaningful heading. The velocity is then left as it is.
                    if (goalVelMag > 1e-6f)    // have to check or vel dir is zero
                    {
                        // With the defaults the speed changes by between -70% and +70%.
                        adder = goalVelMag * UnityEngine.Random.Range(-simplePercentLinear, simplePercentLinear);
                        goalVelMag += adder;
                        velRefRig_BaseFrm = velRefRig_BaseFrm.normalized * goalVelMag;
                    }
                }
                else if (type == SchemeType.exp)
                {
                    // exp mode first draws a random bound from RemapExp, then draws the change
                    // uniformly within that bound and scales it by the same percentages as
                    // simplePercent. Small changes are therefore far more likely than large ones.
                    float r = UnityEngine.Random.value; // 0 to 1
                    float adderMax = RemapExp(expConst, r);

                    float adder = angularVelocityY * simplePercentAngular * UnityEngine.Random.Range(-adderMax, adderMax);
                    angularVelocityY = angularVelocityY + adder;

                    var goalVelMag = velRefRig_BaseFrm.magnitude;

                    if (goalVelMag > 1e-6f)    // have to check or vel dir is zero
                    {
                        // A fresh draw is taken here, so the linear and angular bounds are
                        // independent.
                        r = UnityEngine.Random.value; // 0 to 1
                        adderMax = RemapExp(expConst, r);
                        adder = goalVelMag * simplePercentLinear* UnityEngine.Random.Range(-adderMax, adderMax);
                        goalVelMag += adder;
                        velRefRig_BaseFrm = velRefRig_BaseFrm.normalized * goalVelMag;
                    }
                }
            }
            /// <summary>
            /// Maps val01 from 0 to 0 and from 1 to 1 - e^expConst, rising exponentially near 1.
            /// With expConst -3: val01 0 gives 0, val01 0.5 gives e^-1.5 - e^-3 ≈ 0.173, and val01
            /// 1 gives ≈ 0.950.
            /// </summary>
            float RemapExp(float expConst, float val01)
            {
                return Mathf.Exp(expConst * (1-val01)) - Mathf.Exp(expConst);
            }


        }


        /// <summary>
        /// Overwrites the configured name with the sampler's object name. It then validates the
        /// sampler against the ground layers of the first brain, plus the ground camera's foot
        /// layers when a ground camera exists.
        /// </summary>
        public virtual void Validate(string nm, BugCrawlerAgent agent)
        {
            name = clip.name;

            // A default LayerMask has value 0, so when there is no ground camera, no foot layers
            // are passed.
            LayerMask lm2 = new LayerMask();
            if (agent.data.groundCam != null)
            {
                lm2 = agent.data.groundCam.footLayers;
            }
                
            clip.Validate(agent.allBrains[0].brainConfig.groundLayers, lm2);
            this.speedVariationRandomizer.Validate();

            if (randomSampleScheme.randomSampleScheme == DoAnimation.RandomSampleScheme.custom
                || randomSampleScheme.randomSampleScheme == DoAnimation.RandomSampleScheme.customBeginBias)
            {
                clip.GetComponent<DoAnimation>();// make sure it has one
            }
        }
    }

    /// <summary>
    /// A source reference clip used for reward comparison, with blend tree coordinates and a
    /// normalized time window in which the clip may be used.
    /// </summary>
    [Serializable]
    public class SrcReferenceClip : RefClipRoot
    {
        public float rewarderBlendTreeX;
        public float rewarderBlendTreeY;
        public float rewarderBlendTreeZ;

        public float usedIntervalStartTime_01;
        public float usedIntervalDuration_01 = 1;


        public override void Validate(string nm, BugCrawlerAgent agent)
        {
            base.Validate(nm, agent);
        }

        /// <summary>
        /// Both ends of the window are inclusive. With start 0.2 and duration 0.5, times 0.2
        /// through 0.7 return true and 0.71 returns false. The defaults (0 and 1) cover the whole
        /// [0,1] range.
        /// </summary>
        public bool ClipIsUsableAtTime01(float normalizedTime)
        {
            if (normalizedTime >= usedIntervalStartTime_01 && normalizedTime <= usedIntervalStartTime_01 + usedIntervalDuration_01)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Forwards to the sampler and adds this entry's own pelvis alignment constraint and
        /// runtime depenetration offset.
        /// </summary>
        public void PoseRefClipAndCalcImitationReward(PoseRewardsExpConstants.ConstantsSet poseRewardsConstants,
            float poseNormalizedTime,
            Transform targetRigHips,
            Vector3 goalReferenceHeading_wld,
            Vector3 apparentGravityDown,
            int groundLayers, int frameCounter,
            bool doAlignHipPositionY = true)
        {
            clip.PoseRefClipAndCalcImitationReward(poseRewardsConstants, poseNormalizedTime, targetRigHips,
                goalReferenceHeading_wld,
                apparentGravityDown, groundLayers,
                frameCounter, this.pelvisAlignmentConstraintWhenAlignForCompare,
                this.depenetrationOffset,
                doAlignHipPositionY);
        }
    }

    /// <summary>
    /// Inspector-visible per-episode reward bookkeeping. PreOnAgentReset rolls the current
    /// episode's totals into the last-episode fields.
    /// </summary>
    [Serializable]
    public class Debugging
    {
        public Dictionary<string, ReferenceAnimatorSampler.RewardEphisodeAccum> ephisodeAccums = new Dictionary<string, ReferenceAnimatorSampler.RewardEphisodeAccum>();
        public List<ReferenceAnimatorSampler.RewardEphisodeAccum> ephisodeAccum = new List<ReferenceAnimatorSampler.RewardEphisodeAccum>();

        public List<ReferenceAnimatorSampler.RewardEphisodeAccum> lastEphisodeAccum = new List<ReferenceAnimatorSampler.RewardEphisodeAccum>();
        [Space]
        public string ReasonForDoneLast = "";
        public string ClipSampledToChooseGoalsThisEphisode;
        public string RandomStartPoseClipName;
        public string MaxRewardClipName;

        [Space]
        public bool WaitingForReadyRig;

        [Header("Ephisode Accum (weighted)")]
        public float ephisodeTotalAccum;

        [Header("Last Ephisode Accum (weighted)")]
        public float lastEphisodeTotalAccum;

        [Space]
        [Header("Value Estimate")]
        public float db_ValueEstimate;
        public float db_ValueEstMin;
        public float db_ValueEstMax;

        [Space]
        [Header("Subtotals")]
        public float dbg_ACCUM_pose;
        public float dbg_ACCUM_effector;
        public float dbg_ACCUM_vel;
        public float dbg_ACCUM_com;
        public int NumStepsLast;

        /// <summary>
        /// Adds the four component rewards of the clip that scored highest this step to the running
        /// subtotals. It is called once per reward calculation, so the subtotals grow across the
        /// whole episode.
        /// </summary>
        public virtual void PostCalcReward(ReferenceAnimatorSampler maxRefRig)
        {
            MaxRewardClipName = maxRefRig.name;
            dbg_ACCUM_pose += maxRefRig.rewardData.poseReward01;
            dbg_ACCUM_effector += maxRefRig.rewardData.effectorReward01;
            dbg_ACCUM_vel += maxRefRig.rewardData.velReward01;
            dbg_ACCUM_com += maxRefRig.rewardData.comReward01;
        }

        /// <summary>
        /// Order matters here: the current values are copied into the last-episode fields before
        /// they are cleared. AddRange copies the element references while ephisodeAccum still holds
        /// them. The dictionary is cleared with nothing copied from it.
        /// </summary>
        public virtual void PreOnAgentReset(BugCrawlerAgentSharedReferences agentData, int stepsSinceAgentReset)
        {
            lastEphisodeTotalAccum = ephisodeTotalAccum;
            lastEphisodeAccum.Clear();
            lastEphisodeAccum.AddRange(ephisodeAccum);

            ephisodeTotalAccum = 0;
            ephisodeAccum.Clear();
            ephisodeAccums.Clear();
            dbg_ACCUM_pose = 0;
            dbg_ACCUM_effector = 0;
            dbg_ACCUM_vel = 0;
            dbg_ACCUM_com = 0;
            ReasonForDoneLast = agentData.dbgReasonForDone;
            NumStepsLast = stepsSinceAgentReset;
        }
    }

    /// <summary>
    /// Base wait policy that never waits. Because isWaitForRigReady is false, PostAgentAction
    /// advances clip time on every step. Init installs this default.
    /// </summary>
    public class WaitForRigReady
    {
        public virtual bool isWaitForRigReady => false;
        public virtual void ResetWaitForRigReady()
        {
        }

        public virtual void OnAgentDone()
        {

        }

        /// <summary>
        /// frm is the agent's step-tracker frame counter; PreAgentAction uses a true result to call
        /// OnWaitForRigReadyStoppedWaiting.
        /// </summary>
        public virtual bool DidWaitForStartBrainLoseControlThisFrame(int frm) { return false; }

        // just a rigid body doing jump attempt wants to wait for goal  ==== the actual waiting is 
        // completed in CheckWaitForGoalStart, where it waits for the jump attempter to say it is ready
        // to start the physics model
        public virtual bool CheckWaitForRigReady(int frm)
        {
            return false;
         }
            
        public virtual bool WaitForStartBrainHasControl() => false;

        // when the clip is chosen based off the goals that were already chosen.  This happens when the
        // clip being sampled uses the vel and rotSpeed from the goal randomly chosen in reward pose chooser
        public virtual void OnChooseRandomClip(ReferenceAnimatorSampler refSamp, BugAgentGoals.GoalData goalData) { }
    }

    // used to restart from same starting condition
    public class StartConditionsData
    {
        /// <summary>
        /// ChooseRandomBaseFrameAndGoalsAndStartPoseClip_VER2 fills these fields, and
        /// ResetEverythingToStartPose_VER2 reads them back. Within this class, fields prefixed db_
        /// are only written.
        /// </summary>
        public Vector3 velHeading_wld;
        public float groundSpeed;
        public Quaternion apparentGravity2wld;
        public Vector3 apparentGravityUp_wld;
        public Vector3 startPositionPivot_wld;
        /// <summary>
        /// It is assigned the world-space forward derived from the chosen heading.
        /// </summary>
        public Vector3 baseframeFwd_ag;

        public Vector3 goalDataHeading_wld;

        public Vector3 db_hipsForward_wld;
        public Vector3 db_hipsPos_wld;
        public Vector3 db_hipPos_local, db_hipParent_local, db_hipsPos2_wld, db_groundPivot_wld;
        public Rigidbody db_grndRigidbodyInitial;
        public Vector3 db_grndRigidbodyPos;
        public Quaternion db_grndRigidbodyRot;

        /// <summary>
        /// The velocity of the ground found under the start pivot. It is passed along so the start
        /// clip and the physics model can be aligned to a moving ground.
        /// </summary>
        public Vector3 bestGroundVelo_wld;
    }

    /// <summary>
    /// Created in Init. ResetEverythingToStartPose_VER2 replays whatever the most recent VER2
    /// choice stored here.
    /// </summary>
    StartConditionsData restartData;

    [HeaderAttribute("MUST CONFIG ============")]
    public BugCrawlerAgent agent; 
    public Brain brain;

    public MustConfig config;
    //=================== when config values like constants change the physics likely need changing too

    [HeaderAttribute("DEBUGGING ============")]
    public int FORCE_CIRICULUM_IDX = -1;

    [HeaderAttribute("END MUST CONFIG ============")]
    [HeaderAttribute("Debugging Animations (Scrubbing)")]
    public bool doScrubAnimations;
    [Range(0, 1)]
    public float animationTimeScrubber;
    /// <summary>
    /// Selects which rigs UpdateShowReferenceRigs renders. Outside the editor, Init forces it to
    /// none.
    /// </summary>
    public ShowReferenceRigs showRefserenceRigs;
    /// <summary>
    /// Normalized position in the cycle of the clip that scored highest. It starts at the start
    /// pose chooser's startTime_01 on reset and is advanced in PostAgentAction.
    /// </summary>
    public float cycleNormalizedTime;
    /// <summary>
    /// Seconds since reset. Unlike the normalized time, it never wraps or clamps.
    /// </summary>
    public float cycleElapsedTime;
    [NonSerialized]
    public float[] cycleDuration;
    public ReferenceAnimatorSampler.RewardData dbg_maxRewardData;

    /// <summary>
    /// Init replaces this with a fresh instance at its end, so values set in the inspector do not
    /// survive into play.
    /// </summary>
    public Debugging db;

    /// <summary>
    /// SetCiriculumLevel overwrites this with the stage's poseRewardConstants.
    /// </summary>
    [HeaderAttribute("WILL BE ASSIGNED WITH CIRICULUM LEVEL STUFF ===============")]
    public PoseRewardsExpConstants rewardConstants;

    /// <summary>
    /// SetCiriculumLevel re-inits every entry after the stage's configs run and sizes cycleDuration
    /// from this array's length.
    /// </summary>
    [HideInInspector]
    public SrcReferenceClip[] sourcReferenceClips;

    public bool forceMaxRewardClipSameAsGoal;
    /// <summary>
    /// Extra seconds past the clip's end before a non-cyclic episode is ended.
    /// </summary>
    public float extraExtendedTimeAtEnd;

    public RandomStartPoseChooser randomStartPoseChooser;

    public RandomGoalPoseChooser randomGoalPoseChooser;

    public float BadPoseEarlyTermDelay;   // startng from starting pose, delay early termination based on pose/effector/com for this long

    /// <summary>
    /// Added to the reward both when the step limit is exceeded and when a non-cyclic clip ends.
    /// </summary>
    [HideInInspector]
    public float bonusRewardForReachingEnd = 5;

    [HideInInspector]
    public float earlyTerminationPose = -1;

    [HideInInspector]
    public float earlyTerminationEffector = -1;

    public bool BadPoseEarlyTermPoseEnabled = true;
    public bool BadPoseEarlyTermEffectorEnabled = true;
    public bool BadPoseEarlyTermCOMEnabled = true;

    /// <summary>
    /// Init sets this to agent.data.
    /// </summary>
    [HideInInspector]
    protected BugCrawlerAgentSharedReferences agentData;

    [HideInInspector]
    protected MapMultiBodyBaseToRefModel physicsRig;

    /// <summary>
    /// Fetched in Init and left null when the component is absent.
    /// </summary>
    [HideInInspector]
    protected RewardPoseMask masker;

    #region WaitForRigReady

    public WaitForRigReady waitForRigReady;
    #endregion

    /// <summary>
    /// Every ICustomAgentScript component on this object, in GetComponents order. Each one is given
    /// Init, OnFixedUpdate and OnReset calls.
    /// </summary>
    [HideInInspector]
    public ICustomAgentScript[] customEarlyTerminationScripts;

    #region main
    public abstract void CalculateAndApplyRewardToAgent();

    /// <summary>
    /// Called after goal selection and before Part2, from
    /// ChooseRandomBaseFrameAndGoalsAndStartPoseClip_VER2.
    /// </summary>
    public abstract void ChooseRandomClipForStartPosePart1_ChooseClip();

    /// <summary>
    /// Receives the chosen heading as the base-frame rotation.
    /// </summary>
    public abstract void ChooseRandomClipForStartPosePart2_Pose(Quaternion baseFrameRot_wld);

    #endregion main

    #region max clip hack

    // only needed for debugging should be refactored out
    public virtual int maxRewardClipIdx
    {
        // PreAgentAction sets this to -1 each step. PostAgentAction and GetClipWithMaxReward use
        // it as an array index, so a subclass must set it in range first; in current mode,
        // UpdateShowReferenceRigs hides every rig while it is -1.
        get;
        set;
    }

    #endregion

    #region Validate
    /// <summary>
    /// Validates the config objects of every stage. The magic forces config is told whether its
    /// stage is the last one. Names passed for messages are built from the parent object's name, so
    /// the component needs a parent transform.
    /// </summary>
    [ContextMenu("Validate")]
    public virtual void Validate()
    {
        for (int pair = 0; pair < config.ciriculumStages.Length; pair++)
        {
            var rc = config.ciriculumStages[pair];

            rc.groundConfig.Validate();
            rc.rewardConfigBase.Validate(rc, this);
            rc.rewardConfigEarlyTerminate.Validate(rc.poseRewardConstants, this);
            rc.rewardConfigSourceRefClips.Validate();
            rc.rewardConfigStartPoseChooserSettings.Validate();
            rc.rewardConfigMagicForces.Validate(pair == config.ciriculumStages.Length - 1, agent.allBrains[0].brainConfig);
            rc.rewardConfigStartPoseClips.Validate(transform.parent.name + " : " + name, agent);
            rc.rewardStrategy.Validate(rc, this);

            foreach (var srcClip in rc.rewardConfigSourceRefClips.sourcReferenceClips)
            {
                srcClip.Validate(transform.parent.name + " : " + name, agent);
            }

            // The lookup sits inside the stage loop, so WaitToStartAgent.Validate runs once per
            // stage.
            var wa = agent.GetComponent<WaitToStartAgent>();

            if (wa != null)
            {
                wa.Validate();
            }
        }

        // The start pose chooser is shared by all stages, so it is validated only once.
        randomStartPoseChooser.Validate(transform.parent.name + " : " + name, agent);
        var pl = GetComponentInParent<TrainingPrefabRoot>();
        var clipParent = pl.GetComponentsInChildren<ReferenceAnimatorSampler>();
    }

    /// <summary>
    /// Validates each clip in order, passing the same name and agent to each.
    /// </summary>
    public static void ValidateSrcRefClipsList(RefClipRoot[] clips, string nm, BugCrawlerAgent agent)
    {
        for (int i = 0; i < clips.Length; i++)
        {
            clips[i].Validate(nm, agent);
        }
    }
#endregion Validate
    #region Init Time

    /// <summary>
    /// The agent must be assigned before Validate, because Validate reads agent.allBrains. Reward
    /// strategies are initialized before the stage is applied. SetCiriculumLevel is given the
    /// agent's current phase.
    /// </summary>
    public virtual void Init(BugCrawlerAgent a)
    {
        agent = a;
        agentData = agent.data;
        restartData = new StartConditionsData();
        waitForRigReady = new WaitForRigReady();

        Validate();
        foreach (var rcPair in config.ciriculumStages)
        {
            if (rcPair.rewardStrategy != null)
            {
                rcPair.rewardStrategy.init(this);
            }
        }

        this.SetCiriculumLevel(agent.ciriculumLearningPhase, 0);

        // cycleDuration is built again here, so it exists even when SetCiriculumLevel returned
        // early (no stages, or not in play mode).
        cycleDuration = new float[sourcReferenceClips.Length];
        if (sourcReferenceClips.Length > 0)
        {
            for (int i = 0; i < sourcReferenceClips.Length; i++)
            {
                sourcReferenceClips[i].clip.Init(this);
            }

            for (int i = 0; i < this.sourcReferenceClips.Length; i++)
            {
                DoAnimation d1 = sourcReferenceClips[i].clip.GetDoAnimation();

                cycleDuration[i] = d1.GetCycleDuration();
            }
        }



        // The goal and start pose choosers are initialized again after SetCiriculumLevel has
        // already done so, and now see the final clip set.
        config.randomGround.Init(agent);
        randomGoalPoseChooser.Init(this);
        randomStartPoseChooser.Init(this);

        // In builds, every reference rig is hidden once and stays hidden, since PostAgentAction
        // only refreshes visibility in the editor.
        if (!Application.isEditor)
        {
            showRefserenceRigs = RewarderSimpleComponent.ShowReferenceRigs.none;
            this.UpdateShowReferenceRigs();
        }

        masker = GetComponent<RewardPoseMask>();
        if (masker != null)
        {
            masker.Init();
        }

        // GetComponents with a Type returns Component[], hence the explicit cast to the interface
        // for each entry.
        var customScptEars = GetComponents(typeof(ICustomAgentScript));
        customEarlyTerminationScripts = new ICustomAgentScript[customScptEars.Length];
        for (int i =0; i < customScptEars.Length; i++)
        {
            customEarlyTerminationScripts[i] = (ICustomAgentScript)customScptEars[i];
            customEarlyTerminationScripts[i].Init(this);
        }

        db = new Debugging();
    }

    /// <summary>
    /// Indexes by the agent's phase directly; a phase outside the stage array throws.
    /// </summary>
    public CiriculumStage GetCurrentCiruculumStageConfig()
    {
        return config.ciriculumStages[agent.ciriculumLearningPhase];
    }

    public string TrainingPrefabName()
    {
        return GetComponentInParent<TrainingPrefabRoot>().name;
    }

    /// <summary>
    /// Applies a stage and returns its index, or -1 when there are no stages, when not in play
    /// mode, or when the index is out of range. A non-negative FORCE_CIRICULUM_IDX replaces the
    /// requested stage. The step argument is not read.
    /// </summary>
    public virtual int SetCiriculumLevel(int ciriculumStage, int step)
    {
        if (config.ciriculumStages.Length == 0)
            return -1;

        if (!Application.isPlaying)
            return -1;

        if (FORCE_CIRICULUM_IDX != -1)
        {
            ciriculumStage = FORCE_CIRICULUM_IDX;
            Debug.Log("FORCING CIRICULUM LEVEL TO " + ciriculumStage);
        }
        else
            Debug.Log("Setting Ciriculum Leve " + ciriculumStage);

        // just apply things directly, should be no magic numbers here or anything (am supposed to also use agent.ciriculumLearningPhase for this)
        if (agent.ciriculumLearningPhase != ciriculumStage)
        {
            // The agent's phase is updated before the range check, so an out-of-range request
            // still changes agent.ciriculumLearningPhase before -1 is returned.
            agent.ciriculumLearningPhase = ciriculumStage;
        }

        if (ciriculumStage < 0 || ciriculumStage > config.ciriculumStages.Length - 1)
        {
            Debug.LogError("Bad ciriculum stage when trying to set ciridulum level " + ciriculumStage);
            return -1;
        }

        CiriculumStage cst = config.ciriculumStages[ciriculumStage];

        rewardConstants = cst.poseRewardConstants;

        // assign the sourceClips to the physics bindings in config for this ciriculum stage
        cst.rewardConfigSourceRefClips.ConfigureRewarder(this);

        // The source clip config runs first; the other configs follow in a fixed order.
        cst.rewardConfigBase.ConfigureRewarder(this);


        cst.rewardConfigEarlyTerminate.ConfigureRewarder(this);
        cst.rewardConfigStartPoseChooserSettings.ConfigureRewarder(this);
        cst.rewardConfigStartPoseClips.ConfigureRewarder(this);
        cst.rewardConfigMagicForces.ConfigureRewarder(this);

        // Picks a new random ground from this stage's ground settings.
        config.randomGround.SetConfigAndChooseRandomGround(cst.groundConfig.config);
        randomGoalPoseChooser.Init(this);
        randomStartPoseChooser.Init(this);

        // The clips that sourcReferenceClips holds after the configure calls are re-initialized,
        // and their cycle durations are cached in matching order.
        cycleDuration = new float[sourcReferenceClips.Length];
        for (int i = 0; i < sourcReferenceClips.Length; i++)
        {
            sourcReferenceClips[i].clip.Init(this);
            cycleDuration[i] = sourcReferenceClips[i].clip.GetDoAnimation().GetCycleDuration();
        }

        // Hides every reference sampler under the training prefab root, start clips included.
        this.HideAllReferenceRigs();

        return ciriculumStage;
    }

    /// <summary>
    /// Unity gizmo callback. Drawing is limited to play mode, then delegated to the overridable
    /// DoDrawGizmos.
    /// </summary>
    public void OnDrawGizmos()
    {
        if (!Application.isPlaying)
            return;

        DoDrawGizmos();
    }

    public virtual void DoDrawGizmos()
    {
        
    }

    #endregion Init Time

    #region Per Frame Updates (FixedUpdate)
    /// <summary>
    /// Runs after each action. With no wait active, it advances clip time by fixedDeltaTime over
    /// the duration of the highest-scoring clip. With 0.02 s and a 2 s clip, that is 0.01 per step.
    /// A cyclic clip that reaches 1.3 wraps to 0.3; a non-cyclic one clamps to 1. An exact 1 is
    /// left unchanged.
    /// </summary>
    public virtual void PostAgentAction()
    {
        for (int i = 0; i < customEarlyTerminationScripts.Length; i++)
        {
            customEarlyTerminationScripts[i].OnFixedUpdate();
        }

        if (!waitForRigReady.isWaitForRigReady)
        {

            // Throws if the subclass left maxRewardClipIdx at -1.
            var dur = cycleDuration[maxRewardClipIdx];
            cycleNormalizedTime += (Time.fixedDeltaTime / dur);
            if (this.cycleNormalizedTime > 1)
            {
                if (!config.isCyclic)
                {
                    cycleNormalizedTime = 1;
                }
                else
                {
                    cycleNormalizedTime -= Mathf.FloorToInt(cycleNormalizedTime);
                }

            }
            cycleElapsedTime += Time.fixedDeltaTime;


            // Strictly greater than maxStep, so the episode ends on the step after the limit is
            // reached.
            if (agent.stepTracker.stepsSinceAgentReset > agent.agentParameters.maxStep)
            {
                agent.DoneWithReason("Max steps reached " + agent.agentParameters.maxStep);
                agent.AddReward(this.bonusRewardForReachingEnd);
            }



            if (!this.config.isCyclic)
            {
                // The episode ends once the time played in seconds (the start offset plus the
                // elapsed time) passes the clip length plus the extra time. With a 2 s clip,
                // startTime_01 0.25 and 1 s extra, that is 0.5 + elapsed > 3, i.e. after 2.5 s,
                // provided the normalized time has reached 1.
                var mc = cycleDuration[maxRewardClipIdx];
                if (cycleNormalizedTime >= 1 &&
                    randomStartPoseChooser.startTime_01 * mc + cycleElapsedTime > mc + extraExtendedTimeAtEnd)
                {
                    agent.DoneWithReason("NormalizedTime reached 1==duration");
                    agent.AddReward(this.bonusRewardForReachingEnd);
                }
            }
        }

        if (Application.isEditor)
        {
            UpdateShowReferenceRigs();
        }
    }

    /// <summary>
    /// Reads the duration from the clip's animation rather than the cache. The result is not
    /// clamped, so it exceeds 1 once the clip's length has elapsed.
    /// </summary>
    public float GetCycleElapsedTimeNormalized()
    {
        return this.cycleElapsedTime / this.GetClipWithMaxReward().GetDoAnimation().GetCycleDuration();
    }

    /// <summary>
    /// Forwards the academy reset to the start pose chooser, and to the random ground when one is
    /// assigned.
    /// </summary>
    public virtual void OnAcademyReset()
    {
        randomStartPoseChooser.OnAcademyReset();

        if (config.randomGround != null)
        {
            config.randomGround.OnAcademyReset();
        }
    }

    /// <summary>
    /// Prepares the step: clears the best-clip index and the per-clip reward data, polls the wait
    /// policy, and calls the stopped-waiting hook on the frame the wait policy reports losing
    /// control.
    /// </summary>
    public virtual void PreAgentAction()
    {
        maxRewardClipIdx = -1;
        for (int i = 0; i < sourcReferenceClips.Length; i++)
        {
            sourcReferenceClips[i].clip.rewardData.ResetAgentAction();
        }

        waitForRigReady.CheckWaitForRigReady(agent.stepTracker.frameCounter);

        if (waitForRigReady.DidWaitForStartBrainLoseControlThisFrame(agent.stepTracker.frameCounter))
        {
            OnWaitForRigReadyStoppedWaiting();
        }
    }

    public virtual void OnWaitForRigReadyStoppedWaiting() { }
    #endregion PerFrameUpdates (FixedUpdate)
    #region Reset
    /// <summary>
    /// startTime_01 is read before randomStartPoseChooser.OnAgentReset runs below, so the clip time
    /// starts from the value the chooser held at that point.
    /// </summary>
    public virtual void PreOnAgentReset()
    {
        // pick a random start time for all the clips
        this.cycleNormalizedTime = this.randomStartPoseChooser.startTime_01;
        this.cycleElapsedTime = 0;

        for (int i = 0; i < this.sourcReferenceClips.Length; i++)
        {
            // Passes db so each clip can report into the current Debugging instance.
            this.sourcReferenceClips[i].clip.AgentReset(agent.stepTracker.frameCounter, db);
        }

        randomStartPoseChooser.OnAgentReset(agent.stepTracker.frameCounter, db);

        config.randomGround.OnAgentReset();
    }


    /// <summary>
    /// The wait policy is reset first, then each custom script in order.
    /// </summary>
    public virtual void PostOnAgentReset()
    {
        waitForRigReady.ResetWaitForRigReady();

        for (int i =0; i < customEarlyTerminationScripts.Length; i++)
        {
            customEarlyTerminationScripts[i].OnReset();
        }
    }
    #endregion Reset
    /// <summary>
    /// Delegates to the goal pose chooser with the current frame count. All chosen motion values
    /// come back through the out parameters.
    /// </summary>
    protected virtual int ChooseRandomGoalClip(Quaternion baseFrameRotation_wld,
        out float angularVelocity,
        out float deltaHeading_deg,
        out Vector3 velRefRig_BaseFrm,
        out float groundSpeed)
    {
        return this.randomGoalPoseChooser.ChooseRandomGoalClip(baseFrameRotation_wld, agent.stepTracker.frameCounter,
            out angularVelocity,
            out deltaHeading_deg, out velRefRig_BaseFrm, 
            out groundSpeed);
    }

    #region showReferenceRigs
    /// <summary>
    /// Throws while maxRewardClipIdx is -1.
    /// </summary>
    public virtual ReferenceAnimatorSampler GetClipWithMaxReward()
    {
        return this.sourcReferenceClips[this.maxRewardClipIdx].clip;
    }

    /// <summary>
    /// Sets each source rig's visibility from showRefserenceRigs. all shows every rig; current
    /// shows only the rig at maxRewardClipIdx; randomStartClip shows the entry that is the same
    /// object as the chooser's start clip; none hides all of them.
    /// </summary>
    [ContextMenu("Update Show Reference Rigs")]
    public virtual void UpdateShowReferenceRigs()
    {
        for (int i = 0; i < sourcReferenceClips.Length; i++)
        {
            if (showRefserenceRigs == ShowReferenceRigs.all)
            {
                this.sourcReferenceClips[i].clip.SetRenderVisibility(true);
            }
            else if (showRefserenceRigs == ShowReferenceRigs.current)
            {
                if (i == maxRewardClipIdx)
                {
                    this.sourcReferenceClips[i].clip.SetRenderVisibility(true);
                }
                else
                {
                    this.sourcReferenceClips[i].clip.SetRenderVisibility(false);
                }
            }
            else if (showRefserenceRigs == ShowReferenceRigs.randomStartClip)
            {

                if (sourcReferenceClips[i] == randomStartPoseChooser.randomStartPoseClip)
                {
                    sourcReferenceClips[i].clip.SetRenderVisibility(true);
                }
                else
                {
                    sourcReferenceClips[i].clip.SetRenderVisibility(false);
                }
            }
            else
            {
                this.sourcReferenceClips[i].clip.SetRenderVisibility(false);
            }
        }

        //renderer on start clips always disabled
        for (int i = 0; i < randomStartPoseChooser.startClips.Length; i++)
        {
            // This loop runs after the first one, so a sampler that also appears among the source
            // clips ends hidden even in all mode.
            randomStartPoseChooser.startClips[i].clip.SetRenderVisibility(false);
        }
    }

    /// <summary>
    /// Goes through every sampler under the prefab root, not just this rewarder's arrays.
    /// </summary>
    public virtual void HideAllReferenceRigs()
    {
        var pl = transform.GetComponentInParent<TrainingPrefabRoot>();

        var anms = pl.GetComponentsInChildren<ReferenceAnimatorSampler>();
        foreach (var b in anms)
        {
            b.SetRenderVisibility(false);
        }
    }

    public enum ShowReferenceRigs
    {
        all,
        current,
        randomStartClip,
        none,
    }
    #endregion
    #region sample Start Time
    #endregion sample Start Time

    #region zRigidbodyDoes jump attempt override
    /// <summary>
    /// Forwards the done event to the current wait policy.
    /// </summary>
    public void OnAgentDone()
    {
        waitForRigReady.OnAgentDone();
    }
    #endregion zRigidbodyDoes jump attempt override
    #region Start Pose Handling
    /// <summary>
    /// Sets up a fresh episode. It picks a 2D heading, then goal motion, then the start clip
    /// (Part1, then Part2). Next it searches for ground near the start position using the goal
    /// velocity, records everything in restartData, and poses the start clip and physics rig.
    /// Finally it rebuilds the base frame from the posed rig and tells the wait policy which clip
    /// was chosen.
    /// </summary>
    public void ChooseRandomBaseFrameAndGoalsAndStartPoseClip_VER2()
    {
        int frmCt = agent.stepTracker.frameCounter;
        BugCrawlerAgentPerBrainData data = agent.currentBrainData;

        Quaternion heading_wld;

        heading_wld = agent.currentBrainData.goals.OnCalcNewStartConditions_ChooseRandomHeading2D();
        
        Vector3 baseframeFwd_wld = heading_wld * Vector3.forward;

        float angularVelocity;
        float deltaHeading_deg;
        //thsi is ALWAYS in rig fram
        Vector3 velRefRig_BaseFrm;
        float groundSpeed;

        // This is the same vector as baseframeFwd_wld; it is handed to the goals as the base-frame
        // heading.
        Vector3 randomHeadAG_bsFrm = heading_wld * Vector3.forward;

        // The returned clip index is not used here; only the out values matter.
        ChooseRandomGoalClip(heading_wld,
            out angularVelocity, out deltaHeading_deg, out velRefRig_BaseFrm,
            out groundSpeed);

        ChooseRandomClipForStartPosePart1_ChooseClip();

        ChooseRandomClipForStartPosePart2_Pose(heading_wld);

        Quaternion apparentGravity2wld;
        Vector3 startPositionPivot_wld;
        Vector3 rotated_VelRefRig_worldFrm;
        Vector3 bestOnCalcNewGroundVel_wld;
        Rigidbody ground;
        Transform groundTr;
        LayerMask groundLayers = data.brainConfig.groundLayers;

        // The default start position is raised by half the model's largest dimension along gravity
        // up. With ObsMaxModelDim 2, it sits one unit above agent.startPosition.
        Vector3 defStartPos = agent.startPosition + Gravity.up * (data.brainConfig.observationsCollector.observationsData.data.ObsMaxModelDim / 2f);

        GroundColliderManager.RigidBodyGroundData grndData = data.FindBestGroundForCalcNewGround(data.goals.goalController,
            defStartPos,
            data.brainConfig.observationsCollector.observationsData.data.ObsMaxModelDim,
            velRefRig_BaseFrm * groundSpeed,
            Vector3.up * angularVelocity,
            agent.data.bugController.GetBodyTorsoUp(), agent.data.bugController.GetBodyForward_wld(),
            groundLayers, frmCt);

        apparentGravity2wld = grndData.dynamicsData.apparentGravUp2gravUp_wld;
        startPositionPivot_wld = grndData.pivot_wld;
        // The base-frame velocity is turned by the heading first, then by the apparent gravity
        // rotation, giving a world-space velocity direction.
        rotated_VelRefRig_worldFrm = apparentGravity2wld * heading_wld * velRefRig_BaseFrm;
        bestOnCalcNewGroundVel_wld = grndData.dynamicsData.groundVelocity_wld;
        ground = grndData.dynamicsData.rigidbody;


        groundTr = grndData.dynamicsData.GetTransform();

        // sets intial angular velocity too
        agent.currentBrainData.goals.SetBaseFrameAndInitialBaseFrameOnStartConditionsReset(angularVelocity, deltaHeading_deg, randomHeadAG_bsFrm, velRefRig_BaseFrm, groundSpeed);

        this.restartData.apparentGravity2wld = apparentGravity2wld;
        this.restartData.baseframeFwd_ag = baseframeFwd_wld;
        this.restartData.startPositionPivot_wld = startPositionPivot_wld;
        this.restartData.bestGroundVelo_wld = bestOnCalcNewGroundVel_wld;
        this.restartData.velHeading_wld = rotated_VelRefRig_worldFrm;
        this.restartData.groundSpeed = groundSpeed;
        this.restartData.apparentGravityUp_wld = data.baseFrm.GetApparentGravityUpWld(frmCt);

        this.restartData.db_grndRigidbodyInitial = ground;
        this.restartData.db_grndRigidbodyPos = groundTr.position;
        this.restartData.db_grndRigidbodyRot = groundTr.rotation;

        // The apparent gravity down direction is the world down vector rotated by the stored
        // apparent gravity rotation.
        _PoseStartRigAndPhysicsRig(restartData.apparentGravity2wld, restartData.baseframeFwd_ag,
            restartData.startPositionPivot_wld, restartData.apparentGravity2wld * Vector3.down,
            restartData.bestGroundVelo_wld
            );

        this.restartData.db_hipsPos2_wld = agent.data.bugController.hips.transform.position;

        // this makes the reference frame based off hips be correct inside _CalcAGandBaseFrm
        data.ResetBaseFrame();

        agent.data.referenceModelCompare.GetCenterOfMassPos_wldFrm(frmCt);
        var c = agent.data.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(frmCt);

        Vector3 torsoUp, torsoForw;

        torsoUp = agent.data.bugController.GetBodyTorsoUp();
        torsoForw = agent.data.bugController.GetBodyForward_wld();

        // The angular velocity of the reference model's center of mass feeds into the apparent
        // gravity and base frame update.
        _CalcAGandBaseFrm(restartData.velHeading_wld, restartData.apparentGravityUp_wld, restartData.groundSpeed, 
            c, torsoUp, torsoForw);

        restartData.db_hipsForward_wld = agent.data.bugController.hips.transform.forward;
        restartData.db_hipsPos_wld = agent.data.bugController.hips.transform.position;
        restartData.db_hipPos_local = agent.data.bugController.hips.transform.localPosition;
        restartData.db_hipParent_local = agent.transform.localPosition;

        restartData.goalDataHeading_wld = data.goalDataInitialForEphisode.GetGoalReferenceHeading_wld(frmCt);
        restartData.db_groundPivot_wld = data.baseFrm.DB_GetBestGround().pivot_wld;

        // The initial goal data is invalidated only after its heading has been copied into
        // restartData.
        data.goalDataInitialForEphisode.SetInvalid();

        this.waitForRigReady.OnChooseRandomClip(randomStartPoseChooser.randomStartPoseClip.clip, agent.currentBrainData.goalData);
    }

    /// <summary>
    /// Replays the last recorded start conditions. It picks no new goals or clip and runs no new
    /// ground search. It re-poses the rigs, resets the base frame and recomputes it, exactly as the
    /// end of the VER2 choice does.
    /// </summary>
    public void ResetEverythingToStartPose_VER2()
    {
        int frmCt = agent.stepTracker.frameCounter;
        BugCrawlerAgentPerBrainData dat = agent.currentBrainData;

        Vector3 torsoUp, torsoForward;

        // resets skinrigs to poses stored in SetSkinRigPoses
        _PoseStartRigAndPhysicsRig(restartData.apparentGravity2wld, restartData.baseframeFwd_ag,
            restartData.startPositionPivot_wld, restartData.apparentGravity2wld * Vector3.down,
            restartData.bestGroundVelo_wld
            );

        dat.ResetBaseFrame();

        agent.data.referenceModelCompare.GetCenterOfMassPos_wldFrm(frmCt);
        var c = agent.data.referenceModelCompare.GetCenterOfMassAngularVelocity_wldFrm(frmCt);

        torsoUp = agent.data.bugController.GetBodyTorsoUp();
        torsoForward = agent.data.bugController.GetBodyForward_wld();

        _CalcAGandBaseFrm(restartData.velHeading_wld, restartData.apparentGravityUp_wld, restartData.groundSpeed, 
            c,
            torsoUp, torsoForward);
    }

    /// <summary>
    /// Poses the chosen start clip at its start time. It resets the parent transforms so they add
    /// no offset, orients the clip's root along the heading tilted by apparent gravity and places
    /// it at the pivot. It then aligns the physics model to the clip, depenetrates both rigs and
    /// refreshes the reference model's world-space data.
    /// </summary>
    public void _PoseStartRigAndPhysicsRig(Quaternion apparentGravity2wld_Rot, Vector3 baseframeFwd_ag
        , Vector3 startPositionPivot_wld
        , Vector3 apparentGravityDown, Vector3 bestGrdColliderVelo_wld
        )
    {
        int frmCt = agent.stepTracker.frameCounter;
        // since overlapping clips are sampled lazily (when grabbed), we have to make sure all clips have the current 
        // sample set before we start sampling again.
        randomStartPoseChooser.SetSampleStartTimeNormalizedOnAllClips();

        var refClip = randomStartPoseChooser.randomStartPoseClip;

        //need start poses to be at identity to check their good-ness and fix them to ground if needed and
        //similarly align simulated rig  dont want parents transforms to matter for anything
        refClip.clip.transform.parent.localPosition = Vector3.zero;
        refClip.clip.transform.parent.localRotation = Quaternion.identity;

        // agent parent is stepper or jump controller, make whole rig subject to tweaking those things (with  hidden rigs)
        agent.transform.localPosition = Vector3.zero;
        agent.transform.localRotation = Quaternion.identity;

        // The clip is posed at its start time before its root is placed, so the placement acts on
        // the start pose.
        refClip.clip.GetDoAnimation().PoseNormalizedTime(randomStartPoseChooser.startTime_01, frmCt);

        // actual positioning is here
        var forw = apparentGravity2wld_Rot * Quaternion.LookRotation(baseframeFwd_ag);

        // forw applies the heading's look rotation first and the apparent gravity tilt second.
        Transform sampleHips = refClip.clip.rootAnim;

        // Position is zeroed before the rotation is set, then the root is moved to the pivot, so
        // the final position is exactly startPositionPivot_wld.
        sampleHips.position = Vector3.zero;
        sampleHips.rotation = forw;
        sampleHips.position = startPositionPivot_wld;

        // The physics model is aligned to the start clip only after the clip has been placed.
        randomStartPoseChooser.AgentResetAlignRandomStartPoseClipAndPhysicsModel(agent, agent.data, bestGrdColliderVelo_wld, apparentGravityDown);

        _DoDepenetratePhysicsAndAnimRig(startPositionPivot_wld, apparentGravityDown);

        agent.data.referenceModelCompare.CalculateWorldSpaceData(frmCt);
    }

    /// <summary>
    /// Recomputes the apparent gravity frame and the base frame. The pivot is raised by half the
    /// model's largest dimension along the given apparent up, and the target velocity is the
    /// heading direction scaled by groundSpeed.
    /// </summary>
    public void _CalcAGandBaseFrm(Vector3 velHeading_wld, Vector3 apparentGravityUp_wld, float groundSpeed,
        Vector3 rigAngVelo_wld, Vector3 torsoUp_wld, Vector3 torsoForward_wld)
    {
        int frmCt = agent.stepTracker.frameCounter;
        var dat = agent.currentBrainData;

        var pivotWld = agent.startPosition + apparentGravityUp_wld
            * (dat.brainConfig.observationsCollector.observationsData.data.ObsMaxModelDim / 2f);

        // With groundSpeed 1.5 and a unit heading, the target velocity has length 1.5 along that
        // heading.
        Vector3 velocityRelTarget_wld = velHeading_wld * groundSpeed;
        dat.UpdateApparentGravityFrameAndBaseFrame(dat.goals.goalController, 
            pivotWld,
            dat.brainConfig.observationsCollector.observationsData.data.ObsMaxModelDim,
            velocityRelTarget_wld, 
            rigAngVelo_wld, torsoUp_wld, torsoForward_wld,
            dat.brainConfig.groundLayers,
            false, frmCt);

        dat.baseFrm.GetBestGroundTransform(frmCt);
    }



    /// <summary>
    /// Pushes the reference physics model out of any penetration along the apparent gravity axis,
    /// then shifts the start pose clip by the same displacement so both rigs stay aligned.
    /// </summary>
    void _DoDepenetratePhysicsAndAnimRig(Vector3 pivot_wld, Vector3 apparentGravityDown)
    {
        LifecycleTracker lft = this.agent.stepTracker;

        BugCrawlerAgentSharedReferences rdat = agent.data;
        var dat = agent.currentBrainData;// we want the agent rewarder since clip  doesnt assume realistic pose while aligning, but the agent doesn at the start
        //its okay to move the hidden rig.  The core function anyways sets state.  Important thing is that hidden rigs
        //are aligned to physics model, exactly.  And that visible rigs are aligned to state for animation convenience.
        Vector3 depen = RigDepenetrator.Depenetrate(rdat.referenceModelCompare.GetRigidbodies(),
            apparentGravityDown * -10, apparentGravityDown);
        if (depen != Vector3.zero)
        {
            // A push longer than 0.5 is only reported in the editor. The second, verbose
            // Depenetrate call only logs; its result is discarded.
            if (depen.magnitude > 0.5f)
            {
                if (Application.isEditor)
                {
                    Debug.LogError(
                                  lft.frameCounter + " stepsSinceReset " + lft.stepsSinceAgentReset + " Very Large Depenetration! " + depen + " platform " +
                                  transform.parent.name);
                    Debug.Log("Verbose Depen========");

                    RigDepenetrator.Depenetrate(rdat.referenceModelCompare.GetRigidbodies(), 
                        apparentGravityDown * -10, apparentGravityDown, true);
                    Debug.Log("End Verbose Depen ===========");
                }
            }

            // The computed push is applied only when it is nonzero.
            rdat.referenceModelCompare.transform.position += depen;

            //lots of the code needs the lowest body part on the ground, but these checks dont matter much tbh
            if (Mathf.Abs(rdat.referenceModelCompare.GetLowestBodyPart().transform.position.y - pivot_wld.y) > 1)
            {
                // This compares world y values, not distances along the apparent gravity axis.
                Debug.LogError(lft.frameCounter + " stepsSinceReset " + lft.stepsSinceAgentReset + 
                               " PHYSICS MODEL MOR THAN 1 M OFF THE GROUND. B ");

                // In the editor, play pauses here for every rewarder except RewarderJump.
                if (!(dat.rewardComponent is RewarderJump))
                {
                    Debug.Break();
                }
            }
        }

        if (dat.rewardComponent != null)
        {

            // This runs even for a zero push, through the current brain's rewarder rather than
            // necessarily this one.
            dat.rewardComponent.randomStartPoseChooser.DepenetrateRandomStartPoseClip(depen);
        }

        Bounds b;
        rdat.referenceModelCompare.CheckForPenetration(out b);

    }



    #endregion
}
