/*
 * Collects training statistics for display in the Inspector as agents finish episodes and choose
 * goals. OnAgentDone folds each episode's reward into a running mean, a reward histogram and
 * ClipStats' per-reason and per-clip done counts; PostAgentChoseGoal adds the goal's speed and
 * turning rate to two more histograms. Each histogram sorts values into 11 buckets over a range
 * that widens as new extremes arrive, and it labels every bucket with its lower edge and its
 * share. FixedUpdate copies each rewarder's last episode total and the Academy's step and episode
 * counts. Start must run first, because it creates the histograms, the stats and the rewarder
 * list.
 */
using UnityEngine;
using MLAgents;

using System.Collections.Generic;
using System;

[Serializable]
public class Histogram
{
    public float min;
    public float max;

    [Serializable]
    public class PercentStr
    {
        public string name;
        public List<string> clips = new List<string>();
    }

    public PercentStr[] histogramPercent;
    [HideInInspector]
    public int[] histogramCount;
    /// <summary>
    /// Number of values added, the denominator of every bucket's percentage.
    /// </summary>
    int numVals;

    public Histogram()
    {
        numVals = 0;
        // Inverted bounds, so the first value replaces both.
        min = float.MaxValue;
        max = float.MinValue;
        histogramCount = new int[11];
        histogramPercent = new PercentStr[11];
        for(int i = 0; i < histogramPercent.Length; i++)
        {
            histogramPercent[i] = new PercentStr();
        }
    }

    /// <summary>
    /// A value beyond the range moves that bound one unit past it, so the value falls strictly
    /// inside. Example: a first value of 5 sets min to 4 and max to 6, and it lands in bucket
    /// floor(10 * 1 / 2) = 5. Counts already added stay in the buckets they were given under the
    /// earlier range.
    /// </summary>
    public void UpdateHistogram(float rewardEphisode, string clipName)
    {
        numVals++;
        if (rewardEphisode < min)
        {
            min = rewardEphisode - 1;
        }
        if (rewardEphisode > max)
        {
            max = rewardEphisode + 1;
        }

        float numBockets = histogramCount.Length - 1f;
        // Clamped to 0..10, the indices of the 11 counts.
        var hbin = Mathf.FloorToInt(Mathf.Clamp(Mathf.FloorToInt(numBockets * (rewardEphisode - min) / (max - min))
            , 0, numBockets));

        histogramCount[hbin]++;
        // Each bucket lists a label at most once, however often that label lands there.
        if (!histogramPercent[hbin].clips.Contains(clipName))
        {
            histogramPercent[hbin].clips.Add(clipName);
        }
        // Every label is rebuilt because the range and the total change with each value: bucket i
        // is named by min + i * (max - min) / 10 and by its percentage of numVals.
        float tmp_min = this.min;
        for (int i = 0; i < histogramCount.Length; i++)
        {
            var ptg = (float)histogramCount[i] / (float)numVals;
            histogramPercent[i].name = tmp_min.ToString("f3") + "    " + (ptg * 100.0f).ToString("f2") + "%";
            tmp_min += (max - min) / numBockets;
        }
    }
}

/// <summary>
/// ReasonForDoneStrs and ResonForDonePerClip are Inspector strings rebuilt from the counts on every
/// UpdateStats call.
/// </summary>
[Serializable]
public class ClipStats
{
    public string[] ReasonForDoneStrs;

    [Header("(count, minSteps, maxSteps)")]
    public string[] ResonForDonePerClip;

    Dictionary<string, float> ReasonForDone;
    List<Clip> clips;

    public class DoneStat
    {
        public int count;
        public int minSteps, maxSteps;
        /// <summary>
        /// count starts at the given value, while minSteps and maxSteps start at opposite extremes
        /// so that the first recorded step count sets both.
        /// </summary>
        public DoneStat(int c)
        {
            count = c;
            minSteps = int.MaxValue;
            maxSteps = int.MinValue;
        }

        public void IncrCountAndUpdateSteps(int steps)
        {
            count++;
            minSteps = Mathf.Min(minSteps, steps);
            maxSteps = Mathf.Max(maxSteps, steps);
        }
    }

