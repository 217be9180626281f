using System;
using System.Collections.Generic;
using UnityEngine;
using MLAgents;
/// <summary>
/// We have various parameters and types of things we would like to track.  By tracking it we can 
/// see some of the varibles which are working and what else to do.   This streamlines the calling
/// of addReward.!!!
/// </summary>
[System.Serializable]
public class RewardTracker
{
    public RewardTracker(Agent a)
    {
        this.agent = a;
        this.rewardTotalsCurrentTrial = new List<RewardTouple>();
        this.rewardTotalsPreviousTrial = new List<RewardTouple>();
    }
    [System.Serializable]
    public class RewardTouple
    {
        public string name;
        public float reward;
        public float lastVal;
    }
    public Agent agent;
    public List<RewardTouple> rewardTotalsCurrentTrial = new List<RewardTouple>();
    public List<RewardTouple> rewardTotalsPreviousTrial = new List<RewardTouple>();
    /// <summary>
    /// Add reward.
    /// </summary>
    /// <param name="rewName">Rew name.</param>
    /// <param name="rewardVal">Remains the same value.</param>
    public void AddReward(string rewName, float rewardVal, bool onlyVisualAdd = false)
    {
        RewardTouple rs = null;
        // Names are matched by a linear scan. If a name were listed twice, the last match would be
        // used.
        for (int i = 0; i < rewardTotalsCurrentTrial.Count; i++)
        {
            if (rewardTotalsCurrentTrial[i].name.Equals(rewName))
            {
                rs = rewardTotalsCurrentTrial[i];
            }
        }
        if (rs == null)
        {
            rs = new RewardTouple();
            rs.name = rewName;
            rs.reward = 0;
            rewardTotalsCurrentTrial.Add(rs);
        }
        rs.reward += rewardVal;
        rs.lastVal = rewardVal;
        // With onlyVisualAdd the value is only tallied for display and never reaches the agent.
        if (!onlyVisualAdd)
        {
            this.agent.AddReward(rewardVal);
        }
    }
    public void OnAgentReset()
    {
        rewardTotalsPreviousTrial.Clear();
        // Entries are carried over into the previous list before the current totals are zeroed.
        // The names stay registered for the next trial.
        rewardTotalsPreviousTrial.AddRange(rewardTotalsCurrentTrial);
        for (int i = 0; i < rewardTotalsCurrentTrial.Count; i++)
        {
            rewardTotalsCurrentTrial[i].reward = 0;
            rewardTotalsCurrentTrial[i].lastVal = 0;
        }
    }
}
