/*
 * Builds a humanoid test scene by hand: a camera, gravity, a ground box and an academy, then a
 * training prefab whose physics body and animation rig are built inactive and switched on only
 * once everything is wired. Build makes the physics parts first, because the anim bones copy their
 * poses and each brain config takes the part count. It then links agent, animator controller and
 * brains, runs CalcRotations on the aligned pose, and activates anim before body. fiveBrains
 * selects an inference-only agent with all five states and a heading arrow, or a training agent
 * with the walk brain alone.
 */
using System.Collections.Generic;
using System.Linq;
using MLAgents;
using UnityEngine;
using static BugCrawlerScene;

/// <summary>
/// A humanoid-ish scene built as Unity's scene loading would leave it (the bug crawler scene's way, extended):
/// a BugCrawlerAcademy, one Gravity, a camera, a ground box, and under a TrainingPrefabRoot a rig of hips, a head
/// jointed to the hips, and two legs (thigh, foot with FootRewardInfo) standing on the ground; beside it an
/// animation rig (HumanoidMecanimRigCharacterAnimationController, PhysicsRig2AnimRigMap, an Animator under
/// charactorBasePivot with the states tuck/extend/star/carry/Idle_000) and a hip skyhook. With fiveBrains the agent
/// is a BugCrawlerAgentInferenceOnly with the walk, getup, jump, idle and tumbling brains; otherwise a
/// BugCrawlerAgent with the plan mixer complex and the walk brain.
/// </summary>
public class HumanoidScene {
    /// <summary>
    /// Order matters: BrainConfig fills brains in this order, so brains[0] is the walk brain. Each
    /// name is also parsed into BrainStateType, so it must match an enum member exactly.
    /// </summary>
    public static readonly string[] States = { "walk", "getup", "jump", "idle", "tumbling" };
    /// <summary>Where the rig stands: its base frame (the ground point under the hips, facing the hips' forward).</summary>
    public static readonly Vector3 Place = new Vector3(1f, 0f, 2f);
    /// <summary>
    /// A 90 degree yaw about Y, so the rig's forward points along world +X.
    /// </summary>
    public static readonly Quaternion Facing = Quaternion.Euler(0f, 90f, 0f);
    /// <summary>The tuck clip's local Euler X per anim bone path (every non-hips bone).</summary>
    public static readonly Dictionary<string, float> TuckEulerX = new Dictionary<string, float> {
        { "AnimHips/AnimHead", 20f }, { "AnimHips/AnimThighL", -70f }, { "AnimHips/AnimThighL/AnimFootL", 40f },
        { "AnimHips/AnimThighR", -60f }, { "AnimHips/AnimThighR/AnimFootR", 30f } };

    public BugCrawlerAcademy academy;
    public BugCrawlerAgent agent;
    /// <summary>
    /// Filled by BrainConfig and also registered with the academy's broadcast hub.
    /// </summary>
    public readonly List<Brain> brains = new List<Brain>();
    public readonly List<MultiBodyBodyPartMass> parts = new List<MultiBodyBodyPartMass>();
    public MultiBodyBodyPartMass hips, head, thighL, footL, thighR, footR;
    public HumanoidMecanimRigCharacterAnimationController animController;
    public PhysicsRig2AnimRigMap limbMap;
    public ConfgJointWrapper skyhook;
    /// <summary>
    /// Keyed by slash path, e.g. "AnimHips/AnimThighL"; BuildAnimRig looks up each bone's parent
    /// here.
    /// </summary>
    public readonly Dictionary<string, Transform> animBones = new Dictionary<string, Transform>();
    public ArrowFollowHeading arrow;

