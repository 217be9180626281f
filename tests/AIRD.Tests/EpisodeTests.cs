using System.Linq;
using UnityEngine;
using Xunit;
using static BugObservationsScriptableObject;

/// <summary>The bug crawler agent's episode under the academy, on the example's scene.</summary>
public class EpisodeTests : SceneTest {
    static int Floats(BugObservationsScriptableObject asset, params string[] names) {
        return asset.obs.Where(o => o.useMe && (names.Length == 0 || names.Contains(o.name))).Sum(o =>
            o.dataType == DataType.FloatVal ? 1 : o.dataType == DataType.Vector3Val ? 3 : o.dataType == DataType.QuaternionVal ? 4 : 0);
    }

    /// <summary>The layout the collector sends: goals, world, the hips-frame pair once, the per-part values for every
    /// part (pose, rotation and motor strength not for the hips itself), then the pose-duration values.</summary>
    static int DeclaredObservations(BugCrawlerScene s) {
        var perPart = s.collector.observationsPerBodyPart;
        return Floats(s.collector.observationsGoals) + Floats(s.collector.observationsWorld)
            + Floats(perPart, "gravityUp_hipFrm", "baseFrmForward_HipFrm")
            + s.parts.Count * Floats(perPart, "touchingGround", "rbVelocity_hipFrm", "rbAngularVelocity_hipFrm")
            + (s.parts.Count - 1) * Floats(perPart, "pos_hipFrm", "rot_hipFrm", "motorStrength")
            + s.agent.data.poseDurationCalculator.GetPoseDurationObs(s.agent.stepTracker.frameCounter).Length;
    }

    [Fact]
    public void AgentObservesActsEndsAtMaxStepAndResetsToStartPose() {
        var s = BugCrawlerScene.Build(maxStep: 30);
        var agent = s.agent;
        var hipsStart = s.hips.transform.position;
        PlayerLoop.Step();

        var numLine = log.Select(l => l.text).First(t => t.StartsWith("Num in action vector: "));
        int numInAction = int.Parse(numLine.Substring("Num in action vector: ".Length));
        Assert.Equal(numInAction, agent.GetAction().vectorActions.Length);
        Assert.Equal(DeclaredObservations(s), agent.GetVectorObservations().Count);
        Assert.Equal(1, agent.data.dbg_AgentActionCount);

        // A decision step drives each jointed part from its slice of the actions (axis, angle, strength).
        Quaternion firstTarget = Quaternion.identity;
        for (int step = 0; step < 2; step++) {
            var a = agent.GetAction().vectorActions;
            int cursor = 0;
            foreach (var part in new[] { s.torso, s.leg }) {
                var axis = new Vector3(a[cursor], a[cursor + 1], a[cursor + 2]).normalized;
                var rot = QuaternionUtils.ConvertToSmallestPathAroundSphere(
                    Quaternion.AngleAxis(part.maxRotationLimit_deg * (a[cursor + 3] * .5f + .5f), axis));
                var joint = part.GetComponent<ConfigurableJoint>();
                Near(rot, joint.targetRotation);
                Assert.Equal((a[cursor + 4] * .5f + .5f) * 1000f, joint.slerpDrive.positionSpring, 3);
                cursor += 5;
            }
            if (step == 0) {
                firstTarget = s.torso.GetComponent<ConfigurableJoint>().targetRotation;
                PlayerLoop.Step();
            }
        }
        Assert.NotEqual(firstTarget, s.torso.GetComponent<ConfigurableJoint>().targetRotation);
        Assert.Equal(2, s.academy.GetStepCount());
        Assert.Equal(1, agent.stepTracker.frameCounter);

        // The three ground rays span the flat ground, so its normal points up.
        Near(Vector3.up, s.collector.observationsWorld.GetObs("groundNormalInStepDir_BaseFrm").GetVector3Value(agent.stepTracker.frameCounter));
        // The base frame stands on the ground below the hips' centre.
        var pivot = agent.currentBrainData.baseFrm.GetBaseFramePivot_wld(agent.stepTracker.frameCounter);
        Near(new Vector3(hipsStart.x, 0f, hipsStart.z), pivot);

        // Done once the steps since reset (0 at the first) pass maxStep, then AgentReset puts the parts back at their
        // start pose.
        int steps = 2;
        while (!agent.IsDone()) {
            PlayerLoop.Step();
            steps++;
        }
        Assert.Equal(30 + 2, steps);
        s.hips.transform.position += new Vector3(1f, 0.5f, 0f);
        s.hips.GetComponent<Rigidbody>().velocity = Vector3.one;
        PlayerLoop.Step();
        Assert.False(agent.IsDone());
        Assert.Equal(0, agent.stepTracker.stepsSinceAgentReset);
        Near(hipsStart, s.hips.transform.position);
        Near(Vector3.zero, s.hips.GetComponent<Rigidbody>().velocity);
        Assert.Equal(2, agent.stepTracker.agentResetCount);

        // An academy reset with a curriculum level moves the agent to that phase.
        s.academy.resetParameters["ciriculum_level"] = 2;
        s.academy.ForceReset();
        PlayerLoop.Step();
        Assert.Equal(2, agent.ciriculumLearningPhase);
        Assert.True(Logged("OnAcademyReset frm:"));
        AssertNoExceptions();
    }

    [Fact]
    public void MissingObservationNameIsLoggedAndTheRunGoesOn() {
        var s = BugCrawlerScene.Build();
        s.collector.observationsWorld.obs = s.collector.observationsWorld.obs.Where(o => o.name != "comSpeed").ToArray();
        PlayerLoop.Run(5);
        Assert.True(Logged("Observations Asset didn't contain key: comSpeed"));
        Assert.Equal(5, s.agent.data.dbg_AgentActionCount);
        Assert.Equal(DeclaredObservations(s), s.agent.GetVectorObservations().Count);
        AssertNoExceptions();
    }
}
