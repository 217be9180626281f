using System.Linq;
using UnityEngine;
using Xunit;
using Option = RandomGround.GroundOption;

/// <summary>The random ground curriculum: RandomGround's picks on the academy's resets, each curriculum stage's
/// GroundConfig applied by the rewarder, on the reward scene.</summary>
public class RandomGroundTests : SceneTest {
    /// <summary>The reward scene with two more ground boxes beside its "Ground" (A) under "Grounds": the RandomGround
    /// lists A, B, C (weight 1 each); stage i's GroundConfig lists the meshes of grounds[i] with those weights and
    /// maxTilt_deg tilts[i].</summary>
    static RewardScene Build(float[][] weights, float[] tilts, bool extraMeshInStage0 = false) {
        return RewardScene.Build(new RewardScene.Options {
            Strategies = weights.Select(w => typeof(RewardStrategyWalk)).ToArray(),
            BeforeActivate = s => {
                var meshes = new[] { s.ground, Box(s, "GroundB"), Box(s, "GroundC") };
                var listed = extraMeshInStage0 ? meshes.Take(2) : meshes;
                s.randomGround.settings.grounds = listed.Select(m => new Option { groundMesh = m }).ToArray();
                for (int i = 0; i < weights.Length; i++) {
                    var data = s.rewarder.config.ciriculumStages[i].groundConfig.config;
                    data.maxTilt_deg = tilts[i];
                    data.grounds = meshes.Select((m, k) => new Option { groundMesh = m, weight = weights[i][k] }).ToArray();
                }
            } });
    }

    static GameObject Box(RewardScene s, string name) {
        var go = new GameObject(name);
        go.transform.SetParent(s.ground.transform.parent, false);
        go.layer = BugCrawlerScene.GroundLayer;
        var box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(40, 1, 40);
        box.center = new Vector3(0, -0.5f, 0);
        return go;
    }

    /// <summary>Asserts the chosen board is the only active one, and its pose (and the walls') is a side tilt times a
    /// forward tilt, each within ±maxTilt, times a heading about up; returns the tilt of its up from vertical.</summary>
    static float AssertPick(RewardScene s, float maxTilt) {
        var rg = s.randomGround;
        Assert.Equal(new[] { rg.currentGround.gameObject }, rg.settings.grounds.Select(g => g.groundMesh).Where(m => m.activeSelf));
        var rot = rg.currentGround.localRotation;
        Near(rot, rg.walls.localRotation);
        var n = rot * Vector3.up;
        float forward = Mathf.Asin(n.z) * Mathf.Rad2Deg, side = Mathf.Atan2(-n.x, n.y) * Mathf.Rad2Deg;
        Assert.InRange(forward, -maxTilt - 1e-3f, maxTilt + 1e-3f);
        Assert.InRange(side, -maxTilt - 1e-3f, maxTilt + 1e-3f);
        var heading = Quaternion.Inverse(Quaternion.Euler(0f, 0f, side) * Quaternion.Euler(forward, 0f, 0f)) * rot;
        Near(Vector3.up, heading * Vector3.up, 1e-3f);
        float tilt = Vector3.Angle(n, Vector3.up);
        Assert.Equal(tilt, rg.dbgTiltFromVertical, 2);
        return tilt;
    }

    [Fact]
    public void EachResetPicksOneBoardByWeightAndTheNextStageAppliesItsGroundConfig() {
        var s = Build(new[] { new[] { 1f, 3f, 0f }, new[] { 0f, 0f, 1f } }, new[] { 10f, 2f });
        var stages = s.rewarder.config.ciriculumStages;
        var meshes = stages[0].groundConfig.config.grounds.Select(g => g.groundMesh).ToList();
        var counts = new int[3];
        float maxTilt = 0f;
        const int Resets = 200;
        for (int i = 0; i < Resets; i++) {
            if (i > 0) { s.academy.ForceReset(); }
            PlayerLoop.Step();
            Assert.Same(stages[0].groundConfig.config, s.randomGround.settings);
            maxTilt = Mathf.Max(maxTilt, AssertPick(s, 10f));
            counts[meshes.IndexOf(s.randomGround.currentGround.gameObject)]++;
        }
        Assert.Equal(0, counts[2]);
        Assert.InRange(counts[1] / (float)Resets, 0.65f, 0.85f);    // weight 3 of 4
        Assert.InRange(maxTilt, 7f, Mathf.Acos(Mathf.Cos(10f * Mathf.Deg2Rad) * Mathf.Cos(10f * Mathf.Deg2Rad)) * Mathf.Rad2Deg + 1e-3f);

        // The trainer moves to lesson 1: the next reset applies stage 1's ground settings (only C, tilts within 2°).
        s.academy.resetParameters["ciriculum_level"] = 1;
        s.academy.resetParameters["steps"] = 0;
        for (int i = 0; i < 5; i++) {
            s.academy.ForceReset();
            PlayerLoop.Step();
            Assert.Equal(1, s.agent.ciriculumLearningPhase);
            Assert.Same(stages[1].groundConfig.config, s.randomGround.settings);
            Assert.Same(meshes[2], s.randomGround.currentGround.gameObject);
            AssertPick(s, 2f);
        }
        // With C disabled no board has weight, and the first enabled one, A, is picked.
        stages[1].groundConfig.config.grounds[2].enabled = false;
        s.academy.ForceReset();
        PlayerLoop.Step();
        Assert.Same(meshes[0], s.randomGround.currentGround.gameObject);
        Assert.False(Logged("Sets not equal."));
        AssertNoExceptions();
    }

    [Fact]
    public void AStageMeshTheRandomGroundLacksIsLoggedAndAllZeroWeightsPickTheFirstBoard() {
        // Stage 0 lists GroundC, which the RandomGround does not; every weight is 0, so no interval holds the draw.
        var s = Build(new[] { new[] { 0f, 0f, 0f } }, new[] { 0f }, extraMeshInStage0: true);
        for (int i = 0; i < 5; i++) {
            if (i > 0) { s.academy.ForceReset(); }
            PlayerLoop.Step();
            Assert.Same(s.ground, s.randomGround.currentGround.gameObject);
            Assert.Equal(0f, AssertPick(s, 0f), 2);
        }
        Assert.Single(log, l => l.text == "Sets not equal.GroundC (UnityEngine.GameObject)");
        AssertNoExceptions();
    }
}