    public class Clip : IComparable<Clip>
    {
        public string clipName;
        public int numDones;
        public Dictionary<string, DoneStat> reasons;

        public Clip()
        {
            reasons = new Dictionary<string, DoneStat>();
        }

        public void AddDone(string reason, int steps)
        {
            numDones++;
            if (!reasons.ContainsKey(reason))
            {
                reasons.Add(reason, new DoneStat(0));
            }
            reasons[reason].IncrCountAndUpdateSteps(steps);
        }

        public int CompareTo(Clip other)
        {
            // Reversed comparison, so List.Sort puts the clip with the most dones first.
            return other.numDones - this.numDones;
        }
    }

    public ClipStats()
    {
        ReasonForDoneStrs = new string[0];
        ResonForDonePerClip = new string[0];
        ReasonForDone = new Dictionary<string, float>();
        clips = new List<Clip>();
    }

    /// <summary>
    /// Counts the reason overall and rewrites every entry as "(count) reason" in dictionary order.
    /// It then adds the done to the clip's per-reason stats, creating the clip the first time its
    /// name is seen.
    /// </summary>
    public void UpdateStats(string reason, string clipNm, int stepsToDone)
    {
        if (!ReasonForDone.ContainsKey(reason))
            ReasonForDone.Add(reason, 0); ;
        ReasonForDone[reason] = ReasonForDone[reason] + 1;

        if (ReasonForDoneStrs.Length != ReasonForDone.Keys.Count)
        {
            ReasonForDoneStrs = new string[ReasonForDone.Keys.Count];
        }

        int i = 0;
        foreach (var k in ReasonForDone.Keys)
        {
            ReasonForDoneStrs[i] = "(" + ReasonForDone[k] + ") " + k;
            i++;
        }

        //Now tracking clips as well.
        var clip = clips.Find(x => x.clipName.Equals(clipNm));
        if(clip == null)
        {
            clip = new Clip();
            clip.clipName = clipNm;
            clips.Add(clip);
        }
        clip.AddDone(reason, stepsToDone);

        //Get strings of reasons for the clips sorted in descending order of num dones.
        List<string> reasonsForClips = new List<string>();
        clips.Sort();

        int numCount = 0;
        i = 0;
        // Lines read "(count,minSteps,maxSteps)clip reason", with clips in descending order of
        // done count. The limit check comes after the Add and before the increment, so the list
        // stops at 21 lines.
        for(;i < clips.Count;i++)
        {
            var reas_i = clips[i];
            foreach (var k in reas_i.reasons.Keys)
            {
                var reasonStat = reas_i.reasons[k];
                reasonsForClips.Add(string.Format("({0},{1},{2}){4} {3}", reasonStat.count, reasonStat.minSteps, reasonStat.maxSteps, k, clips[i].clipName));
                //Limit
                if (numCount >= 20)
                    break;
                numCount++;
            }
            if (numCount >= 20)
                break;
        }

        ResonForDonePerClip = reasonsForClips.ToArray();
    }
}

public class BugAgentSetupUtils : MonoBehaviour
{
    [Header("Stats")]
    public float meanRewardTotal;
    public float[] lastEphisodeTotal;
    public ClipStats clipStats;

    [Header("Histograms")]
    public Histogram histogramRewards;
    public Histogram histogramGoalSpeed;
    public Histogram histogramGoalTurn;

    [Header("Setup Data")]
    public AgentSetupData[] setupData;

    [Serializable]
    public class CiriculumSettingsParams
    {
        public float[] ciriculum_level;
        public int[] steps;
    }
    [Serializable]
    public class CiriculumSettings
    {
        public string measure;
        public float[] thresholds;
        public int min_lesson_length;
        public bool signal_smoothing;
        public CiriculumSettingsParams parameters;

        /// <summary>
        /// Equal only when measure, min_lesson_length, signal_smoothing and every element of
        /// thresholds, parameters.ciriculum_level and parameters.steps match. Lengths are compared
        /// before elements, so the loops stay in range.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is CiriculumSettings))
                return false;

