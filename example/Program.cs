using System;
using UnityEngine;

/// <summary>
/// The start: does the engine's part for one scene. It builds the bug crawler scene, runs the loop for the
/// number of steps given on the command line (default 200), and prints every 20 steps and at each episode end
/// what the agent observes, does and earns.
/// </summary>
public static class Program {
    public static void Main(string[] args) {
        int steps = args.Length > 0 ? int.Parse(args[0]) : 200;
        UnityEngine.Random.InitState(1);
        var scene = BugCrawlerScene.Build();
        var agent = scene.agent;
        for (int step = 1; step <= steps; step++) {
            PlayerLoop.Step();
            bool episodeEnd = agent.IsDone();
            if (step % 20 == 0 || episodeEnd) {
                Console.WriteLine("step {0,4}  observations {1,3}  actions {2,3}  cumulative reward {3,8:F4}  done reason \"{4}\"{5}",
                    step, agent.GetVectorObservations().Count, agent.GetAction().vectorActions.Length,
                    agent.GetCumulativeReward(), agent.data.dbgReasonForDone, episodeEnd ? "  (episode end)" : "");
            }
        }
    }
}
