using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Anything information that would be different for this agent 
/// if there were different brains driving it.
/// NOTE: asset configs set beta on these. Decent sized chunk of code will break if this class is deleted/moved/renamed without changing the yaml (all the brain configs)
/// </summary>
[Serializable]
public class BugCrawlerAgentPerBrainData
{

    public RewarderSimpleComponent rewardComponent;

    [NonSerialized]
    public BugAgentGoals goals;
    InertialReferenceFrame _baseFrm;

    /// <summary>
    /// The manual inspector picks and playbacks from json data.
    /// </summary>
    public BugAgentGoals.GoalData goalData;

    /// <summary>
    /// The starting goalData for each ephisode.
    /// </summary>
    public BugAgentGoals.GoalData goalDataInitialForEphisode;

    public BrainConfigurationSO brainConfig;

    public IObservationCollector observationCollector;


    [NonSerialized]
    public ExtraActionVector[] extraActionVectors;

    /// <summary>
    /// Not present in NN input, not present in NN output. This came from when done jumping, before we
    /// introduced Apparent Gravity Frame of references. jumping vector does not like being not updated for many frames.
    /// </summary>
    [NonSerialized]
    public Quaternion[] jointTargetRotations;

    [NonSerialized]
    public float[] jointStrength;

    #region DEPRECIATED
    /// <summary>
    /// used to go into the NN, DEPRECIATED because we don't use velocity control mode
    /// </summary>
    [NonSerialized]
    public Vector3[] jointTargetAngVelos;

    /// <summary>
    /// otherwise frm stamped the same as jointTargetRotations
    /// </summary>
    [NonSerialized]
    public Quaternion[] DEPR_jointTargetRotations;

    /// <summary>
    /// otherwise frm stamped the same as jointStrength
    /// </summary>
    [NonSerialized]
    public float[] DEPR_jointStrength;

    /// <summary>
    /// DEPRECIATED because we don't use velocity control mode
    /// </summary>
    [NonSerialized]
    public Vector3[] DEPR_jointTargetAngVelos;
    #endregion DEPRECIATED



    [Multiline(5)]
    public string db_ObsCollectorLog;

    /// <summary>
    /// Each brain has its own cycle length so the brain driven by RFC clock or whatever is in charge.
    /// This is a logging varible only, it does not directly affect agent behavior.
    /// </summary>
    public float cycleDuration; //logging varible only

    /// <summary>
    /// Each brain has its own cycle length so the brain driven by RFC clock or whatever is in charge.
    /// </summary>
    public string stateName; //logging varible, 

    public float timeTransitionedToMe;

    public bool keyboardControlled = true;

    public float valueEstimate;

    /// <summary>
    /// DEBUG ONLY
    /// </summary>
    public float db_ValueEstMax;

    /// <summary>
    /// DEBUG ONLY
    /// </summary>
    public float db_ValueEstMin;

    /// <summary>
    /// The frame argument is not used; this returns whatever value was last stored, regardless of
    /// when it was set.
    /// </summary>
    public float GetValueEstimate(int frm)
    {
        return valueEstimate;
    }


    public float GetValueEstimateFromLastFrame(int frm)
    {
        return valueEstimate;
    }

    public float GetValueEstimateFromLastFrame01(int frm)
    {
        // Scales the estimate by the configured maximum, e.g. 30 with a maximum of 60 gives 0.5; a
        // maximum of zero gives infinity or NaN.
        return valueEstimate / brainConfig.maxValueEstimate;
    }

    public bool ValueEstimateMeasuredLastFrame(int frm)
    {
        // True only when the last SetValueEstimate call was stamped exactly one frame before frm.
        return valueEstimateFrameStamp == frm - 1;
    }

    public int valueEstimateFrameStamp { get; private set; }

