using System;
using System.Linq;
using MLAgents;
using UnityEngine;
using Xunit;
using Spec = RewardScene.ClipSpec;

/// <summary>Getup training: RewarderGetup with the Phase0 and Phase1 strategies, run by the academy on the reward
/// scene, the rig starting from a lying start clip, an EndTransitionAgent asking the walk brain what standing is worth.</summary>
public class RewardGetupTests : SceneTest {
    const float Dt = 0.02f;
    const float WalkValue = 6f;

    /// <summary>The trained walk brain (no trainer here): it rates every state it is asked about at WalkValue.</summary>
    class WalkBrain : Brain, IBrainTrainie {
        public Agent asker;
        void IBrainTrainie.BrainDecideAction() {
            var io = (IBrainInputOutputSource)asker;
            io.UpdateVectorAction(new float[brainParameters.vectorActionSize[0]]);
            io.UpdateValueAction(WalkValue);
        }
        void IBrainTrainie.Shutdown() { }
        int IBrainTrainie.GetExecutionOrder() { return 0; }
    }

    /// <summary>The reward scene with RewarderGetup and one stage of the strategy (RewardConfigBaseGetup) over a getup
    /// clip and a still stand clip (the end pose), each with RewarderGetupExtraData; the brain trains with the goals
    /// given (getup or tumbling: those install the IsStandingCalculator) for a rig of 0.6 m legs; an
    /// EndTransitionAgent on the agent with its own walk brain config; and one start clip: the rig lying face down,
    /// 10 cm up, falling at 0.5 m/s.</summary>
    static RewardScene Build(Type strategy, BugAgentGoals.GoalControllerType goals = BugAgentGoals.GoalControllerType.GoalControllerGetupInference) {
        return RewardScene.Build(new RewardScene.Options {
            Rewarder = typeof(RewarderGetup), Strategies = new[] { strategy }, ConfigBase = typeof(RewardConfigBaseGetup),
            EarlyTermWalk = false, EarlyTermBadPose = strategy == typeof(RewardStrategyGetupPhase1),
            Clips = new[] { new Spec { Name = "Getup", SwingDeg = 20f }, new Spec { Name = "Stand", Duration = 2f } },
            BeforeActivate = s => {
                s.brainConfig.observationsCollector.observationsData.data.maxLegLength = 0.6f;
                s.brainConfig.stateName = "getup";
                s.brainConfig.stateType = BrainConfigurationSO.BrainStateType.getup;
                s.brainConfig.goalUpdater.goalControllerTraining = goals;
                foreach (var c in s.clips) { c.go.AddComponent<RewarderGetupExtraData>(); }
                s.clips[1].go.AddComponent<RewarderGetupMetaEndPoseClip>();

                var walk = UnityEngine.Object.Instantiate(s.brainConfig);
                walk.stateName = "walk";
                walk.stateType = BrainConfigurationSO.BrainStateType.walk;
                var brain = ScriptableObject.CreateInstance<WalkBrain>();
                brain.brainParameters.vectorActionSize = new[] { 17 };
                walk.brain = brain;
                var end = s.agent.gameObject.AddComponent<EndTransitionAgent>();
                end.brain = brain;
                end.currentBrainData = new BugCrawlerAgentPerBrainData { brainConfig = walk };
                brain.asker = end;

                var lying = s.BuildClip(s.prefabRoot.transform.Find("Clips").gameObject, new Spec { Name = "Lying" });
                lying.bones[0].localPosition = new Vector3(0f, 0.2f, 0f);
                ReferenceClipRig.TurnX(lying.clip, "Root/Hips", 0f, 90f, 1f, 90f);
                foreach (var b in lying.bones) {
                    // the pelvis frame's forward is down
                    lying.clip.SetCurve(b == lying.bones[0] ? "Root/Hips" : "Root/Hips/" + b.name, typeof(ReferenceBodyPartMass),
                        "velocity_comPelvisFrm.z", ReferenceClipRig.Line(0f, 0.5f, 1f, 0.5f));
                }
                s.stages[0].GetComponent<RewardConfigStartPoseChooserClips>().startClips = new[] {
                    new RandomStartPoseChooser.StartClip { clip = lying.sampler, weight = 100f } };
            } });
    }

    static int Touching(RewardScene s) { return s.parts.Count(p => p.GetComponent<GroundContact>().touchingGround); }

