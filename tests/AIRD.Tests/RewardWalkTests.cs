using System.Linq;
using MLAgents;
using UnityEngine;
using Xunit;
using Spec = RewardScene.ClipSpec;

/// <summary>The walk and walk-idle imitation rewards, run by the academy on the reward scene.</summary>
public class RewardWalkTests : SceneTest {
    const float Dt = 0.02f;

    /// <summary>At an agent reset the physics rig takes the start clip's pose at its start time (feet turned as the
    /// clip's curves say, relative to the hips), its velocity (the clip's pelvis-frame velocity, in the world) and
    /// stands on the ground pivot the clip was placed on.</summary>
    static void AssertRigPosedFromStartClip(RewardScene s) {
        var chooser = s.rewarder.randomStartPoseChooser;
        int c = s.clips.FindIndex(k => k.sampler == chooser.randomStartPoseClip.clip);
        var spec = s.clipSpecs[c];
        float t = chooser.startTime_01 * spec.Duration;
        var hips = s.hips.transform;
        Near(ReferenceClipRig.TurnXAt(0f, -spec.SwingDeg, spec.Duration, spec.SwingDeg, t), Quaternion.Inverse(hips.rotation) * s.footL.transform.rotation, 0.05f);
        Near(ReferenceClipRig.TurnXAt(0f, spec.SwingDeg, spec.Duration, -spec.SwingDeg, t), Quaternion.Inverse(hips.rotation) * s.footR.transform.rotation, 0.05f);
        foreach (var part in s.parts) {
            Near(hips.TransformDirection(new Vector3(0, 0, spec.Speed)), part.GetComponent<Rigidbody>().velocity, 1e-3f);
        }
        Assert.Equal(0.8f, hips.position.y, 3);
    }

    [Fact]
    public void WalkRewardIsTheProductOfItsSubtotalsAndTheEpisodeEndsWithTheClip() {
        // The idle clip weighs 0, so goals and start pose come from the walk clip; it is not cyclic, so the episode
        // ends when the clip runs out.
        var s = RewardScene.Build(new RewardScene.Options { IsCyclic = false, Clips = new[] {
            new Spec { Name = "WalkFwd", Speed = 1f, SwingDeg = 20f }, new Spec { Name = "Idle", Duration = 2f, Weight = 0f } } });
        var r = s.rewarder;
        var constants = r.config.ciriculumStages[0].poseRewardConstants.GetConstSet();
        float total = 0f, cycleTime = 0f;
        int steps = 0;
        do {
            float before = s.agent.GetCumulativeReward();
            PlayerLoop.Step();
            steps++;
            if (steps == 1) {
                AssertRigPosedFromStartClip(s);
                cycleTime = r.randomStartPoseChooser.startTime_01;
                Assert.Equal(0, r.maxRewardClipIdx);
            }
            var rd = r.sourcReferenceClips[r.maxRewardClipIdx].clip.rewardData;
            var sub = rd.stepSubtotals;
            Assert.Equal(new[] { "immitation", "goalVelocity", "goalHeading", "goalNotUseMagicForce", "goalCycleNormalizedTime" }, sub.Keys);
            Assert.Equal(rd.imitationAgregate, sub["immitation"].value01);
            Assert.Equal(constants.wgtPose * rd.poseReward01 + constants.wgtVel * rd.velReward01
                + constants.wgtEndEffector * rd.effectorReward01 + constants.wgtCOM * rd.comReward01, rd.imitationAgregate, 5);
            Assert.Equal(rd.speedReward * rd.veloHeadingReward, sub["goalVelocity"].value01);
            Assert.Equal(rd.facingReward, sub["goalHeading"].value01);
            Assert.Equal(1f, sub["goalNotUseMagicForce"].value01);    // no magic-force proxies, so no use
            // The cycle-time proxy reads the two actions after the 15 joint actions as an angle, compared on the
            // circle with the rewarder's cycle time before it advances.
            var a = s.agent.GetAction().vectorActions;
            float nnCycleTime = Mathf.Atan2(a[16], a[15]) / (2f * Mathf.PI) + 0.5f;
            Assert.Equal(Mathf.Exp(-10f * Mathf.Abs(Mathf.DeltaAngle(cycleTime * 360f, nnCycleTime * 360f)) / 360f),
                sub["goalCycleNormalizedTime"].value01, 4);
            float reward = (0.6f * sub["immitation"].value01 + 0.4f) * sub["goalHeading"].value01 * sub["goalVelocity"].value01
                * (0.15f * sub["goalNotUseMagicForce"].value01 + 0.85f) * 0.85f + 0.15f * sub["goalCycleNormalizedTime"].value01;
            Assert.InRange(reward, 0f, 1f);
            // the end of the clip adds the rewarder's bonus (5)
            Assert.Equal(reward + (s.agent.IsDone() ? 5f : 0f), s.agent.GetCumulativeReward() - before, 4);
            total += reward;
            Assert.Equal(total, r.db.ephisodeTotalAccum, 3);
            cycleTime = Mathf.Min(1f, cycleTime + Dt / r.cycleDuration[r.maxRewardClipIdx]);
            Assert.Equal(cycleTime, r.cycleNormalizedTime, 4);
        } while (!s.agent.IsDone());
        Assert.True(steps > 20 && total > 0.6f * steps, $"{steps} steps, total {total}");    // the rig walks as the goal asks
        Assert.Equal("NormalizedTime reached 1==duration", s.agent.data.dbgReasonForDone);

        // Past the episode end the next one starts from the same start conditions.
        PlayerLoop.Step();
        Assert.Equal(0, s.agent.stepTracker.stepsSinceAgentReset);
        AssertRigPosedFromStartClip(s);
        Assert.Equal(total, r.db.lastEphisodeTotalAccum, 3);
        Assert.Equal("NormalizedTime reached 1==duration", r.db.ReasonForDoneLast);
        Assert.Equal(r.randomStartPoseChooser.startTime_01 + Dt, r.cycleNormalizedTime, 4);
        AssertNoExceptions();
    }

