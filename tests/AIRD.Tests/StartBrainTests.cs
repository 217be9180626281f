using MLAgents;
using UnityEngine;
using Xunit;
using Spec = RewardScene.ClipSpec;

/// <summary>Walk episodes that start under another brain: the WaitToStartAgent drives the rig with the start brain
/// its start clip names until it completes, then the walker takes over.</summary>
public class StartBrainTests : SceneTest {
    /// <summary>The walk scene with a getup start brain (its own Brain, 15 joint actions, getup goals at inference)
    /// in the WaitToStartAgent; the walk clip (the only one with weight, so the start clip) names it.</summary>
    static RewardScene Build(float timeOut, int minSteps) {
        return RewardScene.Build(new RewardScene.Options { Clips = new[] {
            new Spec { Name = "WalkFwd", Speed = 1f, SwingDeg = 20f }, new Spec { Name = "Idle", Duration = 2f, Weight = 0f } },
            BeforeActivate = s => {
                var brain = ScriptableObject.CreateInstance<Brain>();
                brain.name = "GetupBrain";
                brain.brainParameters.vectorActionSize = new[] { 3 * 5 };
                var goals = ScriptableObject.CreateInstance<GoalUpdaterSO>();
                goals.goalControllerInference = BugAgentGoals.GoalControllerType.GoalControllerGetupInference;
                var c = ScriptableObject.CreateInstance<BrainConfigurationSO>();
                c.name = "GetupConfig";
                c.brain = brain;
                c.stateName = "getup";
                c.stateType = BrainConfigurationSO.BrainStateType.getup;
                c.groundLayers = s.brainConfig.groundLayers;
                c.observationsCollector = s.brainConfig.observationsCollector;
                c.goalUpdater = goals;
                c.poweredRagdollProfiles = s.brainConfig.poweredRagdollProfiles;
                s.waitAgent.allBrains = new[] { new BugCrawlerAgentPerBrainData { brainConfig = c } };
                s.waitAgent.timeOut = timeOut;
                s.waitAgent.minNumStepsBeforeIsComplete = minSteps;
                s.clips[0].sampler.gameObject.AddComponent<RewarderWalkMetaStartBrainClip>().startBrainConfig = c;
            } });
    }

    /// <summary>Each jointed part's joint targets the rotation its slice of the actions gives (axis, angle).</summary>
    static void AssertJointsFollow(RewardScene s, float[] a) {
        int cursor = 0;
        foreach (var part in new[] { s.chest, s.footL, s.footR }) {
            var axis = new Vector3(a[cursor], a[cursor + 1], a[cursor + 2]).normalized;
            Near(QuaternionUtils.ConvertToSmallestPathAroundSphere(Quaternion.AngleAxis(part.maxRotationLimit_deg * (a[cursor + 3] * .5f + .5f), axis)),
                part.GetComponent<ConfigurableJoint>().targetRotation);
            cursor += 5;
        }
    }

    [Fact]
    public void TheStartBrainDrivesTheRigUntilItTimesOutThenTheWalkerIsRewarded() {
        var s = Build(timeOut: 0.09f, minSteps: 3);
        var w = s.waitAgent;
        var r = s.rewarder;
        PlayerLoop.Step();
        // The new start condition handed the rig to the start brain the clip names, with the walker's goal at speed 0.
        var start = w.allBrains[0];
        Assert.Same(start, w.currentBrainData);
        Assert.Same(start.brainConfig.brain, w.brain);
        Assert.False(w.agentParameters.onDemandDecision);
        Assert.Equal(15, w.GetAction().vectorActions.Length);
        float t0 = Time.time, cycleTime = r.randomStartPoseChooser.startTime_01;
        int frm = s.agent.stepTracker.frameCounter;
        Near(s.agent.currentBrainData.goalData.GetGoalReferenceHeading_wld(frm), start.goalData.GetGoalReferenceHeading_wld(frm));
        Assert.Equal(0f, start.goalData.GetGoalDesiredSpeedGrndRel(frm));
        Assert.Equal(1f, s.agent.currentBrainData.goalData.GetGoalDesiredSpeedGrndRel(frm), 3);

        // While the start brain has control: no reward, the cycle time stays at the start time, its actions drive the joints.
        while (!(Time.time - t0 > w.timeOut && s.agent.stepTracker.stepsSinceAgentReset >= w.minNumStepsBeforeIsComplete)) {
            Assert.False(w.hasCompleted);
            Assert.False(s.agent.shouldAutoApplyBrainOutputToPhysicsRig());
            Assert.Equal(0f, s.agent.GetCumulativeReward());
            Assert.Equal(cycleTime, r.cycleNormalizedTime);
            AssertJointsFollow(s, w.GetAction().vectorActions);
            PlayerLoop.Step();
        }
        // It completes by the timeout, once the walker has had its steps: control passes back on this step.
        frm = s.agent.stepTracker.frameCounter;
        Assert.True(frm > w.minNumStepsBeforeIsComplete);
        Assert.True(w.hasCompleted);
        Assert.Equal(frm, w.frameStampHasCompleted);
        Assert.True(w.agentParameters.onDemandDecision);
        Assert.True(r.waitForRigReady.DidWaitForStartBrainLoseControlThisFrame(frm));
        float before = 0f;    // nothing was given while the start brain had control
        for (int i = 0; i < 3; i++) {
            Assert.InRange(s.agent.GetCumulativeReward() - before, 0.01f, 1f);
            Assert.Equal(r.db.ephisodeTotalAccum, s.agent.GetCumulativeReward(), 4);
            cycleTime += Time.fixedDeltaTime / r.cycleDuration[r.maxRewardClipIdx];
            Assert.Equal(cycleTime, r.cycleNormalizedTime, 5);
            AssertJointsFollow(s, s.agent.GetAction().vectorActions);
            before = s.agent.GetCumulativeReward();
            PlayerLoop.Step();
        }
        Assert.False(Logged("agentBrain != currentBrainDataBrain"));
        AssertNoExceptions();
    }

    [Fact]
    public void AMetGoalHandsOverOnlyOnceTheWalkerHasHadTheMinimumSteps() {
        var s = Build(timeOut: 5f, minSteps: 4);
        var w = s.waitAgent;
        var data = s.brainConfig.observationsCollector.observationsData.data;
        data.maxLegLength = 0.6f;    // the rig as built stands: its farther foot is 79% of a leg length from the COM
        // The getup goal is met from the first step, but the walker has not had its 4 steps since its reset.
        for (int frm = 0; frm < 4; frm++) {
            PlayerLoop.Step();
            var standing = w.currentBrainData.observationCollector.GetIsStandingCalculator();
            Assert.True(standing.GetIsStanding(frm));
            Assert.False(w.hasCompleted);
            Assert.Equal(0f, s.agent.GetCumulativeReward());
        }
        PlayerLoop.Step();
        Assert.Equal(4, s.agent.stepTracker.stepsSinceAgentReset);
        Assert.True(w.hasCompleted);
        Assert.Equal(4, w.frameStampHasCompleted);
        Assert.True(s.agent.GetCumulativeReward() > 0f);
        AssertNoExceptions();
    }
}
