using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one scene for the process, as Unity does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts each test on an empty scene with a seeded Random, and records what the code logs.</summary>
public abstract class SceneTest : IDisposable {
    protected readonly List<(string text, LogType type)> log = new List<(string, LogType)>();

    protected SceneTest() {
        PlayerLoop.Clear();
        UnityEngine.Random.InitState(7);
        Application.logMessageReceived += OnLog;
    }

    void OnLog(string text, string stack, LogType type) { log.Add((text, type)); }

    public void Dispose() {
        Application.logMessageReceived -= OnLog;
        PlayerLoop.Clear();
    }

    protected bool Logged(string part) { return log.Any(l => l.text.Contains(part)); }

    /// <summary>The exceptions the loop caught and logged, as Unity logs them: a test fails on any.</summary>
    protected void AssertNoExceptions() {
        Assert.Empty(log.Where(l => l.type == LogType.Exception).Select(l => l.text));
    }

    protected static void Near(Vector3 expected, Vector3 actual, float tol = 1e-4f) {
        Assert.True((expected - actual).magnitude < tol, $"expected {expected} got {actual}");
    }

    protected static void Near(Quaternion expected, Quaternion actual, float tol = 1e-3f) {
        Assert.True(Quaternion.Angle(expected, actual) < tol, $"expected {expected} got {actual}");
    }
}
