using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>The humanoid's pose-plan mixer (GPlanMixerHumanoidComplex) on the walk brain at inference.</summary>
public class PlanMixerTests : SceneTest {
    /// <summary>A masked joint: the mixer's fixed slerp drive, no target velocity, the plan's local rotation as
    /// target (in joint space: the inverse of it, the rest pose being aligned with the parent).</summary>
    static void AssertMasked(MultiBodyBodyPartMass part, Quaternion local) {
        var joint = part.GetComponent<ConfigurableJoint>();
        Assert.Equal((2000f, 20f, 1800f), (joint.slerpDrive.positionSpring, joint.slerpDrive.positionDamper, joint.slerpDrive.maximumForce));
        Near(Vector3.zero, joint.targetAngularVelocity);
        Near(Quaternion.Inverse(local), joint.targetRotation, 0.5f);
    }

    /// <summary>The brain's drive of parts[i]: its slice (axis, angle, strength) of the last action.</summary>
    static void AssertBrainDrive(HumanoidScene s, int i) {
        var a = s.agent.GetAction().vectorActions;
        int c = (i - 1) * 5;
        var axis = new Vector3(a[c], a[c + 1], a[c + 2]).normalized;
        var rot = QuaternionUtils.ConvertToSmallestPathAroundSphere(
            Quaternion.AngleAxis(s.parts[i].maxRotationLimit_deg * (a[c + 3] * .5f + .5f), axis));
        var joint = s.parts[i].GetComponent<ConfigurableJoint>();
        Near(rot, joint.targetRotation);
        Assert.Equal((a[c + 4] * .5f + .5f) * 1000f, joint.slerpDrive.positionSpring, 3);
    }

    [Fact]
    public void LookHoldsTheHeadAndTuckPosesTheBodyFromTheAnimationRig() {
        var s = HumanoidScene.Build(fiveBrains: false);
        var pivot = s.animController.charactorBasePivot;
        PlayerLoop.Step();

        // The first decision step: Look takes the head layer, the brain drives the other joints, and the
        // character's base pivot sits at the base frame (ground under the hips, facing the hips' forward).
        Assert.True(Logged("0 ACTIVATE GPlanLook Brain state was upright walk, run, idle. "));
        AssertMasked(s.head, Quaternion.identity);
        for (int i = 2; i < s.parts.Count; i++) {
            AssertBrainDrive(s, i);
        }
        Near(HumanoidScene.Place, pivot.position);
        Near(HumanoidScene.Facing, pivot.rotation);

        // Held F presses tuck (from frame 10: a released button waits 10 frames from frame -1): the plan plays
        // "tuck" on layer 1; the animator takes the pose after the step, and the next step reads it into every
        // non-pelvis joint. The head stays Look's: its IK pass comes after the animation pass.
        PlayerLoop.Run(9);
        Input.SetKey(KeyCode.F, true);
        PlayerLoop.Step();
        Assert.True(Logged("10 ACTIVATE GPlanActionTuck  Tuck button was pressed. "));
        var animator = s.animController.animator;
        Assert.Equal("tuck", animator.GetCurrentAnimatorClipInfo(1)[0].clip.name);
        Assert.Equal(1f, animator.GetLayerWeight(1));
        PlayerLoop.Step();
        AssertMasked(s.head, Quaternion.identity);
        foreach (var part in new[] { s.thighL, s.footL, s.thighR, s.footR }) {
            var path = s.animBones.First(b => b.Value == s.limbMap.limbMappings[s.parts.IndexOf(part)].animBone).Key;
            AssertMasked(part, Quaternion.Euler(HumanoidScene.TuckEulerX[path], 0f, 0f));
        }

        // Released, the plan leaves and the brain drives the body again.
        Input.SetKey(KeyCode.F, false);
        PlayerLoop.Step();
        Assert.True(Logged("12 DEACTIVATE GPlanActionTuck  Tuck button was unpressed."));
        for (int i = 2; i < s.parts.Count; i++) {
            AssertBrainDrive(s, i);
        }
        AssertNoExceptions();
    }

    [Fact]
    public void APlanThatStaysFirstOnItsLayerIsNotActivatedAgain() {
        HumanoidScene.Build(fiveBrains: false);
        PlayerLoop.Run(10);
        Input.SetKey(KeyCode.F, true);
        PlayerLoop.Run(3);
        Assert.Single(log, l => l.text.Contains(" ACTIVATE GPlanLook"));
        Assert.Single(log, l => l.text.Contains(" ACTIVATE GPlanActionTuck"));
        AssertNoExceptions();
    }
}
