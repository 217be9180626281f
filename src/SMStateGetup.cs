/*
 * Getting-up state whose outgoing transitions are ranked walk, tumbling, jump, with
 * InitAndValidate overridden to do nothing.
 */
using UnityEngine;

public class SMStateGetup : SMState
{
    public  SMStateGetup(SMMachine machine,  float timeToTrans, string nm, BugCrawlerAgentPerBrainData pbd, BugCrawlerAgent bca) : base(machine, nm, pbd, bca)
    {
        Debug.LogError("TODO store threshold in brainConfigSO below which getup fails.");
        transitionOrder = new[]
        {
            "walk",
            "tumbling",
            "jump"

        };
    }

    public override void InitAndValidate()
    {
    }
}
