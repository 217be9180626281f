/*
 * Tumbling state that ranks its transitions walk, idle, getup, jump. A helper picks the entry of
 * stateSpeeds whose average speed is closest to the current signed speed.
 */
using UnityEngine;

public class SMStateTumbling : SMState
{
    private StateSpeed[] stateSpeeds;

    public SMStateTumbling(SMMachine machine, float timeToTrans, string nm, BugCrawlerAgentPerBrainData pbd, BugCrawlerAgent ag) : base(machine,  nm, pbd, ag)
    {
        transitionOrder = new[]
        {
            "walk",
            "idle",
            "getup",
            "jump"
        };
    }

    public override void InitAndValidate()
    {
    }

    private int GetIndexOfStandingStateToTransitionTo()
    {
        var velAbsolute = brainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker.frameCounter).magnitude;
        // The speed turns negative when moving against the body forward; at or below 1e-5 it stays
        // positive.
        if (velAbsolute > 0.00001f)

            if (Vector3.Dot(brainData.baseFrm.GetCenterOfMassVelocityGrndRel_wldFrm(stepTracker
                .frameCounter).normalized, agent.data.bugController.GetBodyForward_wld()) < 0) velAbsolute = velAbsolute * -1;

        var bestDif = float.MaxValue;
        var retIndex = -1;
        // The nearest aveSpeed wins and ties keep the earlier index. For example, speeds {0, 1.5}
        // and a speed of -0.4 give differences 0.4 and 1.9, so index 0 is chosen. An empty array
        // gives -1.
        for (var i = 0; i < stateSpeeds.Length; i++)
        {
            var dif = Mathf.Abs(stateSpeeds[i].aveSpeed - velAbsolute);
            if (dif < bestDif)
            {
                retIndex = i;
                bestDif = dif;
            }
        }

        return retIndex;
    }

    private struct StateSpeed
    {
        public int stateIdx;
        public float aveSpeed;
    }
}
