/*
 * Builds the rod-leg bug scene in a fixed order, because each step reads what an earlier one set.
 * Build makes the master and leg brains, then the leg brain's config, which BuildRig hands to
 * every RodLegAgent. BuildRig creates the master, whose MapMultiBodyBaseToRefModel BuildClip gives
 * to the sampler. BuildRewarder wraps that sampler as the one source clip of a single curriculum
 * stage. The prefab root itself stays active, so the ground and the RandomGround object are live
 * as soon as they are made. The bug, clip and rewarder objects stay inactive until every
 * cross-reference between them is set.
 */
using System.Collections.Generic;
using MLAgents;
using UnityEngine;
using static BugCrawlerScene;

/// <summary>
/// The rod-leg bug crawler's scene, as Unity's scene loading would leave it: a BugCrawlerAcademy, one Gravity, a
/// camera, a flat ground box, and under a TrainingPrefabRoot a four-legged rod-leg rig (hips, chest, and per leg a
/// rod with its RodLegAgent and a tip standing on the ground) driven by a BugCrawlerAgentRodLegsMaster, with its
/// rewarder (RewarderGeneral, one curriculum stage with RewardStrategyBugRodLegs, a reference clip posed by
/// AnimationPoserBugWalkerRodLegs). Objects are built inactive, their fields set, then activated.
/// </summary>
public class RodLegScene {
    /// <summary>
    /// The tip's centre sits TipHeight above the ground's top at y 0, and the observation
    /// collector's idle COM height is their difference: 0.9 - 0.1 = 0.8.
    /// </summary>
    public const float HipsHeight = 0.9f, TipHeight = 0.1f;

    public GameObject ground;
    public BugCrawlerAgentRodLegsMaster master;
    public GiantBugRodLegsPhysicsRigController rigController;
    public RewardStrategyBugRodLegs strategy;
    public RewarderGeneral rewarder;
    public BrainConfigurationSO legBrainConfig;
    public readonly List<RodLegAgent> legs = new List<RodLegAgent>();
    readonly List<MultiBodyBodyPartMass> parts = new List<MultiBodyBodyPartMass>();

    /// <summary>
    /// Observation names for the leg brain: its goal set and its per-part set. Build gives it an
    /// empty world set.
    /// </summary>
    static readonly string[] LegGoalObs = { "goalRodLegForce_BaseFrm:V", "goalRodLegTorque_BaseFrm:V" };
    static readonly string[] LegPartObs = {
        "touchingGround", "rbVelocity_hipFrm:V", "rbAngularVelocity_hipFrm:V", "pos_hipFrm:V", "rot_hipFrm:Q", "motorStrength" };

    public static RodLegScene Build(int maxSteps = 20) {
        var s = new RodLegScene();
        new GameObject("Main Camera").tag = "MainCamera";
        new GameObject("Gravity").AddComponent<Gravity>();

        // The master brain gets 6 * 4 = 24 vector actions and each leg brain gets 1.
        var masterBrain = Brain("MasterBrain", 6 * 4);
        var legBrain = Brain("LegBrain", 1);
        new GameObject("Academy").AddComponent<BugCrawlerAcademy>();

        var root = new GameObject("TrainingPrefab");
        root.AddComponent<TrainingPrefabRoot>();
        // With the box 1 high and centred at y -0.5, the ground's top face lies at y 0.
        s.ground = new GameObject("Ground");
        s.ground.layer = GroundLayer;
        s.ground.transform.SetParent(root.transform);
        s.ground.transform.position = new Vector3(0, -0.5f, 0);
        s.ground.AddComponent<BoxCollider>().size = new Vector3(40, 1, 40);

        var bug = Inactive("RodBug", root.transform);
        var brainData = new BugCrawlerAgentPerBrainData { brainConfig = MasterConfig(masterBrain), keyboardControlled = false };
        // Must be built before BuildRig, which copies legBrainConfig onto each leg agent.
        s.legBrainConfig = BrainConfig("LegConfig", legBrain, Asset(LegGoalObs), Asset(new string[0]), Asset(LegPartObs));
        s.BuildRig(bug, legBrain, brainData);

        var clipParent = new GameObject("RefClips");
        clipParent.transform.SetParent(root.transform);
        var clip = Inactive("RodBugWalkClip", clipParent.transform);
        s.BuildClip(clip);

        var rewarderGo = Inactive("Rewarder", root.transform);
        s.BuildRewarder(rewarderGo, root.transform, clip.GetComponent<ReferenceAnimatorSampler>(), maxSteps);
        // Assigned only now, because the rewarder exists only once BuildRewarder has run.
        brainData.rewardComponent = s.rewarder;

        // Activated last, once every field on the clip, rewarder and bug objects is set.
        clip.SetActive(true);
        rewarderGo.SetActive(true);
        bug.SetActive(true);
        return s;
    }

