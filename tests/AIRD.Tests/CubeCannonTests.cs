using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The cube cannon shooting at the episode scene's bug crawler while "t" is held.</summary>
public class CubeCannonTests : SceneTest {
    /// <summary>A cannon at (3,0,-4) turned 30° about y, its cube prefab (Rigidbody + CubeCannonBall) kept out of the scene.</summary>
    static CubeCannon Cannon() {
        var prefab = new GameObject("Cube");
        PlayerLoop.MakePrefab(prefab);
        prefab.AddComponent<Rigidbody>().useGravity = false;
        prefab.AddComponent<CubeCannonBall>();
        var go = new GameObject("Cannon");
        go.transform.position = new Vector3(3, 0, -4);
        go.transform.rotation = Quaternion.Euler(0, 30, 0);
        var cannon = go.AddComponent<CubeCannon>();
        cannon.cubePrefab = prefab;
        return cannon;
    }

    static CubeCannonBall[] Balls() { return Object.FindObjectsOfType<CubeCannonBall>(); }

    [Fact]
    public void HoldingTShootsOneCubePerCooldownAtTheHeadAndEachGoesAfterFiveSeconds() {
        var s = BugCrawlerScene.Build();
        var cannon = Cannon();
        var t = cannon.transform;
        var spawn = t.position + t.forward + t.up + t.right;
        var head = s.agent.data.bugController.GetHead().transform;

        // A shot when Time.time - last shot > timeBetweenShots (the first counted from 0): frames 18 and 36 of 50.
        int expected = 0;
        float last = 0f;
        for (int f = 1; f <= 50; f++) {
            if (f * Time.fixedDeltaTime - last > cannon.timeBetweenShots) { expected++; last = f * Time.fixedDeltaTime; }
        }
        Assert.Equal(2, expected);

        Input.SetKey("t", true);
        int shots = 0;
        for (int f = 1; f <= 50; f++) {
            PlayerLoop.Step();
            var balls = Balls();
            if (balls.Length > shots) {
                shots++;
                var rb = balls.Last().GetComponent<Rigidbody>();
                Near(spawn, rb.transform.position);
                Near(30f * (head.position + 0.5f * Vector3.up - spawn).normalized, rb.velocity);
            }
        }
        Input.SetKey("t", false);
        Assert.Equal(expected, shots);
        Assert.Equal(expected, Balls().Length);

        // Each cube destroys itself 5 s after its Start (frames 19 and 37): alive at 5 s, gone by 6 s.
        PlayerLoop.Run(200);
        Assert.Equal(expected, Balls().Length);
        PlayerLoop.Run(50);
        Assert.Empty(Balls());
        Assert.True(cannon.cubePrefab);
        AssertNoExceptions();
    }

    [Fact]
    public void NoShotWhileTIsUp() {
        BugCrawlerScene.Build();
        Cannon();
        PlayerLoop.Run(50);
        Assert.Empty(Balls());
        Input.SetKey("t", true);
        PlayerLoop.Step();
        Input.SetKey("t", false);
        PlayerLoop.Run(20);
        Assert.Single(Balls());
        AssertNoExceptions();
    }
}