            var csttr = (CiriculumSettings)obj;
            if (measure != csttr.measure)
                return false;

            if (min_lesson_length != csttr.min_lesson_length)
                return false;

            if (signal_smoothing != csttr.signal_smoothing)
                return false;

            if (thresholds.Length != csttr.thresholds.Length)
                return false;

            if (parameters.ciriculum_level.Length != csttr.parameters.ciriculum_level.Length)
                return false;

            if (parameters.steps.Length != csttr.parameters.steps.Length)
                return false;

            for (int i = 0; i < thresholds.Length; i++)
            {
                if (thresholds[i] != csttr.thresholds[i])
                    return false;
            }

            for (int i = 0; i < parameters.ciriculum_level.Length; i++)
            {
                if (parameters.ciriculum_level[i] != csttr.parameters.ciriculum_level[i])
                    return false;
            }

            for (int i = 0; i < parameters.steps.Length; i++)
            {
                if (parameters.steps[i] != csttr.parameters.steps[i])
                    return false;
            }
            return true;
        }
    }

    [Serializable]
    public class AgentSetupData
    {
        public BugCrawlerAgent agent;
        public RenderTexture renderTexture;
    }
    /// <summary>
    /// Every RewarderSimpleComponent found at Start; lastEphisodeTotal holds one entry per rewarder
    /// in the same order.
    /// </summary>
    RewarderSimpleComponent[] rewarders;

    public int numDones = 0;

    public int numTotalStepCount;
    public int numStepCount;
    public int numEphisodes;

    public void Start()
    {
        numDones = 0;
        rewarders = FindObjectsOfType<RewarderSimpleComponent>();
        lastEphisodeTotal = new float[rewarders.Length];
        histogramRewards = new Histogram();
        histogramGoalSpeed = new Histogram();
        histogramGoalTurn = new Histogram();

        clipStats = new ClipStats();

        {
            Academy acad = GetComponent<Academy>();

            // Outside the editor, when the first agent's brain is driven through the broadcast hub
            // and takes no camera observations, every renderer found at this point is turned off.
            if (!Application.isEditor && acad.broadcastHub.IsControlled(setupData[0].agent.brain) &&
                    setupData[0].agent.brain.brainParameters.cameraResolutions.Length == 0)
            {
                var renderers = FindObjectsOfType<Renderer>();
                foreach (var rend in renderers)
                {
                    rend.enabled = false;
                }
            }
        }
    }

    public void OnAgentDone(string reason, float rewardEphisode, int stepsToDone, string clipName)
    {
        // Running mean without storing rewards: mean * n/(n+1) + r/(n+1). Example: a mean of 2
        // after one episode and a next reward of 4 give 2 * 0.5 + 4 / 2 = 3.
        meanRewardTotal = meanRewardTotal * ((float)numDones / (float)(numDones + 1)) + rewardEphisode / ((float)numDones + 1);
        numDones++;

        // Reward buckets are labelled "clip:reason", so a clip can appear in them once per reason.
        histogramRewards.UpdateHistogram(rewardEphisode, clipName+":"+reason);
        clipStats.UpdateStats(reason, clipName, stepsToDone);
    }

    public void PostAgentChoseGoal(BugCrawlerAgent agent, BugAgentGoals.GoalData goalData, string clipName)
    {
        // Both values are read from the newly chosen goal at the agent's current frame.
        histogramGoalSpeed.UpdateHistogram(goalData.GetGoalDesiredSpeedGrndRel(agent.stepTracker.frameCounter), clipName);
        histogramGoalTurn.UpdateHistogram(goalData.GetTurningAngularVelocity(agent.stepTracker.frameCounter), clipName);
    }

    public void FixedUpdate()
    {
        for (int i = 0; i < rewarders.Length; i++)
        {
            lastEphisodeTotal[i] = rewarders[i].db.lastEphisodeTotalAccum;
        }

        // Reads the Academy on this GameObject each step, as Start does.
        var acad = GetComponent<Academy>();
        numTotalStepCount = acad.GetTotalStepCount();
        numStepCount = acad.GetStepCount();
        numEphisodes = acad.GetEpisodeCount();
    }
}
