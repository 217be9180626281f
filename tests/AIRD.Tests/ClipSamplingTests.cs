using UnityEngine;
using Xunit;
using Bone = ReferenceClipRig.Bone;

/// <summary>Sampling a reference clip on a reference rig through DoAnimation, per poser backend.</summary>
public class ClipSamplingTests : SceneTest {
    static readonly Bone[] Bones = {
        new Bone { name = "Hips", localPosition = new Vector3(0, 1, 0), role = ReferenceBodyPartMass.Role.Pelvis },
        new Bone { name = "Leg", parent = 0, localPosition = new Vector3(0, -0.5f, 0), role = ReferenceBodyPartMass.Role.Leg1FromFoot },
    };
    static readonly string LegPath = ReferenceClipRig.PathOf(Bones, 1);
    static readonly string HipsPath = ReferenceClipRig.PathOf(Bones, 0);

    /// <summary>A one-second cycle: the leg turns 0 to 90 degrees about x, the hips bob, the root slides 0 to 2 along z.
    /// Root motion: 2 along z per cycle, velocity z from 1 to 3.</summary>
    static ReferenceClipRig Build(ReferenceClipRig.Backend backend, bool doAnimate = true,
        DoAnimation.AnimPoserType poser = DoAnimation.AnimPoserType.FromAnimation, Transform parent = null) {
        var clip = new AnimationClip { name = "Walk" };
        ReferenceClipRig.TurnX(clip, LegPath, 0f, 0f, 1f, 90f);
        clip.SetCurve(HipsPath, typeof(Transform), "m_LocalPosition.y", ReferenceClipRig.Line(0f, 1f, 0.5f, 1.2f, 1f, 1f));
        clip.SetCurve("Root", typeof(Transform), "m_LocalPosition.z", ReferenceClipRig.Line(0f, 0f, 1f, 2f));
        var rootMotion = ReferenceClipRig.RootMotion(0f, 1f, tz: ReferenceClipRig.Line(0f, 0f, 1f, 2f),
            vz: ReferenceClipRig.Line(0f, 1f, 1f, 3f));
        var physicsModel = new GameObject("PhysicsModel").AddComponent<MapMultiBodyBaseToRefModel>();
        return ReferenceClipRig.Build("RefClip", parent, Bones, clip, rootMotion, backend, physicsModel, poser, doAnimate);
    }

    static void AssertPosedAtCycleTime(ReferenceClipRig r, float t) {
        Near(ReferenceClipRig.TurnXAt(0f, 0f, 1f, 90f, t), r.bones[1].localRotation);
        Assert.Equal(ReferenceClipRig.Line(0f, 1f, 0.5f, 1.2f, 1f, 1f).Evaluate(t), r.bones[0].localPosition.y, 4);
    }

    [Fact]
    public void AnimationBackendPosesBonesStacksRootMotionCyclesAndReadsVelocityCurves() {
        var r = Build(ReferenceClipRig.Backend.Animation);
        PlayerLoop.Run(75);

        // 75 fixed steps of 0.02 s: one whole cycle and half of the next.
        Assert.Equal(1.5f, r.doAnimation.rawWorldTime, 4);
        Assert.Equal(0.5f, r.doAnimation.phase, 3);
        AssertPosedAtCycleTime(r, 0.5f);
        // The root stands at its start plus one cycle's translation (2) plus the in-cycle offset Tz(0.5) = 1.
        Near(new Vector3(0, 0, 3f), r.root.localPosition, 1e-3f);
        Near(new Vector3(0, 0, 2f), r.sampler.velocity_baseFrm, 1e-3f);
        Assert.False(r.go.GetComponent<Animation>().enabled);
        AssertNoExceptions();
    }

    [Fact]
    public void AnimatorBackendPlaysTheControllersClipAtTheCycleTime() {
        var r = Build(ReferenceClipRig.Backend.Animator);
        PlayerLoop.Run(75);

        Assert.Equal(0.5f, r.doAnimation.phase, 3);
        AssertPosedAtCycleTime(r, 0.5f);
        // The Animator backend plays the clip's own root curve (in-cycle only) and reads no root-motion curves.
        Assert.Equal(1f, r.root.localPosition.z, 3);
        Assert.Equal(Vector3.zero, r.sampler.velocity_baseFrm);
        Assert.Equal(1f, r.sampler.timeRemapper.duration);
        Assert.False(r.go.GetComponent<Animator>().enabled);
        AssertNoExceptions();
    }

    [Fact]
    public void SinAndRodLegPosersPoseFromTheirOwnRules() {
        var sin = Build(ReferenceClipRig.Backend.None, poser: DoAnimation.AnimPoserType.TestSinPoser);
        var turned = new GameObject("Turned").transform;
        turned.rotation = Quaternion.Euler(0, 30, 0);
        var rod = Build(ReferenceClipRig.Backend.None, poser: DoAnimation.AnimPoserType.KinematicBugRodLegWalker, parent: turned);
        PlayerLoop.Run(50);

        // The sin poser turns every bone but the first by sin(t)*45 degrees about x; its cycle is 2*pi s.
        Assert.Equal(2f * Mathf.PI, sin.sampler.timeRemapper.duration, 4);
        Near(Quaternion.AngleAxis(Mathf.Sin(1f) * 45f, Vector3.right), sin.bones[1].localRotation);
        Assert.Equal(1f / (2f * Mathf.PI), sin.doAnimation.phase, 4);

        // The rod-leg poser holds the root at the sampler's start rotation, with no velocity, over a 10 s cycle.
        Near(Quaternion.Euler(0, 30, 0), rod.root.localRotation);
        Assert.Equal(0.1f, rod.doAnimation.phase, 4);
        Assert.Equal(Vector3.zero, rod.sampler.velocity_baseFrm);
        AssertNoExceptions();
    }

    [Fact]
    public void NormalizedTimeAboveOneWrapsIntoTheCycle() {
        var r = Build(ReferenceClipRig.Backend.Animation, doAnimate: false);
        PlayerLoop.Step();
        r.sampler.Init(null);

        r.doAnimation.PoseNormalizedTime(1.25f, 1);
        AssertPosedAtCycleTime(r, 0.25f);
        Near(new Vector3(0, 0, 1.5f), r.sampler.velocity_baseFrm, 1e-3f);
        Assert.Equal(1.25f, r.doAnimation.rawWorldTime, 4);
        Assert.Equal(0.25f, r.doAnimation.phase, 4);
        AssertNoExceptions();
    }
}