    /// <summary>
    /// Deactivated before parenting, so components added later get their fields before the object
    /// is switched on.
    /// </summary>
    static GameObject Inactive(string name, Transform parent) {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(parent);
        return go;
    }

    static Brain Brain(string name, int actions) {
        var brain = ScriptableObject.CreateInstance<Brain>();
        brain.name = name;
        brain.brainParameters.vectorActionSize = new[] { actions };
        return brain;
    }

    static BugObservationsScriptableObject Asset(IEnumerable<string> names) { return BugCrawlerScene.ObservationAsset(names); }

    static BrainConfigurationSO BrainConfig(string name, Brain brain, BugObservationsScriptableObject goals,
        BugObservationsScriptableObject world, BugObservationsScriptableObject perPart) {
        var collector = BugCrawlerScene.Collector(goals, world, perPart);
        collector.bodyPartsWeDoRaycastsFor = new[] { ReferenceBodyPartMass.Role.Foot };
        var d = collector.observationsData.data;
        // 0.9 - 0.1 = 0.8, the hips' height above the tip.
        d.idlePoseCOMHeight = HipsHeight - TipHeight;

        // The second controller type is left UNCONFIGURED for these rod-leg configs.
        var config = BugCrawlerScene.BrainConfig(name, brain, collector, BugAgentGoals.GoalControllerType.GoalControllerRodLegBug,
            BugAgentGoals.GoalControllerType.UNCONFIGURED, 10);
        return config;
    }

    static BrainConfigurationSO MasterConfig(Brain brain) {
        return BrainConfig("RodBugConfig", brain, Asset(BugCrawlerScene.GoalObs), Asset(BugCrawlerScene.WorldObs),
            Asset(BugCrawlerScene.PerBodyPartObs));
    }

    void BuildRig(GameObject bug, Brain legBrain, BugCrawlerAgentPerBrainData brainData) {
        var hips = Part(parts, bug.transform, "Hips", new Vector3(0, HipsHeight, 0), new Vector3(1.2f, 0.2f, 1.4f), null,
            ReferenceBodyPartMass.Role.Pelvis);
        Part(parts, bug.transform, "Chest", new Vector3(0, HipsHeight, 0.9f), new Vector3(0.6f, 0.2f, 0.4f), hips,
            ReferenceBodyPartMass.Role.Torso);

        // Legs, each front to back: left front, left back, right front, right back.
        var motors = new List<BugLegMotor>();
        // Each tuple is (side, end): side -1 is left and +1 right, end +1 front and -1 back. This
        // order makes motors 0 and 1 the left legs and 2 and 3 the right.
        foreach (var (side, end) in new[] { (-1f, 1f), (-1f, -1f), (1f, 1f), (1f, -1f) }) {
            string n = (side < 0 ? "L" : "R") + (end > 0 ? "F" : "B");
            var pivot = new GameObject(n + "Pivot").transform;
            pivot.SetParent(hips.transform);
            // The pivot is set in world space at the hips' edge, x ±0.6 and z ±0.5, at hips
            // height.
            pivot.position = new Vector3(0.6f * side, HipsHeight, 0.5f * end);
            // Worked heights: the rod's 0.7 height centred at 0.55 spans y 0.2 to 0.9, reaching
            // HipsHeight. The 0.2 tip centred at TipHeight spans 0 to 0.2, from the rod's foot
            // down to the ground.
            var rod = Part(parts, bug.transform, n + "Rod", new Vector3(0.8f * side, 0.55f, 0.5f * end), new Vector3(0.1f, 0.7f, 0.1f), hips,
                ReferenceBodyPartMass.Role.Leg0FromFoot, MultiBodyBodyPartMass.JointDriveType.rodExt_and_quaternion_3DOF);
            var tip = Part(parts, bug.transform, n + "Tip", new Vector3(0.8f * side, TipHeight, 0.5f * end), new Vector3(0.2f, 0.2f, 0.2f), rod,
                ReferenceBodyPartMass.Role.Foot);
            tip.isEndEffector = true;

            var motor = LegMotor(rod, tip);
            motor.bodyParts = new[] { rod, tip }; // as the editor's Validate leaves it serialized
            motors.Add(motor);

            // Added first, so the GetComponent lookup for legRenderer finds it.
            rod.gameObject.AddComponent<MeshRenderer>();
            var legCtrl = rod.gameObject.AddComponent<GiantBugRodLegController>();
            legCtrl.rootPivot = pivot;
            // Takes whatever Rigidbody and ConfigurableJoint the rod carries when this runs.
            legCtrl.rb = rod.GetComponent<Rigidbody>();
            legCtrl.joint = rod.GetComponent<ConfigurableJoint>();
            legCtrl.legRenderer = rod.GetComponent<MeshRenderer>();

            var leg = rod.gameObject.AddComponent<RodLegAgent>();
            leg.brain = legBrain;
            leg.legBrainConfig = legBrainConfig;
            // The leg's rewarder points back at its own leg agent.
            leg.rewardComponent = rod.gameObject.AddComponent<RewarderBugRodLeg>();
            leg.rewardComponent.agent = leg;
            legs.Add(leg);
        }

        // Left legs take motors 0 and 1 and right legs take 2 and 3, following the loop's tuple
        // order.
        Rig(bug, parts, new[] { motors[0], motors[1] }, new[] { motors[2], motors[3] });
        bug.AddComponent<GUserInput>();

        master = bug.AddComponent<BugCrawlerAgentRodLegsMaster>();
        master.brain = brainData.brainConfig.brain;
        master.allBrains = new[] { brainData };
        rigController = bug.AddComponent<GiantBugRodLegsPhysicsRigController>();
        // Done after the loop, because the master is created only once all legs exist.
        foreach (var leg in legs) {
            leg.masterBrain = master;
        }
    }

