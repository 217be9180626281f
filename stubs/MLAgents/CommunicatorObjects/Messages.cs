// Stand-in for ML-Agents (the protobuf message classes CustomAction, UnityInput, UnityOutput): empty, no trainer is connected.
namespace MLAgents.CommunicatorObjects {
  public sealed class CustomAction {
  }

  public sealed class UnityInput {
  }

  public sealed class UnityOutput {
  }
}
