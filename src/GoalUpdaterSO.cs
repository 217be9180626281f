using UnityEngine;

[CreateAssetMenu(fileName = "BugGoalsUpdater", menuName = "MLAgents/BugGoalsUpdater", order = 2)]
public class GoalUpdaterSO : ScriptableObject
{     
    public BugAgentGoals.GoalControllerType goalControllerTraining;
    //This had to be added because the demo-inference doesn't have the same controls as our training
    //inference. The training over-rides anyway at training time. At inference time the training controller
    //over-rides. When we make an actual product that will move to branch none and to this field at
    //inference time. So if we want to train with the training contoller we might just make a "inference-Training"
    //configuriation object.
    public BugAgentGoals.GoalControllerType goalControllerInference;

    /// <summary>
    /// True selects the training controller and false selects the inference controller, so the two
    /// can differ per asset.
    /// </summary>
    public BugAgentGoals.GoalControllerType GetGoalControllerType(bool isTrainingOrInference)
    {
        if (!isTrainingOrInference)
        {
            return goalControllerInference;
        }
        return this.goalControllerTraining;
    }

    /// <summary>
    /// Passes everything to BugAgentGoals.GoalFactoryCreate unchanged; the controller type is
    /// chosen by the caller, for example through GetGoalControllerType.
    /// </summary>
    public BugAgentGoals CreateBugAgentGoals(
        BugCrawlerAgentSharedReferences data,
        BugCrawlerAgentPerBrainData perBrainData,
        LifecycleTracker stepTracker,
        BugCrawlerAgentPerBrainData jumpBrainConfig,
        BugAgentGoals.GoalControllerType goalControllerType)
    {

        return BugAgentGoals.GoalFactoryCreate(data, perBrainData, stepTracker, jumpBrainConfig, goalControllerType);
    }
}
