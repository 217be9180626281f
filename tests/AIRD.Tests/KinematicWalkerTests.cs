using System.Linq;
using UnityEngine;
using Xunit;
using StepState = BugRodLegsKinematicWalkerLeg.StepState;

/// <summary>
/// A six-legged kinematic rod-leg walker as its scene would hold it: a torso at height 2 with three leg pivots a
/// side (front to back, 3 apart), each pointing at its rest foot 2.5 out and 0.5 above a ground box on the
/// "Ground" layer; rods and feet beside the torso, a base frame at the foot centroid; the physics twin (its rod
/// legs' GiantBugRodLegController and the ground layers) is an inactive rig, so only the fields are read.
/// </summary>
public class KinematicWalkerScene {
    public BugRodLegsKinematicWalker walker;
    public ReferenceBodyPartMass torso;
    public BugRodLegsKinematicWalkerLeg[] left, right;

    public static KinematicWalkerScene Build(float groundFrontZ = 20f, float footBounds = 0.25f) {
        var s = new KinematicWalkerScene();
        var ground = new GameObject("Ground");
        ground.layer = BugCrawlerScene.GroundLayer;
        ground.transform.position = new Vector3(0f, -0.5f, (groundFrontZ - 20f) / 2f);
        ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, groundFrontZ + 20f);

        var twinRig = new GameObject("PhysicsTwin");
        twinRig.SetActive(false);
        var twinMap = twinRig.AddComponent<MapMultiBodyBaseToRefModel>();
        twinMap.groundLayers = 1 << BugCrawlerScene.GroundLayer;

        var root = new GameObject("KinematicBug");
        root.SetActive(false);
        s.walker = root.AddComponent<BugRodLegsKinematicWalker>();
        s.torso = Child(root.transform, "Torso", new Vector3(0f, 2f, 0f)).AddComponent<ReferenceBodyPartMass>();
        var baseFrame = Child(root.transform, "BaseFrame", new Vector3(0f, 0.5f, 0f)).transform;

        s.left = new BugRodLegsKinematicWalkerLeg[3];
        s.right = new BugRodLegsKinematicWalkerLeg[3];
        for (int side = 0; side < 2; side++) {
            float x = side == 0 ? -1f : 1f;
            for (int i = 0; i < 3; i++) {
                float z = 3f - 3f * i;
                string name = (side == 0 ? "L" : "R") + i;
                var pivot = Child(s.torso.transform, name + "_pivot", new Vector3(0.5f * x, 2f, z)).transform;
                var footPos = new Vector3(3f * x, 0.5f, z);
                pivot.rotation = Quaternion.LookRotation(footPos - pivot.position, Vector3.up);

                var twinRod = Child(twinRig.transform, name + "_twinRod", Vector3.zero);
                var rodTwin = twinRod.AddComponent<MultiBodyBodyPartMass>();
                twinRod.AddComponent<GiantBugRodLegController>();
                var footTwin = Child(twinRig.transform, name + "_twinFoot", Vector3.zero).AddComponent<MultiBodyBodyPartMass>();
                footTwin.myColliderBoundsMaxDimension = footBounds; // as the menu "CalcColliderBoundsMinDimensionAndCenter" leaves it

                var rod = Child(root.transform, name, (pivot.position + footPos) / 2f);
                Child(rod.transform, name + "_mesh", rod.transform.position).AddComponent<MeshRenderer>();
                var rodPart = rod.AddComponent<ReferenceBodyPartMass>();
                rodPart.twin = rodTwin;
                var foot = Child(root.transform, name + "_foot", footPos).AddComponent<ReferenceBodyPartMass>();
                foot.twin = footTwin;
                var leg = rod.AddComponent<BugRodLegsKinematicWalkerLeg>();
                leg.rootPivot = pivot;
                leg.legSegments = new[] { rodPart, foot };
                (side == 0 ? s.left : s.right)[i] = leg;
            }
        }
        // As the menu "Setup Wire up Kinematic And Physics rigs" leaves them: the lower index is the forward neighbour.
        foreach (var side in new[] { s.left, s.right }) {
            for (int i = 0; i < 3; i++) {
                side[i].neighbourForward = i > 0 ? side[i - 1] : null;
                side[i].neighbourReverse = i < 2 ? side[i + 1] : null;
            }
        }

        var w = s.walker;
        w.torsoBodyParts = new[] { s.torso };
        w.leftLegs = s.left;
        w.rightLegs = s.right;
        w.legs = s.left.Concat(s.right).ToArray();
        w.baseFrame = baseFrame;
        w.physicsRigBodyTwin = twinMap;
        w.stepShapeX = new AnimationCurve();
        w.stepShapeX.AddKey(0f, 0f);
        w.stepShapeX.AddKey(1f, 1f);
        w.stepShapeY = new AnimationCurve();
        w.stepShapeY.AddKey(0f, 0f);
        w.stepShapeY.AddKey(0.5f, 1f);
        w.stepShapeY.AddKey(1f, 0f);
        w.comVelocity_baseFrm = new Vector3(0f, 0f, 1f);
        w.doFixedUpdate = true;
        root.SetActive(true);
        return s;
    }

    static GameObject Child(Transform parent, string name, Vector3 position) {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.position = position;
        return go;
    }
}

/// <summary>The kinematic rod-leg walker from its start: Awake, then FixedUpdate while doFixedUpdate, keys W and S.</summary>
public class KinematicWalkerTests : SceneTest {
    // Awake: the expected stride is the mean arc a foot sweeps at maxYaw (45 degrees) at its rest reach (2.5 out, 1.5 down).
    static readonly float Stride = 45f * Mathf.Deg2Rad * Mathf.Sqrt(2.5f * 2.5f + 1.5f * 1.5f);

