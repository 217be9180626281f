/*
 * Counts simulation steps since the last agent reset and since the last start-conditions reset,
 * plus how many of each reset have happened. Step advances the counters only when the academy step
 * count it receives has grown since the previous call.
 */
using System;
using UnityEngine;

[System.Serializable]
public class LifecycleTracker
{
    public int stepsSinceAgentReset;
    public int stepsSinceStartConditionsReset; //(i.e. an episode)

    public int frameCounter;

    public int startConditionsResetCount;
    public int agentResetCount;
    public void Step(int academyStepCount)
    {
        // Repeated calls with the same academy count add nothing; only a larger count adds one
        // step, however large the jump.
        if (frameCounter < academyStepCount)
        {
            //Only count steps when a simulation frame has elapsed
            stepsSinceAgentReset++;
            stepsSinceStartConditionsReset++;
        }
        frameCounter = academyStepCount;
    }
    public void Reset_AgentReset()
    {
        stepsSinceAgentReset = 0;
        agentResetCount++;
    }
    public void Reset_StartConditionsReset()
    {
        // A start-conditions reset also zeroes the agent step count, but it only increments
        // startConditionsResetCount.
        stepsSinceAgentReset = 0;
        stepsSinceStartConditionsReset = 0;
        startConditionsResetCount++;
    }
}
