// Stand-in for ML-Agents (the fork's Brain and BrainParameters): no trainer or network; decides random actions.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MLAgents {
  /// <summary>
  /// What the brain expects and gives, as set in the inspector.
  /// </summary>
  [Serializable]
  public class BrainParameters {
    public int[] vectorActionSize = new int[1];
    public Resolution[] cameraResolutions = new Resolution[0];
  }

  /// <summary>
  /// A brain asset. The trainer and the trained networks are not here, so it decides plainly: for
  /// each agent that sent its state, an action vector of vectorActionSize[0] values drawn from
  /// UnityEngine.Random in [-1, 1], value estimate 0.
  /// </summary>
  public class Brain : ScriptableObject, IBrainTrainie {
    public BrainParameters brainParameters = new BrainParameters();

    [NonSerialized]
    readonly List<Agent> agentsToDecide = new List<Agent>();

    internal int ActionSize() {
      var sizes = brainParameters.vectorActionSize;
      return sizes != null && sizes.Length > 0 ? sizes[0] : 0;
    }

    internal void SendState(Agent agent) {
      if (!agentsToDecide.Contains(agent)) {
        agentsToDecide.Add(agent);
      }
    }

    void IBrainTrainie.BrainDecideAction() {
      foreach (IBrainInputOutputSource agent in agentsToDecide) {
        var actions = new float[ActionSize()];
        for (int i = 0; i < actions.Length; i++) {
          actions[i] = UnityEngine.Random.Range(-1f, 1f);
        }
        agent.UpdateVectorAction(actions);
        agent.UpdateValueAction(0f);
      }
      agentsToDecide.Clear();
    }

    void IBrainTrainie.Shutdown() {
      agentsToDecide.Clear();
    }

    int IBrainTrainie.GetExecutionOrder() {
      return 0;
    }
  }
}