    [Fact]
    public void SixLeggedWalkerStepsForwardAndStretchesItsRods() {
        var s = KinematicWalkerScene.Build();
        var w = s.walker;
        var legs = w.legs;
        var rest = legs.Select(l => l.GetFoot().transform.position).ToArray();
        Assert.Equal(Stride, w.expectedStepMaxLength, 4);

        PlayerLoop.Step();
        // Every grounded foot aims one stride ahead (all feet move at v, the fastest): the sphere cast's ground
        // point lifted by footThickness.
        for (int i = 0; i < legs.Length; i++) {
            Near(rest[i] + new Vector3(0f, 0f, Stride), legs[i].stepEndPos_wld);
            Near(legs[i].raycastStepEnd.point + new Vector3(0f, 0.5f, 0f), legs[i].stepEndPos_wld);
        }
        var first = legs.Where(l => l.stepState == StepState.inStep).ToArray();
        Assert.NotEmpty(first);
        Assert.DoesNotContain(first, l => first.Contains(l.neighbourForward) || first.Contains(l.neighbourReverse));
        // A stride lasts stepLength / max(|v|, minStepSpeed, 2|fastest foot|) = Stride / 3 s.
        int landing = 1 + Mathf.CeilToInt(Stride / 3f / Time.fixedDeltaTime);

        var strides = new int[legs.Length];
        for (int step = 2; step <= 200; step++) {
            var wasStepping = legs.Select(l => l.stepState == StepState.inStep).ToArray();
            var starts = legs.Select(l => l.stepStartPos_wld).ToArray();
            var ends = legs.Select(l => l.stepEndPos_wld).ToArray();
            var groundPoints = legs.Select(l => l.raycastStepEnd.point).ToArray();
            PlayerLoop.Step();
            Assert.True(legs.Count(l => l.stepState == StepState.inStep) <= 3);
            for (int i = 0; i < legs.Length; i++) {
                var leg = legs[i];
                // A foot that just landed lies ahead of its rest point, so it scores half its reach (< 1): not lifted again.
                Assert.False(leg.lastStepEndTime == Time.fixedTime && leg.stepState == StepState.inStep, leg.name + " lifted as it landed");
                if (!wasStepping[i] || leg.stepState != StepState.grounded) { continue; }
                var foot = leg.GetFoot().transform.position;
                Near(ends[i], foot);
                Near(groundPoints[i] + new Vector3(0f, 0.5f, 0f), foot);
                Assert.True(foot.z > starts[i].z + 1f, $"{leg.name} stepped from {starts[i]} to {foot}");
                Assert.Equal(Time.fixedTime, leg.lastStepEndTime);
                if (first.Contains(leg) && strides[i] == 0) { Assert.Equal(landing, step); }
                strides[i]++;
            }
        }
        Assert.All(strides, n => Assert.True(n >= 1));

        // The base frame follows the feet forward; the torso stands 1.5 (its height in Awake) above it, facing along the feet.
        var bf = w.baseFrame.position;
        Assert.True(bf.z > Stride, "base frame at " + bf);
        Near(new Vector3(0f, 0.5f, bf.z), bf);
        Near(bf + new Vector3(0f, 1.5f, 0f), s.torso.transform.position);
        Near(Quaternion.identity, s.torso.transform.rotation);
        // Each rod spans pivot to foot: centred, pointing at the foot, its mesh scaled to half the length.
        foreach (var leg in legs) {
            Vector3 pivot = leg.rootPivot.position, foot = leg.GetFoot().transform.position;
            var rod = leg.legSegments[0].transform;
            Near((pivot + foot) / 2f, rod.position);
            Near((foot - pivot).normalized, rod.forward);
            Assert.Equal((foot - pivot).magnitude / 2f, rod.GetComponentInChildren<MeshRenderer>().transform.localScale.y, 4);
        }

        // W speeds up by 0.1 a step along the current direction, S slows down.
        Input.SetKey(KeyCode.W, true);
        PlayerLoop.Run(3);
        Near(new Vector3(0f, 0f, 1.3f), w.comVelocity_baseFrm);
        Input.SetKey(KeyCode.W, false);
        Input.SetKey(KeyCode.S, true);
        PlayerLoop.Step();
        Near(new Vector3(0f, 0f, 1.2f), w.comVelocity_baseFrm);
        AssertNoExceptions();
        Assert.DoesNotContain(log, l => l.type == LogType.Error);
    }

    [Fact]
    public void StepTargetsOverNoGroundOrBesideUnmeasuredFeetAreLogged() {
        // The ground ends at z = 4, one past the front feet; the twin feet were never measured (bounds -1).
        var s = KinematicWalkerScene.Build(groundFrontZ: 4f, footBounds: -1f);
        PlayerLoop.Step();
        AssertNoExceptions();
        // The front legs' sphere casts towards a stride ahead meet no ground: logged, and the air target is kept.
        Assert.Equal(2, log.Count(l => l.text == "FOOT target didn't hit ground."));
        foreach (var leg in new[] { s.left[0], s.right[0] }) {
            Assert.Null(leg.raycastStepEnd.collider);
            Near(leg.GetFoot().transform.position + new Vector3(0f, 0f, Stride), leg.stepEndPos_wld);
        }
        // With no foot size, 2 is used: the middle foot stops 2 short of the front foot on its path.
        Assert.Contains(log, l => l.text == "Bad foot collider bounds max dir.");
        Near(new Vector3(-3f, 0.5f, 1f), s.left[1].stepEndPos_wld);
    }
}
