/*
 * Each frame, tints an arrow by the inference agent's brain state and moves it onto the agent's
 * base-frame pivot, facing the reference heading. Its child velDir shows the goal's desired
 * velocity: it is turned to the goal's ground-relative heading in the base frame and stretched
 * along z by desired speed over the observation maximum speed.
 */
using UnityEngine;


public class ArrowFollowHeading : MonoBehaviour
{
    public BugCrawlerAgent agent;
    public Transform velDir;

    public Color jumpColor;
    public Color tumblingColor;
    public Color getupColor;
    public Color defaultColor;


    BugCrawlerAgentInferenceOnly inferenceAgent;
    Material arrowMat;

    private void Awake()
    {
        if(agent is BugCrawlerAgentInferenceOnly)
        {
            inferenceAgent = (BugCrawlerAgentInferenceOnly)agent;
        }

        // Reading material gives this renderer its own material instance, so recoloring it leaves
        // other arrows that share the asset unchanged.
        arrowMat = GetComponentInChildren<MeshRenderer>().material;
    }

    void AlignWithBase()
    {
        // With no agent, an inactive agent or an invalid base frame, the arrow keeps its last
        // pose.
        if (agent == null || !agent.gameObject.activeInHierarchy || !agent.currentBrainData.IsBaseFrameValid())
            return;

        var refHead = agent.currentBrainData.goals.GetReferenceHeading_wld_2D();
        transform.rotation = Quaternion.LookRotation(refHead, Vector3.up);
        transform.position = agent.currentBrainData.baseFrm.GetBaseFramePivot_wld(agent.stepTracker.frameCounter);

        velDir.localRotation = Quaternion.LookRotation(agent.currentBrainData.goalData.GetGoalDesiredVelocityHeading2DGrndRel_BaseFrm(agent.stepTracker.frameCounter), Vector3.up);
        // Example: a desired speed of 0.5 with ObsMaxSpeed 2 gives a z scale of 0.25; a zero speed
        // still shows at 0.1.
        velDir.localScale = new Vector3(1, 1, Mathf.Max(0.1f, agent.currentBrainData.goals.GetgoalDesiredSpeedGrndRel() / agent.currentBrainData.brainConfig.observationsCollector.observationsData.data.ObsMaxSpeed));
    }

    private void Update()
    {
        UpdateInferenceAgentBrainColor();
        AlignWithBase();
    }

    void UpdateInferenceAgentBrainColor()
    {
        // Only an agent of the inference-only type is tinted; for any other agent the material
        // keeps its color.
        if(inferenceAgent != null)
        {
            if(inferenceAgent.currentBrainData.brainConfig.stateName.Equals("jump"))
            {
                arrowMat.SetColor("_Color", jumpColor);
            }
            else if(inferenceAgent.currentBrainData.brainConfig.stateName.Equals("tumbling"))
            {
                arrowMat.SetColor("_Color", tumblingColor);

            }
            else if (inferenceAgent.currentBrainData.brainConfig.stateName.Equals("getup"))
            {
                arrowMat.SetColor("_Color", getupColor);

            }
            else
            {
                arrowMat.SetColor("_Color", defaultColor);

            }
        }
    }
}
