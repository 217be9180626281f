using System;
using System.Collections.Generic;
using System.Linq;
using MLAgents;
using UnityEngine;
using static BugObservationsScriptableObject;

/// <summary>
/// Builds in C#, as Unity's scene loading would leave it, the smallest scene in which a bug crawler agent runs:
/// a BugCrawlerAcademy, one Gravity, a camera tagged MainCamera, a ground box on the "Ground" layer, and a
/// three-body rig (hips, a second torso part, one leg joint) under a TrainingPrefabRoot, with one brain.
/// The rig is built inactive, its fields set, then activated.
/// </summary>
public class BugCrawlerScene {
    public const int GroundLayer = 9;
    public const int BodyLayer = 8;

    public BugCrawlerAcademy academy;
    public GameObject ground;
    public GameObject prefabRoot;
    public BugCrawlerAgent agent;
    public Brain brain;
    public BrainConfigurationSO brainConfig;
    public ObservationCollectorSO collector;
    public GoalUpdaterSO goalUpdater;
    public PoweredRagdollProfileSO ragdollProfile;
    public MultiBodyBodyPartMass hips;
    public MultiBodyBodyPartMass torso;
    public MultiBodyBodyPartMass leg;
    public readonly List<MultiBodyBodyPartMass> parts = new List<MultiBodyBodyPartMass>();

    /// <summary>The observation names each asset holds (vector observations only).</summary>
    public static readonly string[] GoalObs = { "goalReferenceHeading:V", "goalReferenceVelocityHeading_BaseFrm:V", "goalDesiredSpeed", "goalTurnSpeed" };
    public static readonly string[] WorldObs = {
        "heading:V", "groundNormal_BaseFrm:V", "groundNormalInStepDir_BaseFrm:V", "comVelocityHeadingBaseFrm:V",
        "comAngularVelocityBaseFrm:V", "jerk:V", "rightFootLandDeltaFromFlatPlane", "leftFootLandDeltaFromFlatPlane",
        "comSpeed", "apparentGravityStrength", "visualGroundHeightmap:H" };
    public static readonly string[] PerBodyPartObs = {
        "gravityUp_hipFrm:V", "baseFrmForward_HipFrm:V", "rbVelocity_hipFrm:V", "rbAngularVelocity_hipFrm:V",
        "pos_hipFrm:V", "rot_hipFrm:Q", "touchingGround", "motorStrength", "howLongHaveWeHeldThisPose",
        "-raycastBP_HeightFromGround", "-raycastBP_GroundNormal_BaseFrm:V", "-raycastBP_apparentGravityUp_BaseFrm:V",
        "-raycastBP_BodyPartLandDeltaFromFlatPlane" };

    /// <summary>Builds the scene; beforeActivate, when given, adds to the rig before it is activated.</summary>
    public static BugCrawlerScene Build(int maxStep = 100, Action<BugCrawlerScene, GameObject> beforeActivate = null) {
        var s = new BugCrawlerScene();
        new GameObject("Main Camera").tag = "MainCamera";
        new GameObject("Gravity").AddComponent<Gravity>();

        s.ground = new GameObject("Ground");
        s.ground.layer = GroundLayer;
        s.ground.transform.position = new Vector3(0, -0.5f, 0);
        s.ground.AddComponent<BoxCollider>().size = new Vector3(40, 1, 40);

        s.brain = ScriptableObject.CreateInstance<Brain>();
        s.brain.name = "WalkBrain";
        s.brain.brainParameters.vectorActionSize = new[] { 10 };

        var academyGo = new GameObject("Academy");
        s.academy = academyGo.AddComponent<BugCrawlerAcademy>();
        s.academy.broadcastHub.broadcastingBrains.Add(s.brain);

        s.BuildBrainConfig();

        s.prefabRoot = new GameObject("TrainingPrefab");
        s.prefabRoot.AddComponent<TrainingPrefabRoot>();
        var bug = new GameObject("Bug");
        bug.SetActive(false);
        bug.transform.SetParent(s.prefabRoot.transform);
        s.BuildRig(bug, maxStep);
        beforeActivate?.Invoke(s, bug);
        bug.SetActive(true);
        return s;
    }

    void BuildBrainConfig() {
        collector = Collector(ObservationAsset(GoalObs), ObservationAsset(WorldObs), ObservationAsset(PerBodyPartObs));

        brainConfig = BrainConfig("WalkConfig", brain, collector, BugAgentGoals.GoalControllerType.GoalControllerKeyboard,
            BugAgentGoals.GoalControllerType.GoalControllerKeyboard, 3);
        goalUpdater = brainConfig.goalUpdater;
        ragdollProfile = brainConfig.poweredRagdollProfiles;
    }

