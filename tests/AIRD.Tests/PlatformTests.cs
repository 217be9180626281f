using UnityEngine;
using Xunit;

/// <summary>Moving ground platforms stepped on the academy's pre-step frame, and the apparent gravity they give.</summary>
public class PlatformTests : SceneTest {
    /// <summary>Gravity, a BugCrawlerAcademy and the stepper, as the scene holds them before any platform.</summary>
    static void Stage() {
        new GameObject("Gravity").AddComponent<Gravity>();
        new GameObject("Academy").AddComponent<BugCrawlerAcademy>();
        new GameObject("PlatformStepper").AddComponent<RigidBodyPlatformStepper>();
    }

    /// <summary>A platform under a parent at pivot: Rigidbody first, then the platform, fields set before activation.</summary>
    static T Platform<T>(Vector3 pivot, bool kinematic, System.Action<T> setup) where T : Component {
        var parent = new GameObject(typeof(T).Name + "Parent");
        parent.transform.position = pivot;
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.transform.SetParent(parent.transform);
        go.AddComponent<Rigidbody>().isKinematic = kinematic;
        var p = go.AddComponent<T>();
        setup(p);
        go.SetActive(true);
        return p;
    }

    [Fact]
    public void SpinningAndAcceleratingGroundsGiveApparentGravity() {
        Stage();
        var pivot = new Vector3(1f, 0f, 3f);
        var spin = Platform<RotatingRigidBody>(pivot, true, r => r._targAngularVelocity = Vector3.up);
        PlayerLoop.Run(4);
        int frm = RigidBodyPlatformStepper.GetFrame();
        Assert.Equal(4, spin._jerkAndAccelerationTracker.frameStamp.Size);
        var pnt = pivot + new Vector3(2f, 0f, 0f);
        Near(new Vector3(-2f, 0f, 0f), spin.GetAccelerationAtPnt(pnt, frm), 1e-3f);
        Near(new Vector3(2f, -9.81f, 0f), spin.GetApparentGravity(pnt, frm, out _, out _, out _, out _), 1e-3f);

        // A bucking body follows its kinematic target (jointed to it), which shifts by amplitude·sin(2πft)·dt a step;
        // the tester on it reads the acceleration, which lags the target's motion by two steps.
        var target = new GameObject("BuckingTarget").AddComponent<Rigidbody>();
        target.isKinematic = true;
        var buck = Platform<BuckingRigidBody>(Vector3.zero, false, b => {
            b.kenematicTargetBody = target;
            b.gameObject.AddComponent<ConfigurableJoint>();
            b.gameObject.AddComponent<BuckingRigidBodyTester>().pnt = b.transform;
            b.amplitude = 1f;
            b.frequency = 1f;
            b.rockAmplitude = 0f;
        });
        PlayerLoop.Run(6);
        float w = 2f * Mathf.PI, t = buck._time - 2f * Time.fixedDeltaTime;
        Near(target.position, buck.transform.position);
        Near(new Vector3(w * Mathf.Cos(w * t), 0f, 0f), buck.GetComponent<BuckingRigidBodyTester>().db_grndAcc_wld, 1e-2f);

        // A ground accelerating at (2,0,0) under the TestInertialFrame's hips tilts its tray to the apparent up
        // (about 11.5 degrees about -z).
        var ground = Platform<TestHarnessRigidBody>(new Vector3(0f, -0.5f, 0f), true, h => h.acc = new Vector3(2f, 0f, 0f));
        ground.gameObject.layer = BugCrawlerScene.GroundLayer;
        ground.gameObject.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
        Near(new Vector3(-2f, -9.81f, 0f), ground.GetApparentGravity(Vector3.up, frm, out _, out var strength, out _, out _));
        Assert.Equal(new Vector3(-2f, -9.81f, 0f).magnitude, strength, 4);

        var tray = new GameObject("Tray").transform;
        var trayFollow = new GameObject("TrayFollow").transform;
        var dude = new GameObject("Dude");
        dude.transform.position = new Vector3(0f, 1f, 0f);
        var hips = new GameObject("Hips");
        hips.SetActive(false);
        hips.transform.SetParent(dude.transform, false);
        hips.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.2f, 0.4f);
        hips.AddComponent<Rigidbody>().isKinematic = true;
        var hipsPart = hips.AddComponent<MultiBodyBodyPartMass>();
        hipsPart.role = ReferenceBodyPartMass.Role.Pelvis;
        hips.SetActive(true);
        var frame = new GameObject("InertialFrame");
        frame.SetActive(false);
        frame.transform.SetParent(dude.transform, false);
        var test = frame.AddComponent<TestInertialFrame>();
        test.modelDims = ScriptableObject.CreateInstance<ObservationCollectorSO>();
        test.modelDims.observationsData = ScriptableObject.CreateInstance<ObservationsDataSO>();
        test.hips = hipsPart;
        test.tray = tray;
        test.trayFollow = trayFollow;
        test.groundLayers = 1 << BugCrawlerScene.GroundLayer;
        test.castDistance = 1f;
        frame.SetActive(true);
        PlayerLoop.Step();
        Near(Quaternion.AngleAxis(Mathf.Atan2(2f, 9.81f) * Mathf.Rad2Deg, Vector3.back), tray.rotation);
        AssertNoExceptions();
    }

    [Fact]
    public void AFrameSteppedTwiceIsIgnored() {
        Stage();
        // Enabling stamps frame 0; the academy's first step raises frame 0 again, which the platform ignores.
        var fall = Platform<FreefallRigidBody>(Vector3.zero, false, f => { });
        PlayerLoop.Step();
        Assert.Equal(Time.fixedDeltaTime, fall._time, 6);
        Assert.Equal(1, fall._jerkAndAccelerationTracker.frameStamp.Size);
        PlayerLoop.Step();
        Assert.Equal(2 * Time.fixedDeltaTime, fall._time, 6);
        Assert.Equal(new[] { 1, 0 }, fall._jerkAndAccelerationTracker.frameStamp.ToArray());
        AssertNoExceptions();
    }
}