    /// <summary>No collision response in the stand-in: the ground stops the fall once the torso rests on it.</summary>
    static void Land(RewardScene s) {
        if (s.hips.GetComponent<GroundContact>().touchingGround) {
            foreach (var p in s.parts) { p.GetComponent<Rigidbody>().velocity = Vector3.zero; }
        }
    }

    /// <summary>Steps until the rewarder stops waiting for the rig to settle. While it waits, fewer than two parts
    /// touch the ground, no reward is given and the cycle clock stands at the start time.</summary>
    static int FallUntilSettled(RewardScene s) {
        var r = s.rewarder;
        int steps = 0;
        while (true) {
            PlayerLoop.Step();
            steps++;
            if (!r.waitForRigReady.isWaitForRigReady) { return steps; }
            Assert.InRange(Touching(s), 0, 1);
            Assert.Equal(0f, s.agent.GetCumulativeReward());
            Assert.Equal(r.randomStartPoseChooser.startTime_01, r.cycleNormalizedTime);
        }
    }

    /// <summary>The step's subtotals are exactly these (name, weight, value), and the step's reward (the cumulative reward
    /// less before, its value before the step) is their weighted sum.</summary>
    static void AssertReward(RewardScene s, float before, params (string name, float weight, float value)[] terms) {
        var r = s.rewarder;
        var rd = r.sourcReferenceClips[r.maxRewardClipIdx].clip.rewardData;
        Assert.Equal(terms.Select(t => t.name).OrderBy(n => n), rd.stepSubtotals.Keys.OrderBy(n => n));
        foreach (var t in terms) {
            Assert.Equal(t.weight, rd.stepSubtotals[t.name].weight, 1e-4);
            Assert.Equal(t.value, rd.stepSubtotals[t.name].value01, 1e-4);
        }
        Assert.Equal(terms.Sum(t => t.weight * t.value), s.agent.GetCumulativeReward() - before, 1e-4);
    }