    /// <summary>A walk brain config on the ground layer: its goal updater, a ragdoll profile of the given number of
    /// joints at full strength, and the locomotion ranges of the scene.</summary>
    public static BrainConfigurationSO BrainConfig(string name, Brain brain, ObservationCollectorSO collector,
        BugAgentGoals.GoalControllerType training, BugAgentGoals.GoalControllerType inference, int joints) {
        var goals = ScriptableObject.CreateInstance<GoalUpdaterSO>();
        goals.goalControllerTraining = training;
        goals.goalControllerInference = inference;

        var profile = ScriptableObject.CreateInstance<PoweredRagdollProfileSO>();
        var strengths = new PoweredRagdollProfileSO.JointStrength[joints];
        for (int i = 0; i < strengths.Length; i++) {
            strengths[i] = new PoweredRagdollProfileSO.JointStrength { name = "j" + i, strengthRot_01 = 1f, strengthTransZ_01 = 1f };
        }
        profile.jointSets = new[] { new PoweredRagdollProfileSO.JointStrengthSet { name = "all", jnts = strengths } };

        var config = ScriptableObject.CreateInstance<BrainConfigurationSO>();
        config.name = name;
        config.groundLayers = 1 << GroundLayer;
        config.brain = brain;
        config.stateName = "walk";
        config.stateType = BrainConfigurationSO.BrainStateType.walk;
        config.observationsCollector = collector;
        config.goalUpdater = goals;
        config.poweredRagdollProfiles = profile;
        config.locomotionData.maxForward = 2f;
        config.locomotionData.minForward = -1f;
        config.locomotionData.maxRight = 1f;
        config.locomotionData.minRight = -1f;
        config.locomotionData.angularVelocity = 1f;
        return config;
    }

    /// <summary>A humanoidBasic observation collector with the three observation assets and the data maxima of the scene.</summary>
    public static ObservationCollectorSO Collector(BugObservationsScriptableObject goals, BugObservationsScriptableObject world,
        BugObservationsScriptableObject perPart) {
        var c = ScriptableObject.CreateInstance<ObservationCollectorSO>();
        c.observationCollectorType = ObservationCollectorSO.ObservationsCollectorType.humanoidBasic;
        c.observationsGoals = goals;
        c.observationsWorld = world;
        c.observationsPerBodyPart = perPart;
        c.observationsData = ScriptableObject.CreateInstance<ObservationsDataSO>();
        var d = c.observationsData.data;
        d.ObsMaxSpeed = 3f;
        d.ObsMaxReverseSpeed = 1f;
        d.ObsMaxAngularVelocity = 5f;
        d.ObsMaxModelDim = 1.5f;
        d.ObsMaxJumpHeight = 1f;
        d.ObsMaxJumpDistance = 2f;
        return c;
    }

    /// <summary>An observation asset: "name" is a float, "name:V" a Vector3, "name:Q" a quaternion, "name:H" a heightfield;
    /// a leading "-" marks an observation the asset holds but does not use.</summary>
    public static BugObservationsScriptableObject ObservationAsset(IEnumerable<string> names) {
        var asset = ScriptableObject.CreateInstance<BugObservationsScriptableObject>();
        var obs = new List<BugObservationsScriptableObject.Observation>();
        foreach (var n in names) {
            var parts = n.TrimStart('-').Split(':');
            var type = DataType.FloatVal;
            if (parts.Length > 1) {
                type = parts[1] == "V" ? DataType.Vector3Val : parts[1] == "Q" ? DataType.QuaternionVal : DataType.VisualGroundHeightField;
            }
            obs.Add(new BugObservationsScriptableObject.Observation { name = parts[0], dataType = type, useMe = !n.StartsWith("-") });
        }
        asset.obs = obs.ToArray();
        return asset;
    }

