/*
 * Walking state whose outgoing transitions are tried in the order tumbling, idle, jump; all other
 * behaviour comes from the base state.
 */
using UnityEngine;

public class SMStateWalk : SMState
{
    public SMStateWalk(SMMachine machine, string nm, BugCrawlerAgentPerBrainData pbd, BugCrawlerAgent ag) : base(machine,  nm, pbd, ag)
    {
        transitionOrder = new[]
        {
            "tumbling",
            "idle",
            "jump"
        };
    }

    public override  void InitAndValidate()
    {
    }
}