    public void SetValueEstimate(float val, int frm)
    {
        valueEstimate = val;
        // Consecutive frames widen the debug min/max range; any gap in frames restarts the range
        // at the new value.
        if(frm == valueEstimateFrameStamp+1)
        {
            db_ValueEstMin = Mathf.Min(val, db_ValueEstMin);
            db_ValueEstMax = Mathf.Max(val, db_ValueEstMax);
        }
        else
        {
            db_ValueEstMin = val;
            db_ValueEstMax = val;
        }
        // The stamp is written last so the consecutive-frame check above compares against the
        // previous call.
        valueEstimateFrameStamp = frm;
    }

    public void Validate(BugCrawlerAgentSharedReferences data)
    {
        brainConfig.Validate(data);
    }


    /// <summary>
    /// Builds the goals, extra action vectors, per-joint arrays and base frame; must run before any
    /// frame update touches goals or _baseFrm.
    /// </summary>
    public void Init(IObservationCollector oc, BugCrawlerAgentSharedReferences sd, LifecycleTracker st, int numMotorActions, BugCrawlerAgentPerBrainData jumpBrainConfig, BugAgentGoals.GoalControllerType goalControllerType, bool isInference)
    {
        _baseFrm = new InertialReferenceFrame();

        observationCollector = oc;

        goals = brainConfig.goalUpdater.CreateBugAgentGoals(sd, this, st, jumpBrainConfig, goalControllerType);


        // Extra action vectors sit after the motor actions in the action vector, packed back to
        // back in proxy order.
        extraActionVectors = new ExtraActionVector[brainConfig.extraActionProxies.Length];
        int curIdx = 0;
        for (int i = 0; i < brainConfig.extraActionProxies.Length; i++)
        {
            extraActionVectors[i] = ExtraActionVector.CreateExtraActionVectorFactory(sd, this, st, brainConfig.extraActionProxies[i].extraData, brainConfig.extraActionProxies[i].actionType);

            // Example: with 20 motor actions and proxies of 2 and 3 vectors, the indices are 20
            // and 22.
            extraActionVectors[i].idxInActionVector = numMotorActions + curIdx;

            curIdx += extraActionVectors[i].numVectors;
        }



        int numJoints = sd.bugController.GetAllBodies().Length;
        jointTargetRotations = new Quaternion[numJoints];
        jointStrength = new float[numJoints];
        // Joint 0 gets strength -1 while every other joint starts at 0.
        jointStrength[0] = -1f;

        // Kept as an empty array rather than one per joint.
        jointTargetAngVelos = new Vector3[0];



        DEPR_jointTargetRotations = new Quaternion[numJoints];
        DEPR_jointStrength = new float[numJoints];
        DEPR_jointTargetAngVelos = new Vector3[numJoints];




        // Only reference body parts whose role is listed for raycasts are passed to the base
        // frame.
        List<MultiBodyBodyPartMass> foundList = new List<MultiBodyBodyPartMass>();
        HashSet<ReferenceBodyPartMass.Role> hashSet = new HashSet<ReferenceBodyPartMass.Role>(brainConfig.observationsCollector.bodyPartsWeDoRaycastsFor);
        for (int i= 0; i < sd.referenceModelCompare.bodyPartMasses.Length;i++)
        {
            var mbbpm = sd.referenceModelCompare.bodyPartMasses[i];
            if (hashSet.Contains(mbbpm.role))
            {
                foundList.Add(mbbpm);
            }
        }

        _baseFrm.Init(sd.bugController.hips, foundList, brainConfig.observationsCollector.observationsData.data, sd.bugController.hips.myColliderBoundsMinDimension);

        // The debug range starts inverted so the first value seen replaces both ends.
        db_ValueEstMax = -1e11f;
        db_ValueEstMin = 1e11f;

        _isInference = isInference;
    }

    bool _isInference;

    public bool IsInference()
    {
        return _isInference;
    }

    /// <summary>
    /// Resets the base frame when this brain hands over, so it is re-initialised on its next turn
    /// rather than kept from before.
    /// </summary>
    public void TransitionedFromMe()
    {
        timeTransitionedToMe = Time.fixedTime;
        _baseFrm.Reset();
        observationCollector.OnTransitionedFromMe();
        goals.goalController.OnTransitionedFromMe();
    }

