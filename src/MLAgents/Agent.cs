using System;
using System.Collections.Generic;
using MLAgents.CommunicatorObjects;
using UnityEngine;
using Google.Protobuf;

namespace MLAgents {
  /// <summary>
  /// All brain outputs for one step, including vector actions, text, memories and value.
  /// </summary>
  public struct AgentAction {
    public float[] vectorActions;
    public string textActions;
    public List<float> memories;
    public float value;
    public CustomAction customAction;
  }

  public interface IAgentObserver {
    string name { get; set; }

    /// <summary>
    /// Observations are added one float, vector or quaternion at a time.
    /// </summary>
    void AddVectorObs(float v);
    void AddVectorObs(Vector3 v);
    void AddVectorObs(Quaternion v);
  }

  public interface IAgentTrainie {
    void SetStatus(int frm);

    void ResetIfDone();

    void SendInfo();

    void AgentStep();

    void _AgentReset();

    int GetExecutionOrder();
  }

  public interface IBrainInputOutputSource {
    Agent GetAgent();
    void UpdateVectorAction(float[] actions);
    void UpdateValueAction(float action);
    void UpdateMemoriesAction(List<float> actions);
    List<float> GetMemoriesAction();
  }

  public interface IBrainTrainie {
    void BrainDecideAction();

    void Shutdown();

    int GetExecutionOrder();
  }

  /// <summary>
  /// The Communicator Parameters sent at the begining of the communication.
  /// </summary>
  public struct CommunicatorParameters {
    public int port;
  }

  /// <summary>
  /// Responsible for communication with Brain via Communicator.
  /// </summary>
  public interface ICommunicator {
    /// <summary>
    /// Gives back a UnityInput both as the return value and through the out parameter.
    /// </summary>
    UnityInput Initialize(UnityOutput unityOutput,   // outgoing structure
        out UnityInput unityInput);              // incoming structure
    UnityInput Exchange(UnityOutput unityOutput); // send outgoing stuff, and receive incoming
    void Close();
  }

  /// <summary>
  /// Device used for Inference when the Brain is set to Internal.
  /// </summary>
  public enum InferenceDevice {
    CPU,
    GPU
  }

  /// <summary>
  /// The resolution of the display used during training.
  /// </summary>
  [System.Serializable]
  public struct Resolution {
    public int width;
    public int height;
    public bool blackAndWhite;
  }

  /// <summary>
  /// Has the same members, in the same order, as SpaceTypeProto.
  /// </summary>
  public enum SpaceType {
    Discrete,
    Continuous
  }
}