    void BuildRig(GameObject bug, int maxStep) {
        bug.transform.position = Vector3.zero;
        hips = Part(parts, bug.transform, "Hips", new Vector3(0, 0.6f, 0), new Vector3(0.4f, 0.2f, 0.6f), null,
            ReferenceBodyPartMass.Role.Pelvis);
        torso = Part(parts, bug.transform, "Chest", new Vector3(0, 0.6f, 0.45f), new Vector3(0.3f, 0.2f, 0.3f), hips,
            ReferenceBodyPartMass.Role.Torso);
        leg = Part(parts, bug.transform, "Leg", new Vector3(0.3f, 0.3f, 0), new Vector3(0.1f, 0.5f, 0.1f), hips,
            ReferenceBodyPartMass.Role.Leg1FromFoot);
        Rig(bug, parts, new[] { LegMotor(leg) }, new BugLegMotor[0]);

        bug.AddComponent<GUserInput>();
        agent = bug.AddComponent<BugCrawlerAgent>();
        agent.brain = brain;
        agent.agentParameters.maxStep = maxStep;
        agent.allBrains = new[] { new BugCrawlerAgentPerBrainData { brainConfig = brainConfig } };
    }

    /// <summary>Makes bug the physics rig of parts (the hips, a second torso part, then the legs' parts): its
    /// MapMultiBodyBaseToRefModel on the ground layer, a BugJointDriveController, and a BugController with those two
    /// torso parts, the left then the right legs, and the feet, each given its FootRewardInfo (no toes).</summary>
    public static void Rig(GameObject bug, List<MultiBodyBodyPartMass> parts, BugLegMotor[] leftLegs,
        BugLegMotor[] rightLegs, params MultiBodyBodyPartMass[] feet) {
        var rig = bug.AddComponent<MapMultiBodyBaseToRefModel>();
        var ctrl = bug.AddComponent<BugController>();
        bug.AddComponent<BugJointDriveController>();
        rig.groundLayers = 1 << GroundLayer;
        rig.phyRigBasePelvis = parts[0].GetComponent<Rigidbody>();
        rig.pelvisAxisUp = PhysicsUtils.Axis.up;
        rig.bodyPartMasses = parts.ToArray();

        ctrl.hips = parts[0];
        ctrl.torsoBodyParts = new[] { parts[0], parts[1] };
        ctrl.legs = leftLegs.Concat(rightLegs).ToArray();
        ctrl.leftLegs = leftLegs;
        ctrl.rightLegs = rightLegs;
        ctrl.feet = feet;
        ctrl.toes = new MultiBodyBodyPartMass[0];
        foreach (var foot in feet) {
            var info = foot.gameObject.AddComponent<FootRewardInfo>();
            info.footParts = new[] { info };
        }
    }

    /// <summary>A BugLegMotor on the first of a leg's parts, driving each part's joint with three motors.</summary>
    public static BugLegMotor LegMotor(params MultiBodyBodyPartMass[] legParts) {
        var motor = legParts[0].gameObject.AddComponent<BugLegMotor>();
        motor.joints = legParts.Select(p => p.GetComponent<ConfigurableJoint>()).ToArray();
        motor.numMotors = legParts.Select(p => 3).ToArray();
        return motor;
    }

    /// <summary>A body part of a rig, added to parts, at a local position under its parent: a box collider on the
    /// body layer, a Rigidbody without gravity (the stand-in has no collision response, so the rig would fall through
    /// the ground), and its MultiBodyBodyPartMass: unjointed (the hips) without a connected part, else of driveType
    /// with 3 degrees of freedom and a ConfigurableJoint to the connected part (limits ±40°, 30°, 30°, slerp drive).</summary>
    public static MultiBodyBodyPartMass Part(List<MultiBodyBodyPartMass> parts, Transform parent, string name, Vector3 localPos,
        Vector3 size, MultiBodyBodyPartMass connected, ReferenceBodyPartMass.Role role,
        MultiBodyBodyPartMass.JointDriveType driveType = MultiBodyBodyPartMass.JointDriveType.quaternion_3DOF) {
        var go = new GameObject(name);
        go.layer = BodyLayer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;
        go.AddComponent<BoxCollider>().size = size;
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 5f;
        rb.useGravity = false;
        if (connected != null) {
            var joint = go.AddComponent<ConfigurableJoint>();
            joint.connectedBody = connected.GetComponent<Rigidbody>();
            joint.lowAngularXLimit = new SoftJointLimit { limit = -40f };
            joint.highAngularXLimit = new SoftJointLimit { limit = 40f };
            joint.angularYLimit = new SoftJointLimit { limit = 30f };
            joint.angularZLimit = new SoftJointLimit { limit = 30f };
            joint.rotationDriveMode = RotationDriveMode.Slerp;
        }
        var part = go.AddComponent<MultiBodyBodyPartMass>();
        part.role = role;
        part.jointDriveType = connected == null ? MultiBodyBodyPartMass.JointDriveType.noJoint : driveType;
        part.numJntDegreesOfFreedom = connected == null ? 0 : 3;
        parts.Add(part);
        return part;
    }
}