    public static HumanoidScene Build(bool fiveBrains) {
        var s = new HumanoidScene();
        new GameObject("Main Camera").tag = "MainCamera";
        new GameObject("Gravity").AddComponent<Gravity>();
        var ground = new GameObject("Ground");
        // The box is 1 m tall and centred at y -0.5, so its top is the ground plane y 0.
        ground.layer = GroundLayer;
        ground.transform.position = new Vector3(0, -0.5f, 0);
        ground.AddComponent<BoxCollider>().size = new Vector3(40, 1, 40);
        s.academy = new GameObject("Academy").AddComponent<BugCrawlerAcademy>();

        var root = new GameObject("TrainingPrefab");
        root.AddComponent<TrainingPrefabRoot>();
        var body = new GameObject("Humanoid");
        // Both roots stay inactive while built, so Unity runs their components' Awake only after
        // every field is set.
        body.SetActive(false);
        body.transform.SetParent(root.transform);
        var anim = new GameObject("AnimController");
        anim.SetActive(false);
        anim.transform.SetParent(root.transform);
        // Both roots share one base frame, so anim bones copied from physics world poses line up
        // with them.
        foreach (var t in new[] { body.transform, anim.transform }) {
            t.position = Place;
            t.rotation = Facing;
        }

        s.BuildRig(body, fiveBrains);
        s.BuildAnimRig(anim);
        s.agent.animatorController = s.animController;
        var names = fiveBrains ? States : new[] { "walk" };
        s.agent.allBrains = names.Select(n => new BugCrawlerAgentPerBrainData { brainConfig = s.BrainConfig(n) }).ToArray();
        s.agent.brain = s.brains[0];
        // It must run after BuildAnimRig has placed the anim bones on the physics bones and before
        // either root is activated.
        s.limbMap.CalcRotations();    // "Calc Rotations Setup", run in the editor on the aligned rest pose
        anim.SetActive(true);
        body.SetActive(true);
        if (fiveBrains) {
            var arrowGo = new GameObject("Arrow");
            // Kept inactive until agent, velDir and colours are assigned.
            arrowGo.SetActive(false);
            s.arrow = arrowGo.AddComponent<ArrowFollowHeading>();
            s.arrow.agent = s.agent;
            s.arrow.velDir = new GameObject("VelDir").transform;
            s.arrow.velDir.SetParent(arrowGo.transform);
            s.arrow.velDir.gameObject.AddComponent<MeshRenderer>();
            s.arrow.defaultColor = Color.white;
            s.arrow.tumblingColor = Color.red;
            s.arrow.getupColor = Color.yellow;
            s.arrow.jumpColor = Color.blue;
            arrowGo.SetActive(true);
        }
        return s;
    }

    void BuildRig(GameObject bug, bool fiveBrains) {
        // The hips centre is at 0.8 m. Each thigh is 0.6 m tall, centred at 0.4, so it spans 0.1
        // to 0.7. Each foot is 0.1 m tall, centred at 0.05, so its bottom sits on the ground top
        // at y 0.
        hips = Part(parts, bug.transform, "Hips", new Vector3(0, 0.8f, 0), new Vector3(0.4f, 0.2f, 0.25f), null, ReferenceBodyPartMass.Role.Pelvis);
        head = Part(parts, bug.transform, "Head", new Vector3(0, 1.2f, 0), new Vector3(0.25f, 0.6f, 0.25f), hips, ReferenceBodyPartMass.Role.Head);
        thighL = Part(parts, bug.transform, "ThighL", new Vector3(-0.15f, 0.4f, 0), new Vector3(0.12f, 0.6f, 0.12f), hips, ReferenceBodyPartMass.Role.Leg0FromFoot);
        footL = Part(parts, bug.transform, "FootL", new Vector3(-0.15f, 0.05f, 0), new Vector3(0.15f, 0.1f, 0.3f), thighL, ReferenceBodyPartMass.Role.Foot);
        thighR = Part(parts, bug.transform, "ThighR", new Vector3(0.15f, 0.4f, 0), new Vector3(0.12f, 0.6f, 0.12f), hips, ReferenceBodyPartMass.Role.Leg0FromFoot);
        footR = Part(parts, bug.transform, "FootR", new Vector3(0.15f, 0.05f, 0), new Vector3(0.15f, 0.1f, 0.3f), thighR, ReferenceBodyPartMass.Role.Foot);
        Rig(bug, parts, new[] { LegMotor(thighL, footL) }, new[] { LegMotor(thighR, footR) }, footL, footR);

        bug.AddComponent<GUserInput>();
        agent = fiveBrains ? bug.AddComponent<BugCrawlerAgentInferenceOnly>() : bug.AddComponent<BugCrawlerAgent>();
        agent.usePlanMixerComplex = true;
        agent.agentParameters.maxStep = 0;
    }

