// Stand-in for ML-Agents (Monitor): keeps the display offset; nothing is drawn.
namespace MLAgents {
  public static class Monitor {
    public static float verticalOffset;
  }
}
