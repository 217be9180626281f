using System;
using System.Collections.Generic;
using System.Linq;
using MLAgents;
using UnityEngine;
using static BugCrawlerScene;
using Bone = ReferenceClipRig.Bone;

/// <summary>
/// The training scene of an imitation-rewarded humanoid-ish agent, built as Unity's scene loading would leave it
/// (the bug crawler scene's way, extended): a BugCrawlerAcademy, one Gravity, a camera, and under a
/// TrainingPrefabRoot (everything built inactive, its fields set, then activated):
/// - "Grounds": a RandomGround over one ground box on the "Ground" layer (top at y 0), with a walls child;
/// - "Humanoid": the agent, a rig of Hips (pelvis), Chest and two Feet (end effectors, FootRewardInfo) with a
///   BugCrawlerAgent (one walk brain, not broadcast, so trained: GoalControllerLearningRewarder) and, for
///   RewardStrategyWalk, a WaitToStartAgent (its one start brain shares the walk brain's config, so nothing waits);
/// - "Rewarder": a RewarderGeneral or subclass (plus CustomEarlyTerm_Walk / CustomEarlyTerminateIfBadPose if asked)
///   whose curriculum stages sit on its children "Stage0".. (each: strategy, RewardConfigBase, EarlyTerminate,
///   StartPoseChooser settings and clips (no start clips), SourceRefClips (all the source clips), MagicForces (0),
///   GroundConfig, and its own PoseRewardsExpConstants);
/// - "Clips": one holder per source clip, holding a reference clip rig (<see cref="ReferenceClipRig"/>) whose legacy
///   Animation samples the clip into the bones and into their ReferenceBodyPartMass fields (rotation and velocity
///   in the pelvis frame).
/// Options choose the strategy, episode length, clips and extra components; BeforeActivate lets a caller add or
/// change components (another rewarder's parts, start clips, metas) while the scene is still inactive.
/// </summary>
public class RewardScene {
    /// <summary>A source clip: a cycle of Duration seconds walking at Speed (m/s, along z) with the feet swinging
    /// ±SwingDeg about x in opposition; its blend-tree point is (turn 0, Speed, 0).</summary>
    public class ClipSpec {
        public string Name;
        public float Duration = 1f;
        public float Speed;
        public float SwingDeg;
        public float Weight = 1f;
        /// <summary>Where the clip GameObject sits under its holder (far out = over no ground).</summary>
        public Vector3 Offset;
    }

    public class Options {
        /// <summary>The rewarder component: RewarderGeneral or a subclass (RewarderGetup, RewarderJump).</summary>
        public Type Rewarder = typeof(RewarderGeneral);
        /// <summary>One curriculum stage per entry, each with this RewardStrategy (on its own "Stage{i}" child of the
        /// rewarder, with the stage's config components), all over the same source clips.</summary>
        public Type[] Strategies = { typeof(RewardStrategyWalk) };
        /// <summary>The stages' RewardConfigBase component type (RewarderGetup needs RewardConfigBaseGetup).</summary>
        public Type ConfigBase = typeof(RewardConfigBase);
        /// <summary>RewardConfigBase.maxSteps (the agent's maxStep) of every stage.</summary>
        public int MaxSteps = 300;
        public bool IsCyclic = true;
        /// <summary>CustomEarlyTerm_Walk / CustomEarlyTerminateIfBadPose on the rewarder.</summary>
        public bool EarlyTermWalk = true;
        public bool EarlyTermBadPose;
        /// <summary>A WaitToStartAgent on the agent (RewardStrategyWalk and RewardStrategyJumpPhase1 need one; one
        /// that no strategy hands the academy to cannot step); null = only with those strategies.</summary>
        public bool? WaitToStartAgent;
        /// <summary>The source clips; null = <see cref="DefaultClips"/>.</summary>
        public ClipSpec[] Clips;
        /// <summary>Called with the built, still inactive scene: add or change components here.</summary>
        public Action<RewardScene> BeforeActivate;
    }