    /// <summary>The anim bones sit where the physics bones do (the rest pose, aligned), under charactorBasePivot at the base frame.</summary>
    void BuildAnimRig(GameObject go) {
        animController = go.AddComponent<HumanoidMecanimRigCharacterAnimationController>();
        limbMap = go.AddComponent<PhysicsRig2AnimRigMap>();
        var pivot = new GameObject("BasePivot").transform;
        pivot.SetParent(go.transform, false);
        var animRig = new GameObject("AnimRig");
        animRig.transform.SetParent(pivot, false);
        var animator = animRig.AddComponent<Animator>();
        var paths = new Dictionary<MultiBodyBodyPartMass, string> {
            { hips, "AnimHips" }, { head, "AnimHips/AnimHead" }, { thighL, "AnimHips/AnimThighL" },
            { footL, "AnimHips/AnimThighL/AnimFootL" }, { thighR, "AnimHips/AnimThighR" }, { footR, "AnimHips/AnimThighR/AnimFootR" } };
        var mappings = new List<PhysicsRig2AnimRigMap.LimbMapping>();
        // parts holds creation order: hips, head, then each thigh before its foot. So every parent
        // path is already in animBones when its child is looked up.
        foreach (var p in parts) {
            var path = paths[p];
            // A path with no slash (only "AnimHips") goes under AnimRig. For
            // "AnimHips/AnimThighL/AnimFootL" the bone is named "AnimFootL" and its parent is
            // "AnimHips/AnimThighL".
            int slash = path.LastIndexOf('/');
            var bone = new GameObject(path.Substring(slash + 1)).transform;
            bone.SetParent(slash < 0 ? animRig.transform : animBones[path.Substring(0, slash)]);
            // The world pose is set after parenting, so each anim bone matches its physics bone
            // whatever its parent's transform.
            bone.position = p.transform.position;
            bone.rotation = p.transform.rotation;
            animBones[path] = bone;
            mappings.Add(new PhysicsRig2AnimRigMap.LimbMapping { physicsBone = p, animBone = bone });
        }
        limbMap.limbMappings = mappings.ToArray();
        limbMap.physicsRig = hips.GetComponentInParent<MapMultiBodyBaseToRefModel>();

        // Idle_000 has no curves. Extend, star and carry negate every tuck angle, so the left
        // thigh goes from -70 to 70 degrees.
        var clips = new List<AnimationClip> { Clip("Idle_000", new Dictionary<string, float>()), Clip("tuck", TuckEulerX) };
        foreach (var n in new[] { "extend", "star", "carry" }) {
            clips.Add(Clip(n, TuckEulerX.ToDictionary(kv => kv.Key, kv => -kv.Value)));
        }
        animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = clips.ToArray() };
        animController.animator = animator;
        animController.charactorBasePivot = pivot;
        animController.hipsTP_offset = animBones["AnimHips"];

