using System.Collections.Generic;
using System.Linq;
using MLAgents;
using UnityEngine;
using Xunit;
using JumpState = ObservationCollectorJumpImpl.JumpState;

/// <summary>Humanoid jump training (RewarderJump, RewardStrategyJumpPhase0), run by the academy on the reward scene.</summary>
public class RewardJumpTests : SceneTest {
    static readonly string[] JumpObs = { "oneHotJumpPreLaunch", "oneHotJumpAirbourne", "oneHotJumpAboutToLand", "jumpProgress" };

    /// <summary>The reward scene made a jump trainer: a RewarderJump with a Phase0 stage, the brain's collector of type
    /// humanoidJump (its world asset with the jump observations), the jump goal controller, a jump height curve, the
    /// airborne-indicator proxy, jump metadata on every source clip, and an EndTransitionAgent whose walk brain copies
    /// the goals. The one clip starts at its beginning and leaves the ground half-way; the feet's colliders reach the
    /// ground top (y 0), so the rig stands.</summary>
    static RewardScene BuildJumpScene(System.Action<RewardScene> extra = null) {
        return RewardScene.Build(new RewardScene.Options {
            Rewarder = typeof(RewarderJump), Strategies = new[] { typeof(RewardStrategyJumpPhase0) },
            EarlyTermWalk = false, EarlyTermBadPose = true,
            Clips = new[] { new RewardScene.ClipSpec { Name = "JumpFwd", Speed = 1f, SwingDeg = 10f } },
            BeforeActivate = s => {
                foreach (var src in s.rewarder.config.ciriculumStages[0].rewardConfigSourceRefClips.sourcReferenceClips) {
                    src.randomSampleScheme.randomSampleScheme = DoAnimation.RandomSampleScheme.startAtBeginning;
                }
                var cfg = s.brainConfig;
                var collector = cfg.observationsCollector;
                collector.observationCollectorType = ObservationCollectorSO.ObservationsCollectorType.humanoidJump;
                collector.observationsWorld = BugCrawlerScene.ObservationAsset(BugCrawlerScene.WorldObs.Concat(JumpObs));
                collector.observationsData.data.capsuleRadius = 0.15f;
                cfg.goalUpdater.goalControllerTraining = BugAgentGoals.GoalControllerType.GoalControllerLearningRewarderJump;
                cfg.stateName = "jump";
                cfg.stateType = BrainConfigurationSO.BrainStateType.jump;
                cfg.jumpData.isJumpingBrain = true;
                cfg.jumpData.heightVsSpeed = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(3f, 0.6f));
                cfg.extraActionProxies = new[] { new BrainConfigurationSO.ExtraActionProxies {
                    actionType = ExtraActionVector.ActionType.jumpAirbourneIndicator, numVectors = 1 } };
                s.brain.brainParameters.vectorActionSize = new[] { 3 * 5 + 1 };
                foreach (var clip in s.clips) {
                    var meta = clip.sampler.gameObject.AddComponent<RewarderJumpClipMetaData>();
                    meta.useForPreLaunch = meta.useForAirbourne = meta.useForLanding = true;
                    meta.normalizedTimeLeaveGround = 0.5f;
                }
                foreach (var foot in new[] { s.footL, s.footR }) {
                    foot.GetComponent<BoxCollider>().size = new Vector3(0.12f, 0.2f, 0.25f);    // bottom at y 0
                }
                var walkBrain = ScriptableObject.CreateInstance<Brain>();
                walkBrain.name = "WalkValueBrain";
                walkBrain.brainParameters.vectorActionSize = new[] { 3 * 5 };
                var walk = ScriptableObject.CreateInstance<BrainConfigurationSO>();
                walk.name = "WalkValueConfig";
                walk.groundLayers = cfg.groundLayers;
                walk.brain = walkBrain;
                walk.stateName = "walk";
                walk.stateType = BrainConfigurationSO.BrainStateType.walk;
                walk.observationsCollector = ScriptableObject.CreateInstance<ObservationCollectorSO>();
                walk.observationsCollector.observationCollectorType = ObservationCollectorSO.ObservationsCollectorType.humanoidBasic;
                walk.observationsCollector.observationsGoals = collector.observationsGoals;
                walk.observationsCollector.observationsWorld = BugCrawlerScene.ObservationAsset(BugCrawlerScene.WorldObs);
                walk.observationsCollector.observationsPerBodyPart = collector.observationsPerBodyPart;
                walk.observationsCollector.bodyPartsWeDoRaycastsFor = collector.bodyPartsWeDoRaycastsFor;
                walk.observationsCollector.observationsData = collector.observationsData;
                walk.goalUpdater = cfg.goalUpdater;
                walk.poweredRagdollProfiles = cfg.poweredRagdollProfiles;
                var end = s.agent.gameObject.AddComponent<EndTransitionAgent>();
                end.brain = walkBrain;
                end.currentBrainData = new BugCrawlerAgentPerBrainData { brainConfig = walk };
                extra?.Invoke(s);
            } });
    }

    /// <summary>Phase0's reward: the sum of its weighted terms, whose weights the jump state sets (before launch 30% of
    /// the weight on the jump terms, in the air 60%, the rest on a filler worth 0; the launch frame alone scores how
    /// near the reference's take-off time it came).</summary>
    static float AssertPhase0Weights(ReferenceAnimatorSampler.RewardData rd, JumpState state, bool launched) {
        var sub = rd.stepSubtotals;
        float w = state == JumpState.inJumpAirbourne ? 0.6f : 0.3f;
        var expected = launched ? new[] { ("launchedThisFrame", 1f) }
            : state == JumpState.inJumpAirbourne ? new[] { ("goalJumpHeight", 0.45f * w * 0.5f), ("goalJumpSpeed", 0.45f * w * 0.15f),
                ("goalJumpAlign", 0.45f * w * 0.2f), ("goalJumpAngVelo", 0.45f * w * 0.15f), ("imitation", 0.45f * w), ("jumpInd", 0.1f * w),
                ("goalSpaceFiller", 1f - w) }
            : new[] { ("goalJumpHeight", 0.45f * w), ("imitation", 0.45f * w), ("jumpInd", 0.1f * w), ("goalSpaceFiller", 1f - w) };
        Assert.Equal(expected.Select(e => e.Item1), sub.Keys);
        foreach (var (name, weight) in expected) {
            Assert.Equal(weight, sub[name].weight, 5);
        }
        Assert.Equal(0f, sub.TryGetValue("goalSpaceFiller", out var filler) ? filler.value01 : 0f);
        return sub.Values.Sum(v => v.weight * v.value01);
    }

    [Fact]
    public void TheRigLaunchesWhenItRisesOffTheGroundAndIsRewardedByJumpState() {
        var s = BuildJumpScene();
        var rj = (RewarderJump)s.rewarder;
        ObservationCollectorJumpImpl ob = null;
        var rbs = s.parts.Select(p => p.GetComponent<Rigidbody>()).ToArray();
        var states = new List<JumpState>();
        float total = 0f;
        for (int step = 1; step <= 6; step++) {
            if (step == 4) {
                foreach (var rb in rbs) { rb.velocity += new Vector3(0f, 2f, 0f); }    // the whole body rises at 2 m/s
            }
            var hipsAt = s.hips.transform.position;
            float before = s.agent.GetCumulativeReward();
            PlayerLoop.Step();
            ob = rj.observerJump;    // the agent's collector, handed on at its Init
            states.Add(ob.jumpState);
            Assert.Equal(ob.jumpState, rj.dbj.db_jumpState);
            Assert.Equal(step == 5, ob.launchedThisFrame);    // the first step with no foot touching
            var obs = JumpObs.Select(n => ob.observationsWorld.GetObs(n).GetFloatValue(s.agent.stepTracker.frameCounter)).ToArray();
            var rd = rj.sourcReferenceClips[rj.maxRewardClipIdx].clip.rewardData;
            float reward = AssertPhase0Weights(rd, ob.jumpState, ob.launchedThisFrame);
            float indicator = s.agent.GetAction().vectorActions[15];    // the airborne-indicator proxy, after 15 joint actions
            if (ob.jumpState < JumpState.inJumpAirbourne) {
                Assert.Equal(new[] { 1f, 0f, 0f, 0f }, obs);
                Assert.Equal(rd.imitationAgregate, rd.stepSubtotals["imitation"].value01);
                Assert.Equal(indicator < 0f ? Mathf.Clamp01(indicator / -0.25f) : 0f, rd.stepSubtotals["jumpInd"].value01, 5);
            } else {
                float air = ob.projectilePredictor.GetPredictedAirDuration(s.agent.stepTracker.frameCounter);
                Assert.Equal(new[] { 0f, 1f, 0f, Mathf.Clamp01(1f - air / 1.5f) }, obs);
                if (ob.launchedThisFrame) {
                    // Launch: the time, the hips' point, and the ballistic prediction from the COM's velocity.
                    Assert.Equal(2f, ob.db_velY, 3);    // the COM's upward speed, over the 1.3 m/s a launch needs
                    Assert.Equal(Time.fixedTime, ob.jumpStartedTime);
                    Near(hipsAt, ob.launchCOMPoint);
                    float g = Gravity.mag, vy = rbs[0].velocity.y;
                    Assert.Equal(2f * vy / g, ob.predictedHorizontalJumpDurationFromLaunch, 4);
                    Assert.Equal(vy * vy / (2f * g), ob.predictedHorizontalJumpHeightFromLaunch, 4);
                    // The capsule (its foot sphere half a stand height less a radius below the hips) meets the ground
                    // top (y 0) when hipsY - 0.55 + vy t - g t^2 / 2 = 0.15.
                    float c = hipsAt.y - 0.55f - 0.15f, land = (vy + Mathf.Sqrt(vy * vy + 2f * g * c)) / g;
                    Assert.InRange(air, land - 0.01f, land + 0.01f);
                    // The launch is scored by its distance to the clip's take-off (0.5) in the cycle time before it advanced.
                    Assert.Equal(Mathf.Exp(-20f * Mathf.Abs(0.5f - (rj.cycleNormalizedTime - 0.02f))), rd.stepSubtotals["launchedThisFrame"].value01, 4);
                } else {
                    Assert.Equal(indicator > 0f ? Mathf.Clamp01(indicator / 0.25f) : 0f, rd.stepSubtotals["jumpInd"].value01, 5);
                    // Height is scored against the goal the jump goal controller mapped from the clip's speed (1 m/s).
                    float goalHeight = s.brainConfig.jumpData.heightVsSpeed.Evaluate(1f);
                    Assert.Equal(Mathf.Exp(-2f * Mathf.Abs(ob.predictedHorizontalJumpHeightFromLaunch - goalHeight)), rd.stepSubtotals["goalJumpHeight"].value01, 4);
                }
            }
            Assert.Equal(reward, s.agent.GetCumulativeReward() - before, 5);
            total += reward;
            Assert.Equal(total, rj.db.ephisodeTotalAccum, 4);
        }
        Assert.Equal(new[] { JumpState.preLaunchWaitForGrounded, JumpState.preLaunchGrounded, JumpState.preLaunchGrounded,
            JumpState.preLaunchGrounded, JumpState.inJumpAirbourne, JumpState.inJumpAirbourne }, states);
        Assert.Equal("Stage0 (RewardStrategyJumpPhase0)", rj.dbj.dg_rewardScheme);
        Assert.False(s.agent.IsDone());
        AssertNoExceptions();
    }

    [Fact]
    public void AStartInTheAirOverNoGroundIsLoggedAndTakenAsAThousandMetreFall() {
        // The clip starts at its end, past the take-off time, so the episode starts airborne; the ground lies far off.
        var s = BuildJumpScene(extra: sc => {
            sc.ground.transform.position = new Vector3(100f, 0f, 0f);
            foreach (var src in sc.rewarder.config.ciriculumStages[0].rewardConfigSourceRefClips.sourcReferenceClips) {
                src.randomSampleScheme.randomSampleScheme = DoAnimation.RandomSampleScheme.startAtEnd;
            }
        });
        var rj = (RewarderJump)s.rewarder;
        PlayerLoop.Step();
        var ob = rj.observerJump;
        Assert.Contains(log, l => l.type == LogType.Error && l.text == "Raycast should never miss.");
        Assert.Equal(JumpState.inJumpAirbourne, ob.jumpState);
        // From a horizontal velocity, a fall of 1000 m started sqrt(2 * 1000 / g) ago, 1000 m below the hips.
        Assert.Equal(Time.fixedTime - Mathf.Sqrt(2f * 1000f / Gravity.mag), ob.jumpStartedTime, 3);
        Assert.Equal(s.hips.transform.position.y - 1000f, ob.launchCOMPoint.y, 2);
        AssertNoExceptions();
    }
}
