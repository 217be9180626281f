// Stand-in for ML-Agents (the fork's Agent and AgentParameters): the agent side of the agent loop that the Academy drives.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MLAgents {
  /// <summary>
  /// Per-agent settings, as set in the inspector.
  /// </summary>
  [Serializable]
  public class AgentParameters {
    /// <summary>The agent is Done once its steps since reset pass this; 0 means never.</summary>
    public int maxStep;
    /// <summary>After Done: AgentOnDone, then AgentReset when true.</summary>
    public bool resetOnDone = true;
    /// <summary>When true a decision (and an AgentAction) happens only on the step after RequestDecision.</summary>
    public bool onDemandDecision;
    /// <summary>When not on demand: a decision every this many steps; AgentAction every step.</summary>
    public int numberOfActionsBetweenDecisions = 1;
    public List<RenderTexture> agentRenderTextures = new List<RenderTexture>();
  }

  /// <summary>
  /// An agent in the scene. It registers with the scene's Academy when enabled; each Academy step
  /// it gets SetStatus, AgentOnDone/AgentReset after Done, a decision when due (CollectObservations,
  /// the brain decides) and AgentAction, each phase for all agents in turn. Without an Academy in the
  /// scene it is never stepped.
  /// </summary>
  public abstract class Agent : MonoBehaviour, IAgentObserver, IAgentTrainie, IBrainInputOutputSource {
    public Brain brain;
    public AgentParameters agentParameters = new AgentParameters();

    AgentAction info;
    readonly List<float> vectorObservations = new List<float>();
    float cumulativeReward;
    bool done;
    bool onDoneCalled;
    bool requestDecision;
    bool decisionThisStep;
    int stepCount;

    // Loop state kept by the Academy.
    internal Academy registeredAcademy;
    internal bool initialized;
    internal bool pendingReset;

    void OnEnable() {
      var academy = FindObjectOfType<Academy>();
      if (academy != null) {
        academy.RegisterAgent(this);
      }
    }

    void OnDisable() {
      if (registeredAcademy != null) {
        registeredAcademy.UnregisterAgent(this);
      }
      registeredAcademy = null;
    }

    // Called by the Academy, in the order listed.
    public virtual void InitializeAgent() {
    }

    public virtual void SetStatus(int frm) {
    }

    public virtual void CollectObservations() {
    }

    public virtual void AgentAction(float[] vectorAction, string textAction) {
    }

    public virtual void AgentReset() {
    }

    public virtual void AgentOnDone() {
    }

    // Observations (added during CollectObservations).
    public void AddVectorObs(float v) {
      vectorObservations.Add(v);
    }

    public void AddVectorObs(Vector3 v) {
      vectorObservations.Add(v.x);
      vectorObservations.Add(v.y);
      vectorObservations.Add(v.z);
    }

    public void AddVectorObs(Quaternion v) {
      vectorObservations.Add(v.x);
      vectorObservations.Add(v.y);
      vectorObservations.Add(v.z);
      vectorObservations.Add(v.w);
    }

    // Rewards: the cumulative reward is cleared at each agent reset.
    public void AddReward(float increment) {
      cumulativeReward += increment;
    }

    public float GetCumulativeReward() {
      return cumulativeReward;
    }

    /// <summary>Ends the episode; the next step runs AgentOnDone, then AgentReset when resetOnDone.</summary>
    public virtual void Done() {
      done = true;
    }

    public bool IsDone() {
      return done;
    }

    /// <summary>The agent gets a decision (observations, action) on the next step.</summary>
    public void RequestDecision() {
      requestDecision = true;
    }

    /// <summary>Switches the brain; the last action becomes a zero vector sized for the new brain.</summary>
    public void GiveBrain(Brain newBrain) {
      brain = newBrain;
      if (brain != null) {
        info.vectorActions = new float[brain.ActionSize()];
      }
    }

    /// <summary>The value the brain gave with its last decision.</summary>
    public float GetValueEstimate() {
      return info.value;
    }

    // For the host (example, tests).

    /// <summary>The observations collected for the last decision.</summary>
    public List<float> GetVectorObservations() {
      return new List<float>(vectorObservations);
    }

    /// <summary>The last action the brain gave (vectorActions, value ...).</summary>
    public AgentAction GetAction() {
      return info;
    }

    // One environment step, in the phases the Academy runs for all its agents in turn.

    /// <summary>Phase 1: SetStatus.</summary>
    internal void BeginStep(int academyStepCount) {
      ((IAgentTrainie)this).SetStatus(academyStepCount);
    }

    /// <summary>Phase 3: a decision when due (observations, then the brain decides).</summary>
    internal void Decide() {
      decisionThisStep = false;
      if (done) {
        return; // done and not reset on done: idle until the next academy reset
      }
      ((IAgentTrainie)this).SendInfo();
      if (decisionThisStep) {
        ((IBrainTrainie)brain).BrainDecideAction();
      }
    }

    /// <summary>Phase 4: AgentAction, then the step count and the maxStep check.</summary>
    internal void Act() {
      if (!done) {
        ((IAgentTrainie)this).AgentStep();
      }
    }

    void IAgentTrainie.ResetIfDone() {
      if (done && !onDoneCalled) {
        onDoneCalled = true;
        AgentOnDone();
        if (agentParameters.resetOnDone) {
          ((IAgentTrainie)this)._AgentReset();
        }
      } else if (pendingReset && !done) {
        ((IAgentTrainie)this)._AgentReset();
      }
    }

    void IAgentTrainie.SendInfo() {
      int between = Math.Max(1, agentParameters.numberOfActionsBetweenDecisions);
      decisionThisStep = brain != null
        && (requestDecision || (!agentParameters.onDemandDecision && stepCount % between == 0));
      if (!decisionThisStep) {
        return;
      }
      requestDecision = false;
      vectorObservations.Clear();
      CollectObservations();
      if (brain == null) {
        // GiveBrain(null) while collecting: no decision.
        decisionThisStep = false;
        return;
      }
      brain.SendState(this);
    }

    void IAgentTrainie.AgentStep() {
      if (brain != null && (decisionThisStep || (!agentParameters.onDemandDecision && info.vectorActions != null))) {
        AgentAction(info.vectorActions, info.textActions ?? "");
      }
      // Done once the steps since reset (0 at the first step after a reset, as the project's
      // LifecycleTracker counts them) pass maxStep: the rule the project's rewarder applies too.
      if (agentParameters.maxStep > 0 && stepCount > agentParameters.maxStep && !done) {
        Done();
      }
      stepCount++;
    }

    /// <summary>A full reset: done, cumulative reward and step count cleared, then AgentReset.</summary>
    void IAgentTrainie._AgentReset() {
      done = false;
      onDoneCalled = false;
      pendingReset = false;
      cumulativeReward = 0f;
      stepCount = 0;
      AgentReset();
    }

    int IAgentTrainie.GetExecutionOrder() {
      return registeredAcademy != null ? registeredAcademy.IndexOfAgent(this) : -1;
    }

    Agent IBrainInputOutputSource.GetAgent() {
      return this;
    }

    void IBrainInputOutputSource.UpdateVectorAction(float[] actions) {
      info.vectorActions = actions;
    }

    void IBrainInputOutputSource.UpdateValueAction(float value) {
      info.value = value;
    }

    void IBrainInputOutputSource.UpdateMemoriesAction(List<float> memories) {
      info.memories = memories;
    }

    List<float> IBrainInputOutputSource.GetMemoriesAction() {
      return info.memories;
    }
  }
}