        var hook = new GameObject("HipSkyhook");
        hook.transform.SetParent(go.transform, false);
        // Kinematic, so physics never moves the hook's body.
        hook.AddComponent<Rigidbody>().isKinematic = true;
        hook.AddComponent<ConfigurableJoint>();
        skyhook = hook.AddComponent<ConfgJointWrapper>();
        animController.hipSkyhookTarget = skyhook;
    }

    /// <summary>A one-second looping clip holding each listed bone at a constant local Euler X.</summary>
    static AnimationClip Clip(string name, Dictionary<string, float> eulerX) {
        // Both keys hold the same value, so the rotation stays constant over the looping second.
        var clip = new AnimationClip { name = name, wrapMode = WrapMode.Loop };
        foreach (var kv in eulerX) {
            var q = Quaternion.Euler(kv.Value, 0f, 0f);
            // The quaternion is written as four separate curves, one per component of
            // localRotation.
            var values = new[] { ("x", q.x), ("y", q.y), ("z", q.z), ("w", q.w) };
            foreach (var (axis, v) in values) {
                clip.SetCurve(kv.Key, typeof(Transform), "localRotation." + axis, new AnimationCurve(new Keyframe(0, v), new Keyframe(1, v)));
            }
        }
        return clip;
    }

    BrainConfigurationSO BrainConfig(string state) {
        var brain = ScriptableObject.CreateInstance<Brain>();
        // For example, "jump" becomes "JumpBrain".
        brain.name = char.ToUpper(state[0]) + state.Substring(1) + "Brain";
        // The jump brain has one more action than the others, matching the single
        // airborne-indicator proxy added below.
        brain.brainParameters.vectorActionSize = new[] { state == "jump" ? 26 : 25 };
        brains.Add(brain);
        academy.broadcastHub.broadcastingBrains.Add(brain);

        // ToList makes a new list, so adding the jump observations leaves the shared WorldObs
        // untouched.
        var world = BugCrawlerScene.WorldObs.ToList();
        if (state == "jump") {
            world.AddRange(new[] { "oneHotJumpPreLaunch", "oneHotJumpAirbourne", "oneHotJumpAboutToLand", "jumpProgress" });
        }
        var collector = BugCrawlerScene.Collector(BugCrawlerScene.ObservationAsset(BugCrawlerScene.GoalObs),
            BugCrawlerScene.ObservationAsset(world), BugCrawlerScene.ObservationAsset(BugCrawlerScene.PerBodyPartObs));
        if (state == "jump") {
            collector.observationCollectorType = ObservationCollectorSO.ObservationsCollectorType.humanoidJump;
        }
        // Ground raycasts are made for the feet only.
        collector.bodyPartsWeDoRaycastsFor = new[] { ReferenceBodyPartMass.Role.Foot };

        // Getup, jump and tumbling get their own goal controllers. Walk and idle fall through to
        // the keyboard controller.
        var goalType = state == "getup" ? BugAgentGoals.GoalControllerType.GoalControllerGetupInference
            : state == "jump" ? BugAgentGoals.GoalControllerType.GoalControllerJumpInference
            : state == "tumbling" ? BugAgentGoals.GoalControllerType.GoalControllerTumbling
            : BugAgentGoals.GoalControllerType.GoalControllerKeyboard;
        var config = BugCrawlerScene.BrainConfig(state + "Config", brain, collector, goalType, goalType, parts.Count);
        config.stateName = state;
        // Enum.Parse throws if the name matches no BrainStateType member, which is why States must
        // match the enum.
        config.stateType = (BrainConfigurationSO.BrainStateType)System.Enum.Parse(typeof(BrainConfigurationSO.BrainStateType), state);
        if (state == "jump") {
            config.jumpData.isJumpingBrain = true;
            config.extraActionProxies = new[] { new BrainConfigurationSO.ExtraActionProxies {
                actionType = ExtraActionVector.ActionType.jumpAirbourneIndicator, numVectors = 1 } };
            // The jump brain gets an empty joint configuration for its airborne stabilizer.
            config.jumpData.configJointAirbourneStabilizer = ScriptableObject.CreateInstance<ConfigurationConfigurableJointSO>();
        }
        if (state == "getup") {
            // The getup brain gets an empty joint configuration for its emergency getup.
            config.configJointEmergencyGetupConfig = ScriptableObject.CreateInstance<ConfigurationConfigurableJointSO>();
        }
        return config;
    }
}
