using UnityEngine;
using MLAgents;


[CreateAssetMenu(fileName = "BugBrainConfig", menuName = "MLAgents/BugBrainConfig", order = 2)]
public class BrainConfigurationSO : ScriptableObject
{
    /// <summary>
    /// Stored in each asset so data saved under this layout can be told apart by number.
    /// </summary>
    public const int VERSION_0_9_0 = 900;
    public int versionNumber = VERSION_0_9_0;
    
    public LayerMask groundLayers;
   

    public Brain brain;
    public string stateName;
    public BrainStateType stateType;
    public ObservationCollectorSO observationsCollector;
    public GoalUpdaterSO goalUpdater;
    public PoweredRagdollProfileSO poweredRagdollProfiles;
    [System.Serializable]
    public class ExtraActionProxies
    {
        public ExtraActionVector.ActionType actionType;
        public int numVectors;
        public string extraData;
    }
    public ExtraActionProxies[] extraActionProxies;

    [System.Serializable]
    public class LocomotionData
    {
        public float angularVelocity;
        public float minForward;
        public float maxForward;
        public float minRight;
        public float maxRight;

        public BrainConfigurationSO nextState_minforward;
        public BrainConfigurationSO nextState_maxforward;
        public BrainConfigurationSO nextState_minLeft;
        public BrainConfigurationSO nextState_maxRight;

        public void Init()
        {
            bool isNull = nextState_minforward == null;
            isNull = nextState_maxforward == null;
            isNull = nextState_minLeft == null;
            isNull = nextState_maxRight == null;
        }
    }
    [System.Serializable]
    public class JumpData
    {
        public bool isJumpingBrain;
        public AnimationCurve heightVsSpeed;
        public ConfigurationConfigurableJointSO configJointAirbourneStabilizer;
        public float left_cycleNormTimeToSwitchBrains;
        public float right_cycleNormTimeToSwitchBrains;

        /// <summary>
        /// Scales the ballistic distance only; height and flight time are not affected.
        /// </summary>
        [Range(0.5f, 2f)]
        public float distanceScale=0.5f;
        
        /// <summary>
        /// Idea here is to set the jump height, rather than a force. This is more useful
        /// for jump training. We expect the insides of the anim-curve to be optimized
        /// by ML.
        /// But since we are jumping form a curve-point with a fixed height we get a fixed
        /// time in the air. But we don't have a fixed speed when jumping from various
        /// speeds. So this function calculates our height and distance traveled
        /// using the fixed height and fixed time that it takes to achieve a jump of that
        /// height.
        /// </summary>
        /// <param name="speed">Speed mps.</param>
        /// <param name="height">Height.</param>
        /// <param name="distance">Distance.</param>
        public void MapSpeedToHeightAndDistance(float speed, out float height, out float distance)
        {
            // Height comes straight from the curve for this take-off speed, so the curve's x axis
            // is speed in m/s and its y axis is apex height.
            height = heightVsSpeed.Evaluate(speed);
            // solve 2*v/a = t for t - so we can see how long we are in the air.
            float flightTime = 2f * Mathf.Sqrt(2f * height / Gravity.mag);
            // s = v * t - where v is the speed we are jumping on the ground when jump is triggered.
            distance = speed * flightTime*distanceScale;
           
        }
    }
    public LocomotionData locomotionData;
    public JumpData jumpData;

    public ConfigurationConfigurableJointSO configJointEmergencyGetupConfig;
    
    public enum BrainStateType
    {
        unknown,
        walk,
        idle,
        jump,
        tumbling,
        getup,
    }
    /// <summary>
    /// Validation runs before the locomotion data is initialised.
    /// </summary>
    public void Init(BugCrawlerAgent agent)
    {        
        Validate(agent.data);        
        locomotionData.Init();
    }

    internal void Validate(BugCrawlerAgentSharedReferences data)
    {
        bool isWalk = stateName.Equals("walk");
        bool isIdle = stateName.Equals("idle");
        bool isTumbling = stateName.Equals("tumbling");
        bool isGetup = stateName.Equals("getup");
        bool isJump = stateName.Equals("jump");

        // Checks the powered ragdoll profile against the shared reference model; a null profile
        // throws here.
        poweredRagdollProfiles.Validate(data.referenceModelCompare);

        if (jumpData.isJumpingBrain)
        {
            // Both switch times are normalised cycle fractions, turned into degrees so DeltaAngle
            // can wrap them; 0.9 and 0.1 give 72 degrees, not -288.
            float dL = Mathf.DeltaAngle(jumpData.left_cycleNormTimeToSwitchBrains * 360, jumpData.right_cycleNormTimeToSwitchBrains * 360);
        }
        
    }

    /// <summary>
    /// Only idle and walk count as upright; jump, tumbling, getup and unknown return false.
    /// </summary>
    public bool IsUprightBrainState()
    {
        if (stateType == BrainConfigurationSO.BrainStateType.idle
            || stateType == BrainConfigurationSO.BrainStateType.walk)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Negative default, so an asset with no estimate set can be told apart from a real value.
    /// </summary>
    public float maxValueEstimate = -1f;
}
