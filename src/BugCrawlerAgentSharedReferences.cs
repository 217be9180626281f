using System;
using System.Linq;
using UnityEngine;
using static BugObservationsScriptableObject;

/// <summary>
/// These references variables would stay the same across multiple brains if there where any driving the same agent.
/// 
/// Future: move any variables from here that vary per brain into BugCrawlerAgentPerBrainData
/// </summary>
[Serializable]
public class BugCrawlerAgentSharedReferences
{
    /// <summary>
    /// Debug counters are serialized so they show in the inspector.
    /// </summary>
    [Header("DEBUGGING")]
    public float dbg_ClipPhaseObserved;
    public string dbgReasonForDone;
    public int dbg_AgentActionCount;
    public int dbg_CollectObservationsCount;

    /// <summary>
    /// Runtime references are not serialized; they must be assigned before the agent uses them.
    /// </summary>
    [NonSerialized]
    [Header("Step Counts")]
    public BugCrawlerAgent agent;

    [NonSerialized]
    public DownCamera groundCam;

    [NonSerialized]
    public BugController bugController;

    [NonSerialized]
    public BugJointDriveController jdController;
  
    [NonSerialized]
    public MapMultiBodyBaseToRefModel referenceModelCompare;

    [NonSerialized]
    public GUserInput userInput;

    [NonSerialized]
    public PoseDurationCalculator poseDurationCalculator;

    #region Brain Config

    [Header("Brain Config")]

    [Space(10)]
    public bool hasRewarder = true;



    #endregion Brain Config
}
