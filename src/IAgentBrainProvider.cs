/*
 * Supplies per-brain data by frame or all at once, applies joint rotation and strength targets,
 * and accepts an action log.
 */
using UnityEngine;


public interface IAgentBrainProvider
{
    BugCrawlerAgentPerBrainData GetCurrentBrainData(int frm);
    BugCrawlerAgentPerBrainData[] GetAllBrains();
    bool shouldAutoApplyBrainOutputToPhysicsRig();
    void ApplyTargetRotsAndStrengthsToJoints();

    void SetActionLog(string[] log);
}