    public void TransitionedToMe(BugCrawlerAgentPerBrainData oldBrain)
    {
        timeTransitionedToMe = Time.fixedTime;
        observationCollector.OnTransitionedToMe(oldBrain);
        goals.goalController.OnTransitionedToMe(oldBrain);
    }

    public bool IsBaseFrameValid()
    {
        if(_baseFrm != null && _baseFrm.IsValid())
            return true;
        else
            return false;
    }

    public InertialReferenceFrame baseFrm
    {
        get { return _baseFrm; }
        private set { _baseFrm = value; }
    }

    public InertialReferenceFrame GetBaseFrame(int frm)
    {
        return _baseFrm;
    }

    public InertialReferenceFrame GetBaseFrameNoValidCheck()
    {
        return _baseFrm;
    }

    public void ResetBaseFrame()
    {
        _baseFrm.Reset();
    }

    public void UpdateApparentGravityFrameAndBaseFrame(IPerBrainCalcApparentGravity perDataBrainFuncs, Vector3 hipCenter_wld, float castDist, Vector3 centerOfMassVelo_wld
        , Vector3 centerOfMassAngVelo_wld, Vector3 torsoUp_wld, Vector3 torsoFwd_wld, LayerMask groundLayers, bool doIncrementBaseframeForward, int frm)
    {
        // The previous ground goal data is cached in world space before the base frame moves,
        // while it still reflects the old frame.
        goalData.CachePrevGrndGoalDataInWldSpace(_baseFrm, frm);

        _baseFrm.UpdateApparentGravityFrameAndBaseFrame(perDataBrainFuncs, hipCenter_wld, castDist, centerOfMassVelo_wld, centerOfMassAngVelo_wld
            , torsoUp_wld, torsoFwd_wld, groundLayers, doIncrementBaseframeForward, rewardComponent!=null? rewardComponent.GetComponentInParent<TrainingPrefabRoot>().name:"", frm);


        // Ground speed of the center of mass: its velocity with the part along apparent gravity
        // removed.
        goalData.db_comSpeed2D = Vector3.ProjectOnPlane(goals.sharedData.referenceModelCompare.GetCenterOfMassVelocity_wldFrm(frm), _baseFrm.GetApparentGravityDirectionWld(frm)).magnitude;
    }




    /// <summary>
    /// Finds the next GrndSurf in order of relevance based one what GrndSurfs we are touching. This sortof recreates a game 
    /// engine dependent sense of place. Here we are "running off the edge of a cliff, and starting to freefall"
    /// </summary>
    public GroundColliderManager.RigidBodyGroundData FindBestGroundForCalcNewGround(IPerBrainCalcApparentGravity perDataBrainFuncs, Vector3 hipCenter_wld, float castDist, Vector3 centerOfMassVelo_wld
        , Vector3 centerOfMassAngVelo_wld, Vector3 torsoUp_wld, Vector3 torsoFwd_wld, LayerMask groundLayers, int frm)
    {
        return _baseFrm.FindBestGroundForCalcNewGround(perDataBrainFuncs, hipCenter_wld, castDist, centerOfMassVelo_wld, centerOfMassAngVelo_wld, torsoUp_wld, torsoFwd_wld, groundLayers, frm);
    }

    public void SetGoalDataInitialForEphisode(Vector3 desiredFacingHeading_wld, Vector3 desiredVeloHeading_baseFrm, float desiredGrndSpeed, float turningAngularVelo, int frm)
    {
        // Sets the live goal data first, then snapshots it as this episode's starting goal data.
        goalData.SetGoalData(desiredFacingHeading_wld, desiredVeloHeading_baseFrm, desiredGrndSpeed, turningAngularVelo, frm);

        // The snapshot object is created on first use and reused after that.
        if(goalDataInitialForEphisode == null)
        {
            goalDataInitialForEphisode = new BugAgentGoals.GoalData();
        }
        goalData.CopyTo(goalDataInitialForEphisode);
    }
}
