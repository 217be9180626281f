using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The rod-leg bug crawler under the academy: the master steps first, then one RodLegAgent per leg.</summary>
public class RodLegCrawlerTests : SceneTest {
    static Vector3 V(System.Collections.Generic.IList<float> a, int i) { return new Vector3(a[i], a[i + 1], a[i + 2]); }

    [Fact]
    public void MasterAndLegsObserveActAndAreRewardedUntilMaxStep() {
        var s = RodLegScene.Build(maxSteps: 6);
        var master = s.master;
        var strategy = s.strategy;
        var hips = master.data.bugController.hips.transform;
        var chest = master.data.bugController.torsoBodyParts[1].transform;
        PlayerLoop.Step();
        Assert.Equal(4, master.targetsForLegs.Length);
        Assert.Equal(new[] { 0, 1, 2, 3 }, s.legs.Select(l => l.legIdx));
        Assert.True(Logged("Created Reward Strategy Rewarder (RewardStrategyBugRodLegs)"));
        float before = master.GetCumulativeReward();
        PlayerLoop.Step();

        for (int step = 2; step <= 4; step++) {
            // The master's actions, 6 per leg (force xyz, torque xyz), land in targetsForLegs.
            var a = master.GetAction().vectorActions;
            Assert.Equal(24, a.Length);
            var force = Vector3.zero;
            var torque = Vector3.zero;
            var com = (hips.position + chest.position) / 2f;
            for (int i = 0; i < 4; i++) {
                Near(V(a, 6 * i), master.targetsForLegs[i].forceRawNNOutput_baseFrm);
                Near(V(a, 6 * i + 3), master.targetsForLegs[i].torqueRawNNOutput_baseFrm);
                force += V(a, 6 * i) * 1000f;
                torque += V(a, 6 * i + 3) * 10000f + Vector3.Cross(s.rigController.legControllers[i].rootPivot.position - com, V(a, 6 * i) * 1000f);
            }

            // Each leg: 15 floats per body part (rod, tip), in the pivot's frame; only the tip touches the ground.
            for (int i = 0; i < 4; i++) {
                var obs = s.legs[i].GetVectorObservations();
                Assert.Equal(15 * 2, obs.Count);
                Assert.Equal(0f, obs[0]);
                Assert.Equal(1f, obs[15]); // contact is seen from the step after GroundContact.Init
                Near(new Vector3(i < 2 ? -0.2f : 0.2f, -(RodLegScene.HipsHeight - RodLegScene.TipHeight), 0f), V(obs, 22));
                Assert.Equal(0f, s.legs[i].GetCumulativeReward());
            }

            // On flat ground the normal from the tips' ground hits is up; their centroid is under the hips.
            Near(Vector3.up, s.rigController.db_norm);
            Near(new Vector3(hips.position.x, 0f, hips.position.z), s.rigController.db_groundHitCentroid);

            // The step reward is the product of the strategy's five terms, each in (0, 1].
            var terms = new[] { strategy.db_rewardVelo_01, strategy.db_rewardFacing_01, strategy.db_rewardHeight_01,
                strategy.db_rewardForce_01, strategy.db_rewardTorque_01 };
            Assert.All(terms, t => Assert.InRange(t, 1e-6f, 1f));
            Assert.Equal(terms.Aggregate(1f, (p, t) => p * t), master.GetCumulativeReward() - before, 5);
            // Height above the tips' neutral centroid; force and torque summed from the targets (torque: Σ r×F per leg).
            Assert.Equal(RodLegScene.HipsHeight - RodLegScene.TipHeight, strategy.db_physRigHeight, 4);
            Near(force, strategy.db_NNoutForce, 1e-2f);
            Near(torque, strategy.db_NNoutTorque, 0.1f);
            before = master.GetCumulativeReward();
            PlayerLoop.Step();
        }

        // The rewarder set the agent's maxStep; once the steps since reset pass it the rewarder ends the episode
        // with its reason, and the next step starts a new one.
        Assert.Equal(6, master.agentParameters.maxStep);
        int steps = 5;
        while (!master.IsDone()) {
            PlayerLoop.Step();
            steps++;
        }
        Assert.Equal(6 + 2, steps);
        Assert.Equal("Max steps reached 6", master.data.dbgReasonForDone);
        PlayerLoop.Step();
        Assert.Equal(0, master.stepTracker.stepsSinceAgentReset);
        // The reset cleared the cumulative reward: it holds this step's reward alone.
        Assert.Equal(new[] { strategy.db_rewardVelo_01, strategy.db_rewardFacing_01, strategy.db_rewardHeight_01,
            strategy.db_rewardForce_01, strategy.db_rewardTorque_01 }.Aggregate(1f, (p, t) => p * t), master.GetCumulativeReward(), 5);
        Assert.True(Logged("TODO calculate and apply reward."));
        AssertNoExceptions();
    }

    [Fact]
    public void LegObservationMissingFromItsAssetIsLoggedAndTheRunGoesOn() {
        var s = RodLegScene.Build();
        var perPart = s.legBrainConfig.observationsCollector.observationsPerBodyPart;
        perPart.obs = perPart.obs.Where(o => o.name != "motorStrength").ToArray();
        PlayerLoop.Run(3);
        Assert.True(Logged("Observations Asset didn't contain key: motorStrength"));
        Assert.All(s.legs, l => Assert.Equal(14 * 2, l.GetVectorObservations().Count));
        Assert.Equal(3, s.master.data.dbg_AgentActionCount);
        AssertNoExceptions();
    }
}
