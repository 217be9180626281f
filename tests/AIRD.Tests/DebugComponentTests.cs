using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static BugCrawlerScene;
using Bone = ReferenceClipRig.Bone;

/// <summary>The debug and test components a developer drops into a scene to look at one mechanism, each run from
/// its own start (its messages, or its context menu / OnDrawGizmos called as the editor calls them).
/// ArrowFollowHeading is asserted in StateMachineTests and BuckingRigidBodyTester in PlatformTests.</summary>
public class DebugComponentTests : SceneTest {
    /// <summary>Calls a method as the editor does: a [ContextMenu] item by its name, or a message (OnDrawGizmos).</summary>
    static void Call(object target, string menuOrMessage) {
        var methods = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        var m = methods.FirstOrDefault(x => x.GetCustomAttribute<ContextMenu>()?.menuItem == menuOrMessage)
            ?? methods.First(x => x.Name == menuOrMessage && x.GetParameters().Length == 0);
        m.Invoke(target, null);
    }

    static T Private<T>(object target, string field) {
        return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    static GameObject Ground(float topY = 0f) {
        var ground = new GameObject("Ground");
        ground.layer = GroundLayer;
        ground.transform.position = new Vector3(0f, topY - 0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        return ground;
    }

    /// <summary>A physics rig of one body part per bone (same names, placed at x 5, jointed to the parent bone's
    /// part), that bone's twin: the first two the torso, the rest one leg, the Foot-role parts its feet.</summary>
    static MapMultiBodyBaseToRefModel PhysicsRig(Bone[] bones) {
        var rig = new GameObject("PhysRig");
        rig.SetActive(false);
        var parts = new List<MultiBodyBodyPartMass>();
        foreach (var b in bones) {
            b.twin = Part(parts, rig.transform, b.name, new Vector3(5f, b.localPosition.y, 0f), new Vector3(0.2f, 0.2f, 0.2f),
                b.parent < 0 ? null : parts[b.parent], b.role);
        }
        Rig(rig, parts, new[] { LegMotor(parts.Skip(2).ToArray()) }, new BugLegMotor[0],
            parts.Where(p => p.role == ReferenceBodyPartMass.Role.Foot).ToArray());
        rig.SetActive(true);
        return rig.GetComponent<MapMultiBodyBaseToRefModel>();
    }

    [Fact]
    public void AnimatorMoverPosesTheFirstFrameAtFrameTenAndStopsTheAnimator() {
        var clip = new AnimationClip { name = "FallIntoForwardRoll" };
        ReferenceClipRig.TurnX(clip, "", 0f, 30f, 1f, 120f);
        var go = new GameObject("Mover");
        go.SetActive(false);
        go.transform.position = new Vector3(1f, 2f, 3f);
        var anim = go.AddComponent<Animator>();
        anim.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { clip } };
        var mover = go.AddComponent<AnimatorMover>();
        go.SetActive(true);

        PlayerLoop.Run(9);
        Assert.True(anim.enabled);
        Near(ReferenceClipRig.TurnXAt(0f, 30f, 1f, 120f, 9 * 0.02f), go.transform.localRotation);
        PlayerLoop.Run(3);
        // Frame 10 resets the transform, samples the clip at time 0 and disables the Animator, so the pose holds;
        // the NormalizedTime parameter goes on rising a fixed step per FixedUpdate from frame 10 on.
        Assert.True(Logged("Starting to Play"));
        Assert.False(anim.enabled);
        var first = ReferenceClipRig.TurnXAt(0f, 30f, 1f, 120f, 0f);
        Near(first, go.transform.localRotation);
        Near(Vector3.zero, go.transform.position);
        Assert.Equal(3 * 0.02f, mover.normalizedTime, 5);
        Assert.Equal(mover.normalizedTime, anim.GetFloat("NormalizedTime"));
        Call(mover, "print quat");
        Assert.Equal(first.ToString("f5"), log.Last().text);
        AssertNoExceptions();
    }

    [Fact]
    public void PendulumControlDrawsTheTiltForItsAcceleration() {
        var pendulum = new GameObject("Pendulum").AddComponent<PendulumControl>();
        pendulum.gravity = 9.81f;
        pendulum.desiredAcceleration = new Vector3(9.81f, 0f, 0f);
        Gizmos.rays.Clear();
        Call(pendulum, "OnDrawGizmos");
        Assert.Equal(new[] { Color.white, Color.blue }, Gizmos.rays.Select(r => r.color));
        Near(Vector3.up, Gizmos.rays[0].direction);
        // atan(a/g) = 45 degrees toward x.
        Near(new Vector3(Mathf.Sqrt(0.5f), Mathf.Sqrt(0.5f), 0f), Gizmos.rays[1].direction);
        // No gravity: upright.
        pendulum.gravity = 0f;
        Call(pendulum, "OnDrawGizmos");
        Near(Vector3.up, Gizmos.rays[3].direction);
    }

    [Fact]
    public void ProjectileCapsuleTestLandsOnGroundAndFliesOnWithout() {
        new GameObject("Gravity").AddComponent<Gravity>();
        var ground = Ground(-3f);
        var capsule = new GameObject("Capsule").AddComponent<ProjectileCapsule>();
        capsule.myLayerMask = 1 << GroundLayer;

        Call(capsule, "Do Test");
        var p = Private<ProjectileCapsulePredictor>(capsule, "predictor");
        Assert.Equal(ProjectileCapsulePredictor.ReasonForCastEnd.hit, p.reasonForCastEnd);
        Assert.True(p.centers.Count >= 4);
        // Seeded: 11.5 m/s at 66 degrees along x. The capsule (grown to a ball of radius 1) lands when its centre
        // comes down to radius above the ground top: vy t - g t^2 / 2 = -3 + r.
        float el = capsule.elevationAngle_deg * Mathf.Deg2Rad, vx = capsule.initialVelocity * Mathf.Cos(el);
        float vy = capsule.initialVelocity * Mathf.Sin(el), g = 9.81f, r = p.capsule.radius;
        float t = (vy + Mathf.Sqrt(vy * vy + 2f * g * (3f - r))) / g;
        Assert.Equal(t, p.GetPredictedAirDuration(1), 2);
        Near(new Vector3(vx * t, -3f, 0f), p.GetGroundHitPoint(1), 0.05f);

        ground.SetActive(false);
        Random.InitState(7);
        Call(capsule, "Do Test");
        p = Private<ProjectileCapsulePredictor>(capsule, "predictor");
        Assert.True(p.centers.Count >= 4);
        Assert.Equal(ProjectileCapsulePredictor.ReasonForCastEnd.noHit, p.reasonForCastEnd);
        Assert.Equal(float.MaxValue, p.GetPredictedAirDuration(1));
        AssertNoExceptions();
    }

    [Fact]
    public void TestArmPhysicsControllerTunesSolverIterationsAndKeepsJointStartRotations() {
        var arm = new GameObject("Arm");
        arm.SetActive(false);
        var upper = new GameObject("Upper").AddComponent<Rigidbody>();
        var lower = new GameObject("Lower");
        lower.transform.localRotation = Quaternion.Euler(20f, 0f, 0f);
        var test = arm.AddComponent<TestArmPhysicsController>();
        test.bodies = new[] { upper, lower.AddComponent<Rigidbody>() };
        var joint = lower.AddComponent<ConfigurableJoint>();
        test.joints = new[] { joint, null };
        arm.SetActive(true);
        PlayerLoop.Step();
        foreach (var rb in test.bodies) {
            Assert.Equal((20, 10), (rb.solverIterations, rb.solverVelocityIterations));
        }
        Assert.Equal(new[] { Quaternion.Euler(20f, 0f, 0f), default }, Private<Quaternion[]>(test, "rotationOnStart"));
        AssertNoExceptions();
    }

    [Fact]
    public void VisualizeEffectorObsFollowsTheAgentsBaseFrame() {
        // The bug stands at (2,0,3) turned 90 degrees: its base frame is the ground point under the hips, facing them.
        var s = BugCrawlerScene.Build(beforeActivate: (sc, bug) => {
            bug.transform.position = new Vector3(2f, 0f, 3f);
            bug.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        });
        var vis = new GameObject("VisualizeEffectorObs").AddComponent<VisualizeEffectorObs>();
        vis.agent = s.agent;
        for (int i = 0; i < 3; i++) {
            PlayerLoop.Step();
            int frm = s.agent.stepTracker.frameCounter;
            var baseFrm = s.agent.currentBrainData.baseFrm;
            Assert.Equal(baseFrm.GetBaseFramePivot_wld(frm), vis.transform.position);
            Assert.Equal(baseFrm.GetBaseFrame2WldRot(frm), vis.transform.rotation);
        }
        var hips = s.hips.transform.position;
        Near(new Vector3(hips.x, 0f, hips.z), vis.transform.position);
        Near(Quaternion.Euler(0f, 90f, 0f), vis.transform.rotation, 1f);
        AssertNoExceptions();
    }

    [Fact]
    public void VisualizeVelocityLogsTheSinPosersAngularVelocityBesideTheSamplers() {
        Ground();
        var bones = new[] {
            new Bone { name = "Hips", localPosition = new Vector3(0, 1, 0), role = ReferenceBodyPartMass.Role.Pelvis },
            new Bone { name = "Thigh", parent = 0, localPosition = new Vector3(0, -0.5f, 0) },
            new Bone { name = "Foot", parent = 1, localPosition = new Vector3(0, -0.4f, 0), role = ReferenceBodyPartMass.Role.Foot },
        };
        var r = ReferenceClipRig.Build("SinRig", null, bones, new AnimationClip(), null, ReferenceClipRig.Backend.None, PhysicsRig(bones),
            DoAnimation.AnimPoserType.TestSinPoser);
        var vis = new GameObject("VisualizeVelocity").AddComponent<VisualizeVelocity>();
        vis.refSamp = r.sampler;
        vis.groundLayers = 1 << GroundLayer;
        PlayerLoop.Run(50);
        Assert.True(Logged("Advance OneFrame was made private. unmake it to use this."));

        // At t (50 steps, 1 s) each bone below the pelvis swings at cos(t)*pi/4 rad/s about x, added down the chain;
        // the sampler reads the bones' animated fields, which this poser leaves at zero.
        log.Clear();
        Call(vis, "Do Sample");
        float t = r.doAnimation.rawWorldTime, w = Mathf.Cos(t) * (Mathf.PI * 0.25f);
        Assert.Equal(1f, t, 4);
        var zero = Vector3.zero.ToString("f5");
        Assert.Equal(new[] { 0f, w, w + w }.Select(x => $"poser {new Vector3(x, 0f, 0f).ToString("f5")} refSamp {zero}"),
            log.Select(l => l.text));
        AssertNoExceptions();
    }

    [Fact]
    public void TestPoseMatchingSetsUpTheRigThenPosesItAsTheReferenceAndMovesTheMarkerAtTheRootVelocity() {
        Ground();
        var bones = new[] {
            new Bone { name = "Hips", localPosition = new Vector3(0, 1, 0), role = ReferenceBodyPartMass.Role.Pelvis },
            new Bone { name = "Chest", parent = 0, localPosition = new Vector3(0, 0.4f, 0), role = ReferenceBodyPartMass.Role.Torso },
            new Bone { name = "Foot", parent = 0, localPosition = new Vector3(0, -0.8f, 0), role = ReferenceBodyPartMass.Role.Foot },
        };
        var physRig = PhysicsRig(bones);
        var clip = new AnimationClip { name = "Walk" };
        ReferenceClipRig.TurnX(clip, ReferenceClipRig.PathOf(bones, 2), 0f, 0f, 1f, 90f);
        // Root velocity along z rising from 1 to 3 over the 1 s clip.
        var rootMotion = ReferenceClipRig.RootMotion(0f, 1f, vz: ReferenceClipRig.Line(0f, 1f, 1f, 3f));
        var r = ReferenceClipRig.Build("Ref", null, bones, clip, rootMotion, ReferenceClipRig.Backend.Animation, physRig, doAnimate: false);
        var test = new GameObject("TestPoseMatching").AddComponent<TestPoseMatching>();
        test.groundLayers = 1 << GroundLayer;
        test.poseTime = 0.25f;
        test.animRig = r.sampler;
        test.physRig = physRig;

        // Start: the rig's init without brain data, then SetUpBodyParts gives each torso part and leg joint, in rig
        // order, its body part record (its joint index, Rigidbody and joint) with a ground contact on the ground layers.
        PlayerLoop.Step();
        AssertNoExceptions();
        var records = physRig.GetComponent<BugJointDriveController>().bodyPartsList;
        Assert.Equal(physRig.bodyPartMasses, records.Select(bp => bp.rb.GetComponent<MultiBodyBodyPartMass>()));
        for (int i = 0; i < 3; i++) {
            var part = physRig.bodyPartMasses[i];
            Assert.Same(records[i], part.myBodyPart);
            Assert.Equal(i, records[i].jointIndex);
            Assert.Equal(part.GetComponent<ConfigurableJoint>(), records[i].joint);
            Assert.Same(part.GetComponent<MLAgents.GroundContact>(), records[i].groundContact);
        }

        Call(test, "Pose Ref Rig");
        for (int i = 0; i < 3; i++) {
            Near(r.bones[i].position, physRig.bodyPartMasses[i].transform.position);
            Near(r.bones[i].rotation, physRig.bodyPartMasses[i].transform.rotation);
        }
        Near(ReferenceClipRig.TurnXAt(0f, 0f, 1f, 90f, 0.25f), r.bones[2].localRotation);
        var pelvis = r.bones[0].position;
        Near(pelvis, test.rootMotionVeloCheckPos);

        // The marker moves at the clip's mean root velocity, sampled at 0.1..0.8 s: 1 + 2 * 0.45 = 1.9 along z.
        PlayerLoop.Run(5);
        Near(new Vector3(0f, 0f, 1.9f), test.rootMotionVelo);
        Near(pelvis + 5 * 0.02f * new Vector3(0f, 0f, 1.9f), test.rootMotionVeloCheckPos);
        AssertNoExceptions();
    }
}