    [Fact]
    public void AfterCleanWalkingTheChestOnTheGroundEndsTheEpisodeWithinAThirdOfASecond() {
        var s = RewardScene.Build(new RewardScene.Options());
        PlayerLoop.Run(60);
        Assert.False(s.agent.IsDone(), s.agent.data.dbgReasonForDone);
        // The chest touches the ground from here on (its contact is left as set: no ground layers to test).
        var chest = s.chest.GetComponent<GroundContact>();
        chest.Init(s.agent, 0);
        chest.touchingGround = true;
        int steps = 0;
        do {
            PlayerLoop.Step();
            steps++;
        } while (!s.agent.IsDone() && steps < 100);
        Assert.Equal("A body part mass other than the feet was touching the ground.", s.agent.data.dbgReasonForDone);
        Assert.Equal(16, steps);    // the timer passes 0.3 s on the 16th step of contact
        AssertNoExceptions();
    }

    [Fact]
    public void WalkIdleRewardsImitationTimesBalanceAndEndsWhenTheComLeavesTheFeet() {
        var s = RewardScene.Build(new RewardScene.Options { Strategies = new[] { typeof(RewardStrategyWalkIdle) }, EarlyTermWalk = false });
        var r = s.rewarder;
        var idle = (RewardStrategyWalkIdle)s.strategy;
        float total = 0f;
        int steps = 0;
        do {
            float cycleTime = r.cycleNormalizedTime, before = s.agent.GetCumulativeReward();
            PlayerLoop.Step();
            steps++;
            if (steps == 1) {
                AssertRigPosedFromStartClip(s);
                cycleTime = r.randomStartPoseChooser.startTime_01;
                // The upper body drifts forward off the feet.
                foreach (var part in new[] { s.hips, s.chest }) {
                    part.GetComponent<Rigidbody>().velocity += s.hips.transform.forward;
                }
            }
            var rd = r.sourcReferenceClips[r.maxRewardClipIdx].clip.rewardData;
            float reward = rd.imitationAgregate * Mathf.Exp(-2f * idle.db_dist / idle.db_rad);
            Assert.InRange(reward, 0f, 1f);
            Assert.Equal(reward, s.agent.GetCumulativeReward() - before, 5);
            total += reward;
            Assert.Equal(total, s.agent.GetCumulativeReward(), 3);
            // HuntForBestPose moves the cycle time a quarter of the way to the best-matching time, then it advances.
            cycleTime = Mathf.Lerp(cycleTime, idle.huntForBestPose.db_maxCycleNormalizedTime, 0.25f) + Dt / r.cycleDuration[r.maxRewardClipIdx];
            Assert.Equal(cycleTime > 1f ? cycleTime - 1f : cycleTime, r.cycleNormalizedTime, 4);
        } while (!s.agent.IsDone());
        Assert.True(idle.db_dist > idle.db_rad && steps < 40, $"{steps} steps, dist {idle.db_dist} rad {idle.db_rad}");
        Assert.Equal("Done because COM is outside foot box.", s.agent.data.dbgReasonForDone);

        PlayerLoop.Step();
        Assert.Equal(0, s.agent.stepTracker.stepsSinceAgentReset);
        AssertRigPosedFromStartClip(s);
        AssertNoExceptions();
    }

    [Fact]
    public void ClipsThatAnimateOnTheirOwnOrHoldAnUntwinnedBoneAreStillScored() {
        // An animating clip is initialized by its own Start, before the rewarder's Init; a bone with no physics twin
        // gets no COM helper and stays out of the clip's centre of mass.
        var s = RewardScene.Build(new RewardScene.Options { BeforeActivate = sc => {
            foreach (var c in sc.clips) {
                c.doAnimation.doAnimate = true;
                var extra = new GameObject("Untwinned").AddComponent<ReferenceBodyPartMass>();
                extra.transform.SetParent(c.bones[0], false);
                c.sampler.bodyPartMasses = c.sampler.bodyPartMasses.Append(extra).ToArray();
            }
        } });
        PlayerLoop.Run(3);
        var sampler = s.rewarder.sourcReferenceClips[s.rewarder.maxRewardClipIdx].clip;
        Assert.Equal(s.agent.stepTracker.frameCounter, sampler.frameCalculateImitationRewardWasCalled);
        Assert.InRange(sampler.rewardData.imitationAgregate, 0.01f, 1f);
        AssertNoExceptions();
    }

    [Fact]
    public void AClipOverNoGroundIsLoggedAndTheRunGoesOn() {
        var clips = RewardScene.DefaultClips();
        foreach (var c in clips) {
            c.Offset = new Vector3(100f, 0f, 0f);    // the clips stand off the 40 m ground
        }
        var s = RewardScene.Build(new RewardScene.Options { Clips = clips });
        PlayerLoop.Run(9);
        float before = s.agent.GetCumulativeReward();
        PlayerLoop.Step();
        // The goal clip's ground pivot is searched below its pelvis: the miss is logged, the pivot falls back to the origin.
        Assert.Contains(log, l => l.type == LogType.Error && l.text.StartsWith(" Could not find ground ") && l.text.Contains("Holder  layers: "));
        Assert.Equal(10, s.agent.data.dbg_AgentActionCount);
        Assert.InRange(s.agent.GetCumulativeReward() - before, 0f, 1f);
        AssertNoExceptions();
    }
}
