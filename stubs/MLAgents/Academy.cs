// Stand-in for ML-Agents (the fork's Academy, BroadcastHub, ResetParameters): runs one environment step per FixedUpdate.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MLAgents {
  /// <summary>
  /// Reset parameters the trainer would send (curriculum values), by name.
  /// </summary>
  [Serializable]
  public class ResetParameters : Dictionary<string, float> {
  }

  /// <summary>
  /// The brains the academy broadcasts; a brain is controlled (by a trainer) only when it is in
  /// _brainsToControl, as set in the inspector. The stand-in has no trainer, so by default none is.
  /// </summary>
  [Serializable]
  public class BroadcastHub {
    public List<Brain> broadcastingBrains = new List<Brain>();
    [SerializeField]
    List<Brain> _brainsToControl = new List<Brain>();

    public bool IsControlled(Brain brain) {
      return _brainsToControl.Contains(brain);
    }
  }

  /// <summary>
  /// The environment. Each FixedUpdate (first among behaviours) it runs one step:
  /// (1) InitializeAgent for every new agent, in registration order;
  /// (2) before the first step and after ForceReset: step count 0, episode count +1, AcademyReset,
  ///     then a full reset (AgentReset) of every agent;
  /// (3) PreAcademyStepFrame(step), AcademyStep;
  /// (4) in phases, each for every agent in registration order: SetStatus(step); AgentOnDone/AgentReset
  ///     if it was Done; a decision when due (CollectObservations, the brain decides); AgentAction and
  ///     Done once its steps since reset pass maxStep;
  /// (5) step count +1.
  /// </summary>
  [DefaultExecutionOrder(-1000)]
  public abstract class Academy : MonoBehaviour {
    public ResetParameters resetParameters = new ResetParameters();
    public BroadcastHub broadcastHub = new BroadcastHub();

    /// <summary>Raised with the step number before the agents step.</summary>
    public event Action<int> PreAcademyStepFrame;

    readonly List<Agent> agents = new List<Agent>();
    bool firstResetDone;
    bool resetRequested;
    int stepCount;
    int totalStepCount;
    int episodeCount;

    void Awake() {
      InitializeAcademy();
    }

    void FixedUpdate() {
      EnvironmentStep();
    }

    public virtual void InitializeAcademy() {
    }

    public virtual void AcademyReset() {
    }

    public virtual void AcademyStep() {
    }

    /// <summary>Steps since the last academy reset.</summary>
    public int GetStepCount() {
      return stepCount;
    }

    public int GetTotalStepCount() {
      return totalStepCount;
    }

    public int GetEpisodeCount() {
      return episodeCount;
    }

    /// <summary>For the host (the trainer's reset command): the next environment step starts with a reset.</summary>
    public void ForceReset() {
      resetRequested = true;
    }

    internal void RegisterAgent(Agent agent) {
      if (agent.registeredAcademy != null && agent.registeredAcademy != this) {
        return;
      }
      agent.registeredAcademy = this;
      if (!agents.Contains(agent)) {
        agents.Add(agent);
      }
    }

    internal void UnregisterAgent(Agent agent) {
      agents.Remove(agent);
    }

    internal int IndexOfAgent(Agent agent) {
      return agents.IndexOf(agent);
    }

    void EnvironmentStep() {
      // (1) agents enabled before this academy existed, then initialization of new agents.
      foreach (var agent in FindObjectsOfType<Agent>()) {
        if (agent.isActiveAndEnabled && agent.registeredAcademy == null) {
          RegisterAgent(agent);
        }
      }
      foreach (var agent in agents.ToArray()) {
        if (Live(agent) && !agent.initialized) {
          agent.initialized = true;
          agent.InitializeAgent();
          agent.pendingReset = firstResetDone; // a late agent is reset before its first observations
        }
      }

      // (2) reset
      if (!firstResetDone || resetRequested) {
        firstResetDone = true;
        resetRequested = false;
        stepCount = 0;
        episodeCount++;
        AcademyReset();
        foreach (var agent in agents.ToArray()) {
          if (Live(agent)) {
            ((IAgentTrainie)agent)._AgentReset();
          }
        }
      }

      // (3)
      PreAcademyStepFrame?.Invoke(stepCount);
      AcademyStep();

      // (4) each phase for every agent in turn, so that what one agent does in a phase (a Done, a
      // RequestDecision) reaches the others in the next phase or step.
      var stepping = agents.FindAll(a => Live(a) && a.initialized);
      stepping.ForEach(a => a.BeginStep(stepCount));
      stepping.ForEach(a => ((IAgentTrainie)a).ResetIfDone());
      stepping.ForEach(a => a.Decide());
      stepping.ForEach(a => a.Act());

      // (5)
      stepCount++;
      totalStepCount++;
    }

    bool Live(Agent agent) {
      return agent != null && agent.isActiveAndEnabled && agent.registeredAcademy == this;
    }
  }
}
