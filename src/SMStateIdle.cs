/*
 * Idle state whose outgoing transitions are tried in the order tumbling, walk, jump; all other
 * behaviour comes from the base state.
 */
using UnityEngine;

public class SMStateIdle : SMState
{
    public SMStateIdle(SMMachine machine, string nm, BugCrawlerAgentPerBrainData pbd, BugCrawlerAgent ag) : base(machine, nm, pbd, ag)
    {
        transitionOrder = new[]
        {
            "tumbling",
            "walk",
            "jump"
        };
    }

    public override void InitAndValidate()
    {
    }
}
