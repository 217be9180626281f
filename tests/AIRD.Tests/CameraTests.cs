using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The cameras: SmoothFollow, MouseOrbitImproved, and the agent's DownCamera in the episode scene.</summary>
public class CameraTests : SceneTest {
    static Transform Target(Vector3 pos, float yaw) {
        var t = new GameObject("Target").transform;
        t.position = pos;
        t.rotation = Quaternion.Euler(0, yaw, 0);
        return t;
    }

    [Fact]
    public void SmoothFollowHoldsDistanceAndDampsHeightAndYaw() {
        var target = Target(new Vector3(1, 2, 3), 90);
        var cam = new GameObject("Cam").AddComponent<SmoothFollow>();
        cam.target = target;
        PlayerLoop.Run(50);

        // Each frame closes heightDamping*dt (0.04) of the height gap and rotationDamping*dt (0.06) of the yaw gap.
        float h = 7f - 7f * (float)System.Math.Pow(0.96, 50), yaw = 90f - 90f * (float)System.Math.Pow(0.94, 50);
        var back = Quaternion.Euler(0, yaw, 0) * Vector3.forward * 10f;
        Near(new Vector3(1 - back.x, h, 3 - back.z), cam.transform.position, 1e-3f);
        Near((target.position - cam.transform.position).normalized, cam.transform.forward, 1e-3f);
        AssertNoExceptions();
    }

    [Fact]
    public void MouseOrbitTurnsByTheMouseAndStopsShortOfAnOccluder() {
        var T = new Vector3(1, 1, 1);
        var orbit = new GameObject("Cam").AddComponent<MouseOrbitImproved>();
        orbit.target = Target(T, 0);
        Input.SetAxis("Mouse X", 1f);
        PlayerLoop.Step();
        Input.SetAxis("Mouse X", 0f);
        // Mouse X 1 turns by xSpeed * distance * 0.02 = 12°; the camera sits distance 5 behind the target.
        var rot = Quaternion.Euler(0, 12, 0);
        Near(rot, orbit.transform.rotation);
        Near(T + rot * new Vector3(0, 0, -5), orbit.transform.position);

        // A wall 1.9..2.1 behind the target: the line from the target meets it at 1.9/cos12°, and the camera moves to
        // that distance, in front of the wall, and stays there.
        var wall = new GameObject("Wall");
        wall.transform.position = T + new Vector3(0, 0, -2);
        wall.AddComponent<BoxCollider>().size = new Vector3(10, 10, 0.2f);
        float hit = 1.9f / Mathf.Cos(12f * Mathf.Deg2Rad);
        PlayerLoop.Step();
        Assert.Equal(hit, orbit.distance, 4);
        PlayerLoop.Run(2);
        Assert.Equal(hit, orbit.distance, 4);
        Near(T + rot * new Vector3(0, 0, -hit), orbit.transform.position);
        AssertNoExceptions();
    }

    /// <summary>The episode scene with a DownCamera child on the bug, added before the rig is activated (the agent
    /// finds it in its Awake): BugCrawlerScene.Build's steps, with the camera added before bug.SetActive(true).</summary>
    static (BugCrawlerScene s, DownCamera cam) DownCameraScene(bool camDisabled) {
        DownCamera cam = null;
        var s = BugCrawlerScene.Build(beforeActivate: (scene, bug) => {
            var camGo = new GameObject("DownCamera");
            camGo.transform.SetParent(bug.transform);
            camGo.AddComponent<Camera>();
            cam = camGo.AddComponent<DownCamera>();
            cam.camDisabled = camDisabled;
            cam.groundLayers = 1 << BugCrawlerScene.GroundLayer;
            cam.footLayers = 1 << BugCrawlerScene.BodyLayer;
        });
        return (s, cam);
    }

    [Fact]
    public void DownCameraSitsAboveTheHipsAlongGravityAndRendersTwoPasses() {
        var (s, cam) = DownCameraScene(false);
        var hips = s.hips.transform.position;
        PlayerLoop.Step();

        // The hips (0.6 above the base-frame pivot on the ground) are below maxLegLength (0.9), so the camera is lifted
        // against gravity to 0.9 above the pivot; it looks down with the base frame's forward (+z) as its up.
        float legLength = s.collector.observationsData.data.maxLegLength;
        Near(new Vector3(hips.x, legLength, hips.z), cam.transform.position);
        Near(Vector3.down, cam.transform.forward);
        Near(Vector3.forward, cam.transform.up);
        var c = cam.GetComponent<Camera>();
        Assert.Equal(2, c.renderCount);
        Assert.False(c.enabled);
        Assert.Equal(DepthTextureMode.Depth, c.depthTextureMode);
        Assert.Equal(CameraClearFlags.Nothing, c.clearFlags);
        Assert.Equal((int)cam.footLayers, c.cullingMask);
        PlayerLoop.Step();
        Assert.Equal(4, c.renderCount);
        AssertNoExceptions();
    }

    [Fact]
    public void DisabledDownCameraDeactivatesItselfAndIsNotRendered() {
        var (s, cam) = DownCameraScene(true);
        PlayerLoop.Run(2);
        Assert.False(cam.gameObject.activeSelf);
        Assert.Equal(0, cam.GetComponent<Camera>().renderCount);
        Assert.Equal(2, s.agent.data.dbg_CollectObservationsCount);
        AssertNoExceptions();
    }
}