    /// <summary>A one-second walk forward at 1 m/s with the feet swinging ±20°, and a still two-second idle.</summary>
    public static ClipSpec[] DefaultClips() {
        return new[] {
            new ClipSpec { Name = "WalkFwd", Speed = 1f, SwingDeg = 20f },
            new ClipSpec { Name = "Idle", Duration = 2f },
        };
    }

    public BugCrawlerAcademy academy;
    public GameObject prefabRoot, ground;
    public RandomGround randomGround;
    public BugCrawlerAgent agent;
    public WaitToStartAgent waitAgent;
    public Brain brain;
    public BrainConfigurationSO brainConfig;
    public MultiBodyBodyPartMass hips, chest, footL, footR;
    public readonly List<MultiBodyBodyPartMass> parts = new List<MultiBodyBodyPartMass>();
    public RewarderGeneral rewarder;
    /// <summary>The "Stage{i}" GameObjects and their strategies, by curriculum stage.</summary>
    public readonly List<GameObject> stages = new List<GameObject>();
    public readonly List<RewardStrategy> strategies = new List<RewardStrategy>();
    public RewardStrategy strategy => strategies[0];
    public readonly List<ReferenceClipRig> clips = new List<ReferenceClipRig>();
    public readonly List<ClipSpec> clipSpecs = new List<ClipSpec>();

    public static RewardScene Build(Options o = null) {
        o = o ?? new Options();
        var s = new RewardScene();
        new GameObject("Main Camera").tag = "MainCamera";
        new GameObject("Gravity").AddComponent<Gravity>();
        s.academy = new GameObject("Academy").AddComponent<BugCrawlerAcademy>();

        s.prefabRoot = new GameObject("TrainingPrefab");
        s.prefabRoot.SetActive(false);
        s.prefabRoot.AddComponent<TrainingPrefabRoot>();
        s.BuildGround();
        s.BuildBrainConfig();
        s.BuildAgent(o.WaitToStartAgent ?? o.Strategies.Any(t =>
            typeof(RewardStrategyWalk).IsAssignableFrom(t) || typeof(RewardStrategyJumpPhase1).IsAssignableFrom(t)));
        s.BuildRewarder(o);
        o.BeforeActivate?.Invoke(s);
        s.prefabRoot.SetActive(true);
        return s;
    }