    /// <summary>The reference rig: a copy of the physics rig's parts, each a ReferenceBodyPartMass twinned to its part.</summary>
    void BuildClip(GameObject clip) {
        // Builds one reference part per physics part, in the same order and at the same world
        // position. Each starts with identity rotation in the pelvis frame.
        var refParts = new List<ReferenceBodyPartMass>();
        ReferenceBodyPartMass refHips = null;
        foreach (var p in parts) {
            var go = new GameObject(p.name);
            go.transform.SetParent(clip.transform);
            go.transform.position = p.transform.position;
            var r = go.AddComponent<ReferenceBodyPartMass>();
            r.twin = p;
            r.role = p.role;
            r.isEndEffector = p.isEndEffector;
            r.rotation_comPelvisFrm = Quaternion.identity;
            refParts.Add(r);
            // The first reference part becomes the pelvis.
            refHips = refHips ?? r;
        }
        var sampler = clip.AddComponent<ReferenceAnimatorSampler>();
        // Here the clip object itself is the sampler's root. No bone array is set; only the
        // body-part masses are.
        sampler.rootAnim = clip.transform;
        sampler.animRigBasePelvis = refHips.transform;
        sampler.physicsModel = master.GetComponent<MapMultiBodyBaseToRefModel>();
        sampler.bodyPartMasses = refParts.ToArray();
        var anim = clip.AddComponent<DoAnimation>();
        // No Animation or Animator is added. The pose comes from this poser type.
        anim.animPoserType = DoAnimation.AnimPoserType.KinematicBugRodLegWalker;
    }

    void BuildRewarder(GameObject go, Transform root, ReferenceAnimatorSampler clip, int maxSteps) {
        // This RandomGround object is parented under the active root, so it is live at once,
        // unlike the rewarder object.
        var groundsGo = new GameObject("RandomGround");
        groundsGo.transform.SetParent(root);
        var walls = new GameObject("Walls");
        walls.transform.SetParent(groundsGo.transform);
        var randomGround = groundsGo.AddComponent<RandomGround>();
        randomGround.walls = walls.transform;
        randomGround.settings.grounds = new[] { new RandomGround.GroundOption { groundMesh = ground } };

        // All stage components sit on the rewarder's own object, not on per-stage children.
        var groundConfig = go.AddComponent<GroundConfig>();
        groundConfig.config.grounds = new[] { new RandomGround.GroundOption { groundMesh = ground } };
        strategy = go.AddComponent<RewardStrategyBugRodLegs>();
        var baseConfig = go.AddComponent<RewardConfigBase>();
        baseConfig.maxSteps = maxSteps;
        var sourceClips = go.AddComponent<RewardConfigSourceRefClips>();
        // Only the sampler is set; weight, blend-tree point and sampling schemes keep their
        // defaults.
        sourceClips.sourcReferenceClips = new[] { new RewarderSimpleComponent.SrcReferenceClip { clip = clip } };
        var stage = new RewarderSimpleComponent.CiriculumStage {
            poseRewardConstants = ScriptableObject.CreateInstance<PoseRewardsExpConstants>(),
            groundConfig = groundConfig,
            rewardStrategy = strategy,
            rewardConfigBase = baseConfig,
            rewardConfigEarlyTerminate = go.AddComponent<RewardConfigEarlyTerminate>(),
            rewardConfigStartPoseChooserSettings = go.AddComponent<RewardConfigStartPoseChooserSettings>(),
            rewardConfigStartPoseClips = go.AddComponent<RewardConfigStartPoseChooserClips>(),
            rewardConfigSourceRefClips = sourceClips,
            rewardConfigMagicForces = go.AddComponent<RewardConfigMagicForces>(),
        };
        // Added after the stage components, whose references its config then takes.
        rewarder = go.AddComponent<RewarderGeneral>();
        rewarder.agent = master;
        rewarder.config.randomGround = randomGround;
        rewarder.config.ciriculumStages = new[] { stage };
    }
}