    [Fact]
    public void TheLyingRigIsRewardedOnceSettledAndTheWalkBrainValuesItsStand() {
        // Phase0 with getup goals, Phase1 with tumbling goals.
        foreach (var strategy in new[] { typeof(RewardStrategyGetupPhase0), typeof(RewardStrategyGetupPhase1) }) {
            PlayerLoop.Clear();
            UnityEngine.Random.InitState(7);
            bool phase0 = strategy == typeof(RewardStrategyGetupPhase0);
            var s = Build(strategy, phase0 ? BugAgentGoals.GoalControllerType.GoalControllerGetupInference : BugAgentGoals.GoalControllerType.GoalControllerTumbling);
            var r = s.rewarder;
            var ph = (RewardStrategyGetupPhase0)s.strategy;
            var end = s.agent.GetComponent<EndTransitionAgent>();
            var standingPose = s.parts.Select(p => (p.transform.position + Vector3.down * 0.05f, p.transform.rotation)).ToArray();

            // The start clip lays the rig 10 cm up: the reward waits until the feet touch (two parts).
            Assert.True(FallUntilSettled(s) > 3);
            Assert.Equal("Lying", r.randomStartPoseChooser.startPoseNonTrainingClip.clip.name);
            Assert.Equal(2, Touching(s));
            var calc = s.agent.currentBrainData.observationCollector.GetIsStandingCalculator();
            var goals = s.agent.currentBrainData.goals.goalController;
            Assert.IsType(phase0 ? typeof(GoalControllerGetup) : typeof(GoalControllerTumbling), goals);

            int frame = 0;
            // Lying on the ground, past Phase0's earliest standing time (0.3 of the cycle).
            for (int i = 0; i < 35; i++) {
                Land(s);
                float before = s.agent.GetCumulativeReward();
                PlayerLoop.Step();
                frame = s.agent.stepTracker.frameCounter;
                Assert.False(calc.GetIsStanding(frame));
                Assert.False(goals.IsCompleted());
                Assert.Equal(0, ph.numFramesStanding);
                Assert.Equal(0, end.bugStepThatIMadeDecision);
                if (i < 5) { continue; }    // the torso lands
                Assert.True(s.agent.data.referenceModelCompare.touchingGroundAboveKnees);
                var rd = r.sourcReferenceClips[r.maxRewardClipIdx].clip.rewardData;
                var a = s.agent.GetAction().vectorActions;
                // The cycle-time proxy's estimate is compared with 0: the getup has not begun while the torso touches.
                float cyc = RewarderGeneral.CalcCycleNormalizedTimeDeltaReward(0f, Mathf.Atan2(a[16], a[15]) / (2f * Mathf.PI) + 0.5f);
                if (phase0) {
                    float c = r.cycleNormalizedTime - Dt / r.cycleDuration[r.maxRewardClipIdx];
                    AssertReward(s, before, ("immitation", 0.9f * (0.75f * c + 0.25f), rd.imitationAgregate),
                        ("noneSpaceFiller", 0.9f * 0.75f * (1f - c), 0f), ("goalCycleNormalizedTime", 0.1f, cyc));
                } else {
                    AssertReward(s, before, ("punishForNotStanding", 1f, -0.1f));
                }
            }
            Assert.True(r.cycleNormalizedTime > ph.time01_beforeStandingAllowed, $"{r.cycleNormalizedTime}");

            // The rig gets up (put standing, feet on the ground): the walk brain is asked what that is worth; the
            // EndTransitionAgent decides on the next step, after the getup agent acted, so its estimate (over
            // maxWalkValueEstimate) is the walk term from the step after that.
            for (int k = 0; k < s.parts.Count; k++) {
                s.parts[k].transform.position = standingPose[k].Item1;
                s.parts[k].transform.rotation = standingPose[k].Item2;
            }
            for (int step = 0; step < 3; step++) {
                float c = r.cycleNormalizedTime, before = s.agent.GetCumulativeReward();
                PlayerLoop.Step();
                frame = s.agent.stepTracker.frameCounter;
                Assert.True(calc.GetIsStanding(frame));
                // tumbling goals hold completion off before 0.45 of the cycle
                Assert.Equal(phase0 || r.cycleNormalizedTime >= 0.45f, goals.IsCompleted());
                Assert.Equal(step + 1, ph.numFramesStanding);
                Assert.Equal(step, end.bugStepThatIMadeDecision);
                var rd = r.sourcReferenceClips[r.maxRewardClipIdx].clip.rewardData;
                var a = s.agent.GetAction().vectorActions;
                float cyc = RewarderGeneral.CalcCycleNormalizedTimeDeltaReward(1f, Mathf.Atan2(a[16], a[15]) / (2f * Mathf.PI) + 0.5f);
                float walkValue = step == 0 ? 1f : step == 1 ? 0f : WalkValue / ph.maxWalkValueEstimate;
                if (phase0) {
                    Assert.Equal("Stand", r.db.MaxRewardClipName);
                    float overFeet = Mathf.Exp(-2f * RewardStrategyGetupPhase0.DistFromFootbox_01(s.agent, frame));
                    AssertReward(s, before, ("immitation", 0.3f * (0.75f * c + 0.25f), rd.imitationAgregate),
                        ("noneSpaceFiller", 0.3f * 0.75f * (1f - c), 0f), ("walkValueEstimate", 0.3f, walkValue),
                        ("comOverFeet", 0.3f, overFeet), ("goalCycleNormalizedTime", 0.1f, cyc));
                    if (step > 1) { Assert.Equal(WalkValue, ph.db_waldValueEstimateRaw); }
                } else {
                    AssertReward(s, before, ("isStanding", 0.35f, 1f), ("punishForNotStanding", 0f, 0f),
                        ("walkValueEstimate", 0.35f, walkValue), ("immitation", 0.2f, rd.imitationAgregate),
                        ("goalCycleNormalizedTime", 0.1f, cyc));
                }
            }
            Assert.Equal(s.agent.GetCumulativeReward(), r.db.ephisodeTotalAccum, 3);
            Assert.False(s.agent.IsDone());
            AssertNoExceptions();
        }
    }

    [Fact]
    public void AGetupThatNeverStandsEndsWhenTheLongestClipHasRunOut() {
        var s = Build(typeof(RewardStrategyGetupPhase0));
        FallUntilSettled(s);
        // The clock runs only once the rig has settled; the stand clip (2 s) is the longest.
        float elapsed = Dt;
        while (true) {
            Land(s);
            PlayerLoop.Step();
            if (s.agent.IsDone()) { break; }
            Assert.False(elapsed > 2f);
            elapsed += Dt;
        }
        Assert.True(elapsed > 2f);
        Assert.Equal("maxDurationAndNotStanding", s.agent.data.dbgReasonForDone);
        Assert.Equal(0, ((RewardStrategyGetupPhase0)s.strategy).numFramesStanding);
        AssertNoExceptions();
    }
}
