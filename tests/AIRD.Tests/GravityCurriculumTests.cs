using MLAgents;
using UnityEngine;
using Xunit;

/// <summary>The gravity curriculum: GravityChanger on the academy's pre-step frame, and Ball3DAcademy's "gravity".</summary>
public class GravityCurriculumTests : SceneTest {
    static GravityChanger Changer(params GravityChanger.GravityChangeData[] stages) {
        var go = new GameObject("GravityChanger");
        go.SetActive(false);
        var changer = go.AddComponent<GravityChanger>();
        changer.ciriculumStages = stages;
        go.SetActive(true);
        return changer;
    }

    static void GravityIs(float y) {
        Assert.Equal(new Vector3(0f, y, 0f), Physics.gravity);
        Assert.Equal(Physics.gravity, Gravity.gravity);
        Assert.Equal(-y, Gravity.mag, 5);
    }

    [Fact]
    public void StageGravityIsAppliedThenRampsToADrawnValue() {
        new GameObject("Gravity").AddComponent<Gravity>();
        var academy = new GameObject("Academy").AddComponent<BugCrawlerAcademy>();
        academy.resetParameters["ciriculum_level"] = 1;
        var stage = new GravityChanger.GravityChangeData {
            currentGravity = 8f, minGravity = 6f, maxGravity = 14f, numTicksBetweenChanges = 2, changeDurationInTicks = 4 };
        var changer = Changer(new GravityChanger.GravityChangeData { currentGravity = 3f }, stage);

        // Step 1 applies stage 1; the stage holds until its count passes numTicksBetweenChanges (3 steps).
        PlayerLoop.Run(3);
        GravityIs(-8f);
        // Step 4 draws the new value (Gaussian about the range's middle, sigma half the range, clamped to it) and takes
        // the first of the even increments.
        PlayerLoop.Step();
        float drawn = changer.newGravity;
        Random.InitState(7);
        Assert.Equal(Mathf.Clamp(GaussianDistribution.generateGaussianNoise(10f, 4f, out _), 6f, 14f), drawn);
        Assert.InRange(drawn, 6f, 14f);
        float inc = (drawn - 8f) / 4;
        GravityIs(-(8f + inc));
        // After changeDurationInTicks increments it is at the drawn value; the ramp ends snapped to it.
        PlayerLoop.Run(3);
        Assert.Equal(-drawn, Physics.gravity.y, 4);
        PlayerLoop.Run(2);
        GravityIs(-drawn);
        Assert.Equal(drawn, stage.currentGravity);
        AssertNoExceptions();
    }

    [Fact]
    public void Ball3DAcademySetsGravityAndTheChangerNeedsABugCrawlerAcademy() {
        new GameObject("Gravity").AddComponent<Gravity>();
        var go = new GameObject("Academy");
        go.SetActive(false);
        go.AddComponent<Ball3DAcademy>().resetParameters["gravity"] = 5f;
        go.SetActive(true);
        var changer = Changer(new GravityChanger.GravityChangeData { currentGravity = 20f });
        Assert.True(Logged("GravityChanger could not find Academy in the scene. Will not change gravity"));

        PlayerLoop.Run(3);
        Assert.Equal(new Vector3(0f, -5f, 0f), Physics.gravity);
        Assert.Equal(0, changer.frameCnt);
        AssertNoExceptions();
    }
}