    GameObject Child(GameObject parent, string name) {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    void BuildGround() {
        var grounds = Child(prefabRoot, "Grounds");
        ground = Child(grounds, "Ground");
        ground.layer = GroundLayer;
        var box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(40, 1, 40);
        box.center = new Vector3(0, -0.5f, 0);
        randomGround = grounds.AddComponent<RandomGround>();
        randomGround.walls = Child(grounds, "Walls").transform;
        randomGround.settings.grounds = new[] { new RandomGround.GroundOption { groundMesh = ground } };
    }

    void BuildBrainConfig() {
        brain = ScriptableObject.CreateInstance<Brain>();
        brain.name = "WalkBrain";
        var collector = BugCrawlerScene.Collector(BugCrawlerScene.ObservationAsset(BugCrawlerScene.GoalObs),
            BugCrawlerScene.ObservationAsset(BugCrawlerScene.WorldObs), BugCrawlerScene.ObservationAsset(BugCrawlerScene.PerBodyPartObs));
        collector.bodyPartsWeDoRaycastsFor = new[] { ReferenceBodyPartMass.Role.Foot };
        var d = collector.observationsData.data;
        d.maxLegLength = 0.8f;
        d.capsuleHeightStand = 1.4f;

        brainConfig = BugCrawlerScene.BrainConfig("WalkConfig", brain, collector,
            BugAgentGoals.GoalControllerType.GoalControllerLearningRewarder, BugAgentGoals.GoalControllerType.GoalControllerKeyboard, 4);
        brainConfig.extraActionProxies = new[] { new BrainConfigurationSO.ExtraActionProxies {
            actionType = ExtraActionVector.ActionType.cycleNormalizedTime2D, numVectors = 2 } };
        // three jointed parts of 3 DOF (axis, angle, strength = 5 each) and the cycle-time proxy's 2
        brain.brainParameters.vectorActionSize = new[] { 3 * 5 + 2 };
    }

    void BuildAgent(bool withWaitToStartAgent) {
        var body = Child(prefabRoot, "Humanoid");
        hips = Part(parts, body.transform, "Hips", new Vector3(0, 0.8f, 0), new Vector3(0.3f, 0.2f, 0.2f), null, ReferenceBodyPartMass.Role.Pelvis);
        chest = Part(parts, body.transform, "Chest", new Vector3(0, 1.2f, 0), new Vector3(0.3f, 0.4f, 0.2f), hips, ReferenceBodyPartMass.Role.Torso);
        footL = Part(parts, body.transform, "FootL", new Vector3(-0.15f, 0.1f, 0), new Vector3(0.12f, 0.1f, 0.25f), hips, ReferenceBodyPartMass.Role.Foot);
        footR = Part(parts, body.transform, "FootR", new Vector3(0.15f, 0.1f, 0), new Vector3(0.12f, 0.1f, 0.25f), hips, ReferenceBodyPartMass.Role.Foot);
        footL.isEndEffector = footR.isEndEffector = true;
        Rig(body, parts, new[] { LegMotor(footL) }, new[] { LegMotor(footR) }, footL, footR);

        body.AddComponent<GUserInput>();
        agent = body.AddComponent<BugCrawlerAgent>();
        agent.brain = brain;
        agent.allBrains = new[] { new BugCrawlerAgentPerBrainData { brainConfig = brainConfig, keyboardControlled = false } };
        if (withWaitToStartAgent) {
            waitAgent = body.AddComponent<WaitToStartAgent>();
            waitAgent.allBrains = new[] { new BugCrawlerAgentPerBrainData { brainConfig = brainConfig } };
        }
    }

    void BuildRewarder(Options o) {
        var go = Child(prefabRoot, "Rewarder");
        rewarder = (RewarderGeneral)go.AddComponent(o.Rewarder);
        rewarder.agent = agent;
        rewarder.brain = brain;
        if (o.EarlyTermWalk) { go.AddComponent<CustomEarlyTerm_Walk>(); }
        if (o.EarlyTermBadPose) { go.AddComponent<CustomEarlyTerminateIfBadPose>(); }
        agent.allBrains[0].rewardComponent = rewarder;
        rewarder.config.isCyclic = o.IsCyclic;
        rewarder.config.randomGround = randomGround;

        var holders = Child(prefabRoot, "Clips");
        var src = new List<RewarderSimpleComponent.SrcReferenceClip>();
        foreach (var spec in o.Clips ?? DefaultClips()) {
            var clip = BuildClip(holders, spec);
            clips.Add(clip);
            clipSpecs.Add(spec);
            src.Add(new RewarderSimpleComponent.SrcReferenceClip {
                clip = clip.sampler, weight = spec.Weight, rewarderBlendTreeY = spec.Speed,
                randomSampleScheme = new RewarderSimpleComponent.RefClipRoot.RandomSampleSchemeData { randomSampleScheme = DoAnimation.RandomSampleScheme.useAnimStartAndEnd },
                speedVariationRandomizer = new RewarderSimpleComponent.RefClipRoot.RandomSpeedVariationScheme() });
        }

        var stageConfigs = new List<RewarderSimpleComponent.CiriculumStage>();
        foreach (var strategyType in o.Strategies) {
            var stage = Child(go, "Stage" + stages.Count);
            stages.Add(stage);
            var strat = (RewardStrategy)stage.AddComponent(strategyType);
            strategies.Add(strat);
            if (strat is RewardStrategyWalk walk) {
                walk.waitToStartAgent = waitAgent;    // its Validate reads this before its init finds it
            }
            var cfgBase = (RewardConfigBase)stage.AddComponent(o.ConfigBase);
            cfgBase.maxSteps = o.MaxSteps;
            var groundConfig = stage.AddComponent<GroundConfig>();
            groundConfig.config.grounds = randomGround.settings.grounds;
            var sourceClips = stage.AddComponent<RewardConfigSourceRefClips>();
            sourceClips.sourcReferenceClips = src.ToArray();
            stageConfigs.Add(new RewarderSimpleComponent.CiriculumStage {
                poseRewardConstants = ScriptableObject.CreateInstance<PoseRewardsExpConstants>(), groundConfig = groundConfig,
                rewardStrategy = strat, rewardConfigBase = cfgBase,
                rewardConfigEarlyTerminate = stage.AddComponent<RewardConfigEarlyTerminate>(),
                rewardConfigStartPoseChooserSettings = stage.AddComponent<RewardConfigStartPoseChooserSettings>(),
                rewardConfigStartPoseClips = stage.AddComponent<RewardConfigStartPoseChooserClips>(),
                rewardConfigSourceRefClips = sourceClips, rewardConfigMagicForces = stage.AddComponent<RewardConfigMagicForces>() });
        }
        rewarder.config.ciriculumStages = stageConfigs.ToArray();
    }

    /// <summary>The reference rig mirrors the physics rig (same bones, same order, each twinned to its part). The clip
    /// writes the bones' local rotations and, on their ReferenceBodyPartMass, rotation_comPelvisFrm (the same
    /// rotation: each bone hangs from the pelvis) and velocity_comPelvisFrm (Speed along z, the whole rig alike).</summary>
    public ReferenceClipRig BuildClip(GameObject holders, ClipSpec spec) {
        var holder = Child(holders, spec.Name + "Holder");
        var bones = new List<Bone>();
        foreach (var p in parts) {
            bones.Add(new Bone {
                name = p.name, parent = p == hips ? -1 : 0, role = p.role, twin = p, isEndEffector = p.isEndEffector,
                localPosition = p == hips ? p.transform.localPosition : p.transform.localPosition - hips.transform.localPosition });
        }
        var clip = new AnimationClip { name = spec.Name, wrapMode = WrapMode.Loop };
        float T = spec.Duration;
        for (int i = 0; i < bones.Count; i++) {
            string path = ReferenceClipRig.PathOf(bones, i);
            float swing = parts[i] == footL ? spec.SwingDeg : parts[i] == footR ? -spec.SwingDeg : 0f;
            ReferenceClipRig.TurnX(clip, path, 0f, -swing, T, swing);
            float h0 = -swing * Mathf.Deg2Rad / 2f, h1 = swing * Mathf.Deg2Rad / 2f;
            var refPart = typeof(ReferenceBodyPartMass);
            clip.SetCurve(path, refPart, "rotation_comPelvisFrm.x", ReferenceClipRig.Line(0f, Mathf.Sin(h0), T, Mathf.Sin(h1)));
            clip.SetCurve(path, refPart, "rotation_comPelvisFrm.y", ReferenceClipRig.Line(0f, 0f, T, 0f));
            clip.SetCurve(path, refPart, "rotation_comPelvisFrm.z", ReferenceClipRig.Line(0f, 0f, T, 0f));
            clip.SetCurve(path, refPart, "rotation_comPelvisFrm.w", ReferenceClipRig.Line(0f, Mathf.Cos(h0), T, Mathf.Cos(h1)));
            clip.SetCurve(path, refPart, "velocity_comPelvisFrm.z", ReferenceClipRig.Line(0f, spec.Speed, T, spec.Speed));
        }
        var rootMotion = ReferenceClipRig.RootMotion(0f, T, tz: ReferenceClipRig.Line(0f, 0f, T, spec.Speed * T),
            vz: ReferenceClipRig.Line(0f, spec.Speed, T, spec.Speed));
        var rig = ReferenceClipRig.Build(spec.Name, holder.transform, bones, clip, rootMotion, ReferenceClipRig.Backend.Animation,
            agent.GetComponent<MapMultiBodyBaseToRefModel>(), doAnimate: false);
        rig.go.transform.localPosition = spec.Offset;
        return rig;
    }
}
