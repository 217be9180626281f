/*
 * Runs the editor's setup context menus of rig, reward, bug-controller and recorder components on
 * small scenes built in code, then checks the fields, transforms, joint drives and log lines each
 * menu leaves behind. Menu finds the single method whose ContextMenu label matches and invokes it
 * by reflection, Go builds positioned, optionally inactive GameObjects, and Asserts filters the
 * captured log; log, Logged and Near are inherited from SceneTest. Shared builders (LimbMap,
 * RefClip, SourceClips, Bug) give each test a fresh scene, so tests share no objects. Several
 * tests call menus in a fixed order because a later menu reads fields an earlier one filled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using Align = ReferenceAnimatorSampler.PelvisAlignmentConstraintWhenAlignForCompare;
using Scheme = DoAnimation.RandomSampleScheme;

/// <summary>
/// The editor's setup context menus, each started as the editor starts it: the method that carries
/// [ContextMenu(label)], called by reflection on the scene it sets up. Objects the menu only reads through
/// GetComponent are built inactive (no Awake, as in edit mode); those it searches with GetComponentsInChildren or
/// GetComponentInParent are active, as edit-mode objects are.
/// </summary>
public class SetupMenuTests : SceneTest {
    /// <summary>
    /// Reflection lookup over public and non-public instance methods. Single throws when no method
    /// or more than one carries the label, so a renamed or duplicated menu label fails the test
    /// instead of being skipped.
    /// </summary>
    static void Menu(object target, string label) {
        var m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(x => x.GetCustomAttributes<ContextMenu>().Any(a => a.menuItem == label));
        // Null arguments: every menu method called here takes no parameters. An exception thrown
        // inside the menu reaches the test wrapped in a TargetInvocationException.
        m.Invoke(target, null);
    }

    static GameObject Go(string name, Vector3 pos, Transform parent = null, bool active = true) {
        // The object is deactivated before any component is added, so an inactive object's
        // components never run Awake.
        var go = new GameObject(name);
        go.SetActive(active);
        // With the default null parent the object stays at the scene root.
        go.transform.SetParent(parent);
        // This sets the world position after parenting, so the local position is whatever places
        // the object at pos under its parent.
        go.transform.position = pos;
        return go;
    }

    /// <summary>
    /// Keeps the text of Assert-type log entries in logging order; the BugController tests compare
    /// these against the messages Validate and Init report.
    /// </summary>
    string[] Asserts() { return log.Where(l => l.type == LogType.Assert).Select(l => l.text).ToArray(); }

    // ---- CopyAnimatedTransforms

    [Fact]
    public void CopyAnimatedTransformsBuildsTPoseSourcesAndCopiesThePose() {
        // Target rig (sampler on its pivot): Hips, Hips/Spine. Source rig: the same bones under other names, its
        // spine bone turned 90 degrees about y at rest.
        var targ = Go("Targ", Vector3.zero);
        var tHips = Go("Hips", new Vector3(0, 1, 0), targ.transform).transform;
        var tSpine = Go("Spine", new Vector3(0, 1.5f, 0), tHips).transform;
        // The sampler's bodyPartMasses is the list that the TP menus walk, in this order: hips,
        // then spine.
        var sampler = targ.AddComponent<ReferenceAnimatorSampler>();
        sampler.bodyPartMasses = new[] { tHips.gameObject.AddComponent<ReferenceBodyPartMass>(), tSpine.gameObject.AddComponent<ReferenceBodyPartMass>() };
        var src = Go("Src", Vector3.zero);
        var sHips = Go("SrcHips", new Vector3(0, 1, 0), src.transform).transform;
        var sSpine = Go("SrcSpine", new Vector3(0, 1.5f, 0), sHips).transform;
        // The 90-degree rest yaw on the source spine is the offset that the TP children later have
        // to cancel.
        sSpine.rotation = Quaternion.Euler(0, 90, 0);
        var cat = Go("Copier", Vector3.zero).AddComponent<CopyAnimatedTransforms>();
        cat.srcBaseFramePivot = src.transform;
        cat.targBaseFramePivot = targ.transform;
        cat.srcHips = sHips;
        cat.targHips = tHips;

        // The assertions check one TP_ child per body part, placed on its bone with identity local
        // rotation, so each TP_ starts with identity world rotation here.
        Menu(cat, "CreateTP_SRCs_GameObjsForBodyPartMasses");
        Assert.True(Logged("Created 2"));
        var tpHips = tHips.Find("TP_Hips");
        var tpSpine = tSpine.Find("TP_Spine");
        Near(tSpine.position, tpSpine.position);
        Near(Quaternion.identity, tpSpine.localRotation);
        // Running the menu a second time creates nothing and logs one error per part, two in
        // total.
        Menu(cat, "CreateTP_SRCs_GameObjsForBodyPartMasses");    // each part has one now
        Assert.True(Logged("Created 0"));
        Assert.Equal(2, log.Count(l => l.type == LogType.Error && l.text.EndsWith(" already has a TP_ child")));

        // Despite its name, this one looks under the target hips, for the sampler's parts by name.
        Menu(cat, "Find TP Transforms Under Src Root From Reference BodyPartMasses On Targ");
        // This menu collects the sampler's own bone transforms, not their TP_ children, in
        // bodyPartMasses order.
        Assert.Equal(new[] { tHips, tSpine }, cat.TP_Src_transforms);

        // The user drags each TP_ into the source bone it belongs to (the rigs in T-pose).
        tpHips.SetParent(sHips, true);
        tpSpine.SetParent(sSpine, true);
        Menu(cat, "Find TP Transforms Under Src Root");
        Assert.Equal(new[] { tpHips, tpSpine }, cat.TP_Src_transforms);    // depth first (SrcSpine's subtree first), reversed
        // Each tuple holds a TP_ transform, the source bone it now sits under, and the target bone
        // it was created under.
        Menu(cat, "Build Copy Touples from Src Transforms");
        Assert.Equal(new[] { (tpHips, sHips, tHips), (tpSpine, sSpine, tSpine) },
            cat.copyTouples.Select(c => (c.srcTP, c.srcTPparent, c.targ)));

        // Move to the target bones and back, keeping the world pose.
        var tpWorld = tpSpine.rotation;
        // The round trip reparents each TP_ to its target bone and back to its source bone, and
        // the world rotation and position survive both moves.
        Menu(cat, "Move TP Transforms Src To Target");
        Assert.Same(tSpine, tpSpine.parent);
        Assert.Same(tHips, tpHips.parent);
        Near(tpWorld, tpSpine.rotation);
        Menu(cat, "Move TP Transforms Target To Src");
        Assert.Same(sSpine, tpSpine.parent);
        Near(tSpine.position, tpSpine.position);

        // The source moves 2 along x and bends its spine 30 degrees about x: the target follows.
        src.transform.position = new Vector3(2, 0, 0);
        // Worked value: the source spine is now Euler(30,0,0)*Euler(0,90,0), and TP_Spine's local
        // Euler(0,-90,0) takes its world rotation to Euler(30,0,0). That is the rotation expected
        // on the target spine, because the source rest yaw cancels out.
        sSpine.rotation = Quaternion.Euler(30, 0, 0) * sSpine.rotation;
        Menu(cat, "Copy Pose");
        // The target root follows the source pivot to (2,0,0), so the target hips, one unit up,
        // end at (2,1,0).
        Near(new Vector3(2, 0, 0), targ.transform.position);
        Near(new Vector3(2, 1, 0), tHips.position);
        Near(Quaternion.Euler(30, 0, 0), tSpine.rotation);

        // Pairs built from another list: nothing moves.
        cat.TP_Src_transforms = new[] { tpSpine };
        Menu(cat, "Move TP Transforms Src To Target");
        Assert.True(Logged("Must have good TPSrc Transforms and Copy Touples"));
        Assert.Same(sSpine, tpSpine.parent);
    }

    // ---- ReferenceRigAllInOneSettingsComponent

    [Fact]
    public void ApplySettingsWiresTheRigCurvesAndReplacesTheClip() {
        // Inactive, so the sampler, DoAnimation and Animation components do not run Awake before
        // Apply Settings.
        var go = Go("RefRig", Vector3.zero, active: false);
        var sampler = go.AddComponent<ReferenceAnimatorSampler>();
        var doAnim = go.AddComponent<DoAnimation>();
        var anim = go.AddComponent<Animation>();
        var old = new AnimationClip { name = "Old" };
        anim.clip = old;
        var comp = go.AddComponent<ReferenceRigAllInOneSettingsComponent>();
        comp.settings.physicsRig = Go("Phys", Vector3.zero, active: false).AddComponent<MapMultiBodyBaseToRefModel>();
        comp.settings.rootMotionCurves = ScriptableObject.CreateInstance<RootMotionAnimationCurvesScriptableObject>();
        comp.settings.animationClip = new AnimationClip { name = "WalkClip" };

        // One menu call pushes the settings into three components: the physics rig into the
        // sampler, the curves into DoAnimation, and the clip into Animation.
        Menu(comp, "Apply Settings");
        Assert.Same(comp.settings.physicsRig, sampler.physicsModel);
        Assert.Same(comp.settings.rootMotionCurves, doAnim.rootMotionCurves);
        Assert.Same(comp.settings.animationClip, anim.clip);
        // The Animation ends with exactly one state, named after the new clip and holding it; no
        // state remains for the old clip.
        Assert.Equal(new[] { ("WalkClip", comp.settings.animationClip) }, anim.Cast<AnimationState>().Select(st => (st.name, st.clip)));
    }

    // ---- PhysicsRig2AnimRigMap

    /// <summary>Physics hips (no joint) and a child jointed to it, turned 30 degrees about x, both yawed 90; an anim
    /// rig aligned with it.</summary>
    static PhysicsRig2AnimRigMap LimbMap() {
        // Both physics bones are siblings under the rig root, so the joint, not the hierarchy,
        // tells the setup which bone is the parent.
        var phys = Go("Phys", Vector3.zero, active: false);
        var rig = phys.AddComponent<MapMultiBodyBaseToRefModel>();
        var yaw = Quaternion.Euler(0, 90, 0);
        var hips = Go("Hips", new Vector3(0, 1, 0), phys.transform);
        hips.transform.rotation = yaw;
        var hipsRb = hips.AddComponent<Rigidbody>();
        var child = Go("Child", new Vector3(0, 1.5f, 0), phys.transform);
        // The child's rotation relative to the hips is Euler(30,0,0), because the shared 90-degree
        // yaw cancels.
        child.transform.rotation = yaw * Quaternion.Euler(30, 0, 0);
        child.AddComponent<Rigidbody>();
        // Connecting the joint to the hips rigidbody is what makes the hips the child's physics
        // parent.
        child.AddComponent<ConfigurableJoint>().connectedBody = hipsRb;
        var pHips = hips.AddComponent<MultiBodyBodyPartMass>();
        pHips.role = ReferenceBodyPartMass.Role.Pelvis;
        var pChild = child.AddComponent<MultiBodyBodyPartMass>();
        pChild.role = ReferenceBodyPartMass.Role.Head;
        rig.bodyPartMasses = new[] { pHips, pChild };

        var anim = Go("Anim", Vector3.zero, active: false);
        // The anim bones copy the physics bones' world pose, so the anim-parent-to-physics-parent
        // offsets come out as identity.
        var aHips = Go("AHips", hips.transform.position, anim.transform).transform;
        aHips.rotation = hips.transform.rotation;
        var aChild = Go("AChild", child.transform.position, aHips).transform;
        aChild.rotation = child.transform.rotation;
        var map = anim.AddComponent<PhysicsRig2AnimRigMap>();
        map.physicsRig = rig;
        map.limbMappings = new[] {
            new PhysicsRig2AnimRigMap.LimbMapping { physicsBone = pHips, animBone = aHips },
            new PhysicsRig2AnimRigMap.LimbMapping { physicsBone = pChild, animBone = aChild } };
        return map;
    }

    [Fact]
    public void CalcRotationsSetupFindsParentsAndRestRotations() {
        var map = LimbMap();
        Menu(map, "Calc Rotations Setup");
        PhysicsRig2AnimRigMap.LimbMapping root = map.limbMappings[0], lm = map.limbMappings[1];
        // The setup stores the child's ConfigurableJoint in myJoint and resolves both parents: the
        // physics parent through the joint, the anim parent through the hierarchy.
        Assert.Same(lm.physicsBone.GetComponent<ConfigurableJoint>(), lm.physicsBone.myJoint);
        Assert.Same(root.physicsBone, lm.physicsBoneParent);
        Assert.Same(root.animBone, lm.animBoneParent);
        Assert.Null(root.physicsBoneParent);
        // Worked value: inverse(yaw) * yaw * Euler(30,0,0) = Euler(30,0,0) is the rest local
        // rotation in both rigs.
        Near(Quaternion.Euler(30, 0, 0), lm.animBoneDefaultLocalRot);
        Near(Quaternion.Euler(30, 0, 0), lm.physicsBoneDefaultLocalRot);
        Near(Quaternion.identity, lm.animParent2PhysicsParent_animParent);
        Near(Quaternion.identity, lm.animParent2PhysicsParent_physParent);
        // The root has no parent, so all four of its rotations stay at exactly identity.
        foreach (var q in new[] { root.animBoneDefaultLocalRot, root.physicsBoneDefaultLocalRot,
                     root.animParent2PhysicsParent_animParent, root.animParent2PhysicsParent_physParent }) {
            Assert.Equal(Quaternion.identity, q);
        }
    }

    [Fact]
    public void LoadPoseMaskNamesOneUnsetEntryPerBodyPart() {
        var map = LimbMap();
        map.loadieGPlanPoseMask = ScriptableObject.CreateInstance<GPlanPoseMask>();
        // A stale entry is set up so the assertion shows that the menu replaces the list rather
        // than appending to it.
        map.loadieGPlanPoseMask.mask = new[] { new GPlanPoseMask.LimbMask { name = "Old", uses = true } };
        Menu(map, "Load Pose Mask");
        // The result has one entry per physics body part, named after its GameObject and in
        // bodyPartMasses order, with uses false.
        Assert.Equal(new[] { ("Hips", false), ("Child", false) }, map.loadieGPlanPoseMask.mask.Select(m => (m.name, m.uses)));
    }

    // ---- RewardPoseMask

    [Fact]
    public void GetLimbsFromPhysicsModelListsTheAgentsPartsAtWeightOne() {
        var agentGo = Go("Agent", Vector3.zero, active: false);
        var rig = agentGo.AddComponent<MapMultiBodyBaseToRefModel>();
        // Each body part is a child of the agent object that also holds the rig.
        rig.bodyPartMasses = new[] { "Hips", "Leg" }.Select(n => Go(n, Vector3.zero, agentGo.transform).AddComponent<MultiBodyBodyPartMass>()).ToArray();
        var agent = agentGo.AddComponent<BugCrawlerAgent>();
        var rewarderGo = Go("Rewarder", Vector3.zero, active: false);
        // RewarderGeneral's agent link is the route from the mask to the agent's rig.
        rewarderGo.AddComponent<RewarderGeneral>().agent = agent;
        var mask = rewarderGo.AddComponent<RewardPoseMask>();
        // A pre-existing entry with weight 0.5 shows that the rebuild drops old weights.
        mask.limbs = new[] { new RewardPoseMask.LimbMask { limb = rig.bodyPartMasses[1], maskWeight = 0.5f } };

        Menu(mask, "GetLimbsFromPhysicsModel");
        Assert.Same(rig, mask.refModel);
        // After the rebuild every body part appears once, in rig order, at weight 1.
        Assert.Equal(rig.bodyPartMasses.Select(p => (p, 1f)), mask.limbs.Select(l => (l.limb, l.maskWeight)));
    }

    // ---- RewardConfigSourceRefClips, RewardConfigStartPoseChooserClips

    /// <summary>A reference clip object (sampler and DoAnimation) named name, with root-motion curves from 0 to 2 s:
    /// VelocityX 0 at both ends, VelocityZ constant 1.5, AngularVelocityY rising linearly from 0 to 1.</summary>
    static ReferenceAnimatorSampler RefClip(string name) {
        var go = Go(name, Vector3.zero, active: false);
        var sampler = go.AddComponent<ReferenceAnimatorSampler>();
        var rmc = ScriptableObject.CreateInstance<RootMotionAnimationCurvesScriptableObject>();
        // Equal end values with flat default tangents make VelocityX a constant 0; VelocityZ works
        // the same way at 1.5.
        rmc.VelocityX = new AnimationCurve(new Keyframe(0, 0), new Keyframe(2, 0));
        rmc.VelocityZ = new AnimationCurve(new Keyframe(0, 1.5f), new Keyframe(2, 1.5f));
        // End tangents of 0.5 match the slope (1-0)/2, so the curve is exactly 0.5*t; for example,
        // it is 0.4 at 0.8 s.
        rmc.AngularVelocityY = new AnimationCurve(new Keyframe(0, 0) { outTangent = 0.5f }, new Keyframe(2, 1) { inTangent = 0.5f });
        go.AddComponent<DoAnimation>().rootMotionCurves = rmc;
        return sampler;
    }

    static RewardConfigSourceRefClips SourceClips() {
        var c = Go("Stage0", Vector3.zero, active: false).AddComponent<RewardConfigSourceRefClips>();
        // WalkRef uses the custom scheme over 1..2 s and keeps the default weight. TurnRef has
        // weight 2.5 and useAnimStartAndEnd with the same times, so the tests can tell the two
        // schemes apart.
        c.sourcReferenceClips = new[] {
            new RewarderSimpleComponent.SrcReferenceClip { clip = RefClip("WalkRef"), pelvisAlignmentConstraintWhenAlignForCompare = Align.alignPositionAndRotationFull,
                randomSampleScheme = new RewarderSimpleComponent.RefClipRoot.RandomSampleSchemeData { randomSampleScheme = Scheme.custom, randomSampleStartTime = 1f, randomSampleEndTime = 2f } },
            new RewarderSimpleComponent.SrcReferenceClip { clip = RefClip("TurnRef"), weight = 2.5f, pelvisAlignmentConstraintWhenAlignForCompare = Align.alignPosYto0,
                randomSampleScheme = new RewarderSimpleComponent.RefClipRoot.RandomSampleSchemeData { randomSampleScheme = Scheme.useAnimStartAndEnd, randomSampleStartTime = 1f, randomSampleEndTime = 2f } } };
        return c;
    }

    [Fact]
    public void SourceRefClipsGrabNamesLabelsWeightClipAndAlignment() {
        var c = SourceClips();
        Menu(c, "Grab Names");
        // The label format is "(wt:" weight ") : " clip name " : " alignment enum name; WalkRef's
        // unset weight prints as 1.
        Assert.Equal(new[] { "(wt:1) : WalkRef : alignPositionAndRotationFull", "(wt:2.5) : TurnRef : alignPosYto0" },
            c.sourcReferenceClips.Select(s => s.name));
    }

    [Fact]
    public void CopyBlendTreeValuesAveragesTheInnerEightRootMotionSamples() {
        var c = SourceClips();
        // This multiplier scales only the speed values; the 0.45 turn rate is unscaled.
        c.SPEED_MULTIPLIER_COPY_SPEEDS = 2f;
        Menu(c, "Copy BlendTree Walk-Turn Values To Clips");
        // Samples at 0.2 .. 1.6 s: the turn rate averages (0.1 + ... + 0.8) / 8 = 0.45; the speeds are scaled by 2.
        var s = c.sourcReferenceClips[0];
        // The blend-tree fields hold the turn rate in X (0.45), the forward speed in Y (1.5*2 = 3)
        // and the sideways speed in Z (0*2 = 0).
        Near(new Vector3(0.45f, 3f, 0f), new Vector3(s.rewarderBlendTreeX, s.rewarderBlendTreeY, s.rewarderBlendTreeZ));
    }

    [Fact]
    public void ChangeClipStartEndSettingsDividesOnlyCustomSchemesBy1_25() {
        var c = SourceClips();
        Menu(c, "Change Clip Start End Settings");
        // Only the custom entry changes: 1/1.25 = 0.8 and 2/1.25 = 1.6. The useAnimStartAndEnd
        // entry keeps 1 and 2.
        Assert.Equal(new[] { (0.8f, 1.6f), (1f, 2f) },
            c.sourcReferenceClips.Select(s => (s.randomSampleScheme.randomSampleStartTime, s.randomSampleScheme.randomSampleEndTime)));
    }

    [Fact]
    public void StartPoseClipsGrabNamesLabelsWeightClipAndAlignment() {
        var c = Go("Stage0", Vector3.zero, active: false).AddComponent<RewardConfigStartPoseChooserClips>();
        c.startClips = new[] { new RandomStartPoseChooser.StartClip { clip = RefClip("IdleRef"), weight = 3f,
            pelvisAlignmentConstraintWhenAlignForCompare = Align.alignPosXZandRotation2Dflat } };
        Menu(c, "Grab Names");
        // Start-pose clips use the same label format, here with the explicit weight 3.
        Assert.Equal("(wt:3) : IdleRef : alignPosXZandRotation2Dflat", c.startClips[0].name);
    }

    // ---- MultiBodyBodyPartMass

    [Fact]
    public void CalcColliderBoundsMeasuresFromTheCentreOfMass() {
        // These objects are active and carry rigidbodies, so the centre of mass exists when the
        // menu measures from it.
        var box = Go("Box", new Vector3(1, 2, 3));
        box.AddComponent<BoxCollider>().size = new Vector3(1, 2, 4);
        box.AddComponent<Rigidbody>();
        var boxPart = box.AddComponent<MultiBodyBodyPartMass>();
        var cap = Go("Capsule", new Vector3(-3, 1, 0));
        var capsule = cap.AddComponent<CapsuleCollider>();
        capsule.radius = 0.25f;
        capsule.height = 2f;
        cap.AddComponent<Rigidbody>();
        var capPart = cap.AddComponent<MultiBodyBodyPartMass>();

        Menu(boxPart, "CalcColliderBoundsMinDimensionAndCenter");
        Menu(capPart, "CalcColliderBoundsMinDimensionAndCenter");
        // The box: 0.6 of its smallest half extent, and its corner's distance; the lone capsule: its radius.
        Near(Vector3.zero, boxPart.myColliderBoundsCenter_local);
        // Worked value: the box's half extents are (0.5,1,2); 0.6 times the smallest, 0.5, gives
        // 0.3. The corner distance is sqrt(0.5²+1²+2²).
        Assert.Equal(0.3f, boxPart.myColliderBoundsMinDimension, 4);
        Assert.Equal(Mathf.Sqrt(0.25f + 1f + 4f), boxPart.myColliderBoundsMaxDimension, 4);
        Assert.Equal(0.25f, capPart.myColliderBoundsMinDimension, 4);
        // The capsule's bounds have half extents (0.25,1,0.25) along its default y axis, and the
        // maximum is that box's corner distance.
        Assert.Equal(Mathf.Sqrt(0.0625f + 1f + 0.0625f), capPart.myColliderBoundsMaxDimension, 4);
    }

    // ---- GiantBugRodLegController, GiantBugRodLegsPhysicsRigController (on the rod-leg crawler's scene)

    [Fact]
    public void SetupAlignAllLegsPutsRodAndTipAlongEachPivotForward() {
        var s = RodLegScene.Build();
        var legs = s.legs.Select(l => l.GetComponent<GiantBugRodLegController>()).ToArray();
        // Only leg 0 gets a pitch and yaw, so that leg shows the rod following the full pivot
        // rotation while the tip keeps only the yaw.
        legs[0].rootPivot.rotation = Quaternion.Euler(-20, 30, 0);    // pitched up and yawed
        Menu(s.rigController, "Setup Align All Legs And Feet");
        foreach (var leg in legs) {
            var pivot = leg.rootPivot;
            var parts = leg.GetComponent<BugLegMotor>().bodyParts;
            // The rod sits 1.5 and the tip 3 along the pivot's forward.
            Near(pivot.position + pivot.forward * 1.5f, parts[0].transform.position);
            Near(pivot.position + pivot.forward * 3f, parts[1].transform.position);
            Near(pivot.rotation, parts[0].transform.rotation);
        }
        // The tip keeps the yaw only.
        Near(Quaternion.Euler(0, 30, 0), legs[0].GetComponent<BugLegMotor>().bodyParts[1].transform.rotation);
    }

    [Fact]
    public void SetAllLegsToDefaultDrivesEachRodToRestAtFullStrength() {
        var s = RodLegScene.Build();
        // The expected drive strengths come from the first brain's powered-ragdoll
        // articulated-body profile.
        var profile = s.master.allBrains[0].brainConfig.poweredRagdollProfiles.articulatedBodySettings;
        var joints = s.legs.Select(l => l.GetComponent<ConfigurableJoint>()).ToArray();
        // Non-rest targets are set first so the assertions show the reset.
        foreach (var j in joints) {
            j.targetRotation = Quaternion.Euler(10, 0, 0);
            j.targetPosition = new Vector3(0, 0, 1);
        }
        Menu(s.rigController, "Set all legs to default");
        foreach (var j in joints) {
            Near(Quaternion.identity, j.targetRotation);
            Near(Vector3.zero, j.targetPosition);
            // Slerp spring equals the profile maximum, damper equals spring times
            // springDamperFraction, and the z drive gets the translation maximum.
            Assert.Equal(profile.maxRotSpringStrength, j.slerpDrive.positionSpring);
            Assert.Equal(profile.maxRotSpringStrength * profile.springDamperFraction, j.slerpDrive.positionDamper, 3);
            Assert.Equal(profile.maxTransZSpringStrength, j.zDrive.positionSpring);
        }
    }

    // ---- BugController

    /// <summary>A 19-body bug as Validate wants it: hips, three torso parts in a chain, four legs a side of two
    /// joints (upper, foot with FootRewardInfo), each upper jointed to the hips or a torso part.</summary>
    class Bug {
        public BugController ctrl;
        public MultiBodyBodyPartMass hips;
        public readonly List<MultiBodyBodyPartMass> torso = new List<MultiBodyBodyPartMass>(), feet = new List<MultiBodyBodyPartMass>();
        public readonly List<BugLegMotor> left = new List<BugLegMotor>(), right = new List<BugLegMotor>();

        public Bug() {
            var bug = Go("Bug", Vector3.zero);
            var rig = bug.AddComponent<MapMultiBodyBaseToRefModel>();
            ctrl = bug.AddComponent<BugController>();
            var parts = new List<MultiBodyBodyPartMass>();
            hips = Part(bug, "Hips", new Vector3(0, 1, 0), new Vector3(1, 0.2f, 1), null, parts);
            // T1 is jointed to the hips and each later torso part to the one before it, at z =
            // 1.5, 3 and 4.5.
            for (int i = 1; i <= 3; i++) { torso.Add(Part(bug, "T" + i, new Vector3(0, 1, 1.5f * i), new Vector3(1, 0.2f, 1), i == 1 ? hips : torso[i - 2], parts)); }
            foreach (var side in new[] { -1, 1 }) {
                for (int k = 0; k < 4; k++) {
                    // The upper of leg k is jointed to the hips for k = 0 and to torso part k-1
                    // otherwise. It sits at x = ±1, and its foot sits further out at x = ±2, y =
                    // 0.25.
                    var upper = Part(bug, "U" + side + k, new Vector3(side, 1, 1.5f * k), new Vector3(0.4f, 0.2f, 0.2f), k == 0 ? hips : torso[k - 1], parts);
                    var foot = Part(bug, "F" + side + k, new Vector3(2 * side, 0.25f, 1.5f * k), Vector3.one * 0.5f, upper, parts);
                    foot.gameObject.AddComponent<FootRewardInfo>();
                    feet.Add(foot);
                    var motor = upper.gameObject.AddComponent<BugLegMotor>();
                    motor.joints = new[] { upper.GetComponent<ConfigurableJoint>(), foot.GetComponent<ConfigurableJoint>() };
                    // Three motors per joint matches the quaternion_3DOF joints' three degrees of
                    // freedom.
                    motor.numMotors = new[] { 3, 3 };
                    (side < 0 ? left : right).Add(motor);
                }
            }
            // The parts list order is hips, torso chain, then each upper followed by its foot,
            // left side first; Validate checks this order.
            rig.bodyPartMasses = parts.ToArray();
            ctrl.hips = hips;
            ctrl.torsoBodyParts = torso.ToArray();
            // The legs array holds left legs then right legs, so legs[0] is the left front leg.
            ctrl.legs = left.Concat(right).ToArray();
            ctrl.leftLegs = left.ToArray();
            ctrl.rightLegs = right.ToArray();
            ctrl.feet = feet.ToArray();
        }

        static MultiBodyBodyPartMass Part(GameObject bug, string name, Vector3 pos, Vector3 size, MultiBodyBodyPartMass connected, List<MultiBodyBodyPartMass> parts) {
            var go = Go(name, pos, bug.transform);
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<Rigidbody>();
            // Only a part with a connected body gets a joint; the hips have none.
            if (connected != null) { go.AddComponent<ConfigurableJoint>().connectedBody = connected.GetComponent<Rigidbody>(); }
            var part = go.AddComponent<MultiBodyBodyPartMass>();
            // Unjointed parts get noJoint with 0 degrees of freedom; jointed ones get
            // quaternion_3DOF with 3.
            part.jointDriveType = connected == null ? MultiBodyBodyPartMass.JointDriveType.noJoint : MultiBodyBodyPartMass.JointDriveType.quaternion_3DOF;
            part.numJntDegreesOfFreedom = connected == null ? 0 : 3;
            parts.Add(part);
            return part;
        }
    }

    /// <summary>What Validate logs on a good rig in edit mode: one assert per foot, as only MultiBodyBodyPartMass.Init
    /// sets myFootRewardInfo.</summary>
    static readonly string[] GoodRigAsserts = Enumerable.Range(0, 8)
        .Select(i => "foot indexed in slot " + i + " requires a FoodRewardInfoPhysxController attatched to do the foot placement reward calculation.")
        .ToArray();

    [Fact]
    public void BugControllerValidateOnAGoodRigLogsOnlyTheFootAsserts() {
        var b = new Bug();
        Menu(b.ctrl, "Validate");
        Assert.Equal(GoodRigAsserts, Asserts());
        // Validate fills each leg's bodyParts from the MultiBodyBodyPartMass on each of its
        // joints, in joint order.
        Assert.Equal(b.ctrl.legs[0].joints.Select(j => j.GetComponent<MultiBodyBodyPartMass>()), b.ctrl.legs[0].bodyParts);

        // The torso out of chain order and a leg on both sides.
        log.Clear();
        // Swapping T1 and T2 breaks the chain order; the count below expects two order asserts
        // from it.
        b.ctrl.torsoBodyParts = new[] { b.torso[1], b.torso[0], b.torso[2] };
        // Appending right[0] to the left legs puts one leg on both sides.
        b.ctrl.leftLegs = b.left.Append(b.right[0]).ToArray();
        Menu(b.ctrl, "Validate");
        var asserts = Asserts();
        Assert.Equal(2, asserts.Count(a => a.StartsWith("Bodyparts in the MapMultiBodyBaseToRefModel must be in the order")));
        Assert.Equal(1, asserts.Count(a => a == "Assertion failed"));    // the sides overlap
    }

    [Fact]
    public void BugControllerInitDrivesSpineAndLegsAndSetsHipsAndLegsApart() {
        var b = new Bug();
        // Worked value: the hips box ends at x = 0.5 and upper R0 starts at x = 0.8, so a 2-unit
        // sweep along +x reaches it before Init.
        var hipsRb = b.hips.GetComponent<Rigidbody>();
        var upperR0 = b.right[0].joints[0].GetComponent<Collider>();
        Assert.Contains(hipsRb.SweepTestAll(Vector3.right, 2f), h => h.collider == upperR0);

        Menu(b.ctrl, "Init");
        Assert.True(Logged("TODO each BodyPartMass should know how to get its forward and up."));
        // Init reports the same eight foot asserts as Validate and nothing more.
        Assert.Equal(GoodRigAsserts, Asserts());
        // Torso parts 1.. get the spine drive; the first keeps its own.
        Assert.Equal(0f, b.torso[0].GetComponent<ConfigurableJoint>().slerpDrive.positionSpring);
        foreach (var t in b.torso.Skip(1)) {
            var j = t.GetComponent<ConfigurableJoint>();
            foreach (var d in new[] { j.slerpDrive, j.angularXDrive, j.angularYZDrive }) {
                // The expected triple is maximum force 3000, spring 1000 and damper 50 on all
                // three drives.
                Assert.Equal((3000f, 1000f, 50f), (d.maximumForce, d.positionSpring, d.positionDamper));
            }
        }
        foreach (var j in b.ctrl.legs.SelectMany(l => l.joints)) {
            // Every leg joint's slerp drive gets maximum force 1000, spring 1000 and damper 50.
            Assert.Equal((1000f, 1000f, 50f), (j.slerpDrive.maximumForce, j.slerpDrive.positionSpring, j.slerpDrive.positionDamper));
        }
        // The hips and each leg's first part no longer collide.
        Assert.DoesNotContain(hipsRb.SweepTestAll(Vector3.right, 2f), h => h.collider == upperR0);
    }

    [Fact]
    public void MeasureLegExtensionLogsTheFarthestFootFromTheHips() {
        var b = new Bug();
        // Collider bounds must be computed on the feet and hips before Measure Leg Extension runs.
        foreach (var p in b.feet.Append(b.hips)) { Menu(p, "CalcColliderBoundsMinDimensionAndCenter"); }    // its precondition
        Menu(b.ctrl, "Measure Leg Extension");
        var line = log.Single(l => l.text.StartsWith("Max ")).text;
        // Worked value: the farthest foot is a k = 3 foot at (±2, 0.25, 4.5) against the hips at
        // (0,1,0), giving sqrt(4 + 0.75² + 4.5²). Parsing uses the invariant culture so the
        // decimal point does not depend on locale.
        Assert.Equal(Mathf.Sqrt(4f + 0.75f * 0.75f + 4.5f * 4.5f), float.Parse(line.Substring(4), System.Globalization.CultureInfo.InvariantCulture), 4);
    }

    // ---- BugRodLegsKinematicWalker (its physics twin: the rod-leg crawler's rig)

    [Fact]
    public void KinematicWalkerSetupWiresAlignsAndPivotsOnThePhysicsRig() {
        var s = RodLegScene.Build();
        var phys = s.master.GetComponent<BugController>();
        // Placing each physics rod's joint anchor at its local (0,0.35,0) sets where the kinematic
        // root pivot should appear.
        foreach (var leg in phys.legs) { leg.joints[0].anchor = new Vector3(0, 0.35f, 0); }    // the rod's top
        var root = Go("KinematicBug", Vector3.zero, active: false);
        var w = root.AddComponent<BugRodLegsKinematicWalker>();
        w.physicsRigBodyTwin = s.master.GetComponent<MapMultiBodyBaseToRefModel>();
        w.baseFrame = Go("BaseFrame", Vector3.zero, root.transform).transform;
        // The kinematic torso twins sit exactly on their physics counterparts; only the legs start
        // offset.
        w.torsoBodyParts = phys.torsoBodyParts.Select(p => Go("K" + p.name, p.transform.position, root.transform).AddComponent<ReferenceBodyPartMass>()).ToArray();
        var off = new Vector3(0, 0, 0.5f);    // the kinematic legs start out of place
        w.legs = phys.legs.Select(m => {
            var rod = Go("K" + m.name, m.bodyParts[0].transform.position + off, root.transform);
            var leg = rod.AddComponent<BugRodLegsKinematicWalkerLeg>();
            leg.legSegments = new[] { rod.AddComponent<ReferenceBodyPartMass>(),
                Go("K" + m.bodyParts[1].name, m.bodyParts[1].transform.position + off, root.transform).AddComponent<ReferenceBodyPartMass>() };
            return leg;
        }).ToArray();
        // The scene has four legs: the first two go to the left side and the other two to the
        // right.
        w.leftLegs = w.legs.Take(2).ToArray();
        w.rightLegs = w.legs.Skip(2).ToArray();

        // Twins first; a leg off its twin gets no pivot.
        Menu(w, "Setup Wire up Kinematic And Physics rigs");
        Assert.Equal(phys.torsoBodyParts, w.torsoBodyParts.Select(t => t.twin));
        Assert.Equal(phys.legs.SelectMany(m => m.bodyParts), w.legs.SelectMany(l => l.legSegments.Select(g => g.twin)));
        // The first wiring pass links all twins but logs one error per misaligned leg, four in
        // total, and creates no pivot.
        Assert.Equal(4, log.Count(l => l.type == LogType.Error && l.text.EndsWith(" leg not aligned not creating twin.")));
        Assert.All(w.legs, l => Assert.Null(l.rootPivot));

        // The align menu moves each kinematic segment onto its twin's position, which clears the
        // misalignment.
        Menu(w, "Setup_AlignLegsWithPhysicsModel");
        foreach (var g in w.legs.SelectMany(l => l.legSegments)) { Near(g.twin.transform.position, g.transform.position); }

        Menu(w, "Setup Wire up Kinematic And Physics rigs");
        var hips = w.torsoBodyParts[0].transform;
        foreach (var leg in w.legs) {
            Assert.Same(hips, leg.rootPivot.parent);    // the kinematic twin of the body the rod is jointed to
            // The second pass creates each pivot at the rod's position plus the anchor offset
            // (0,0.35,0), under the hips twin.
            Near(leg.transform.position + new Vector3(0, 0.35f, 0), leg.rootPivot.position);
            var foot = leg.GetFoot().transform.position - hips.position;
            // The stored offset is the foot relative to the hips with y zeroed.
            Near(new Vector3(foot.x, 0, foot.z), leg.offsetFromRotationCenter_baseFrameXZ);
        }
        // Each side front to back: the lower index is the forward neighbour.
        Assert.Equal(new (BugRodLegsKinematicWalkerLeg, BugRodLegsKinematicWalkerLeg)[] { (null, w.legs[1]), (w.legs[0], null), (null, w.legs[3]), (w.legs[2], null) },
            w.legs.Select(l => (l.neighbourForward, l.neighbourReverse)));

        // Yawing the hips 20 degrees shows that the base frame takes the hips' rotation.
        hips.rotation = Quaternion.Euler(0, 20, 0);
        Menu(w, "Position Base Frame");
        // The base frame sits at the mean of the four foot positions.
        Near(w.legs.Aggregate(Vector3.zero, (a, l) => a + l.GetFoot().transform.position) / 4f, w.baseFrame.position);
        Near(hips.rotation, w.baseFrame.rotation);
    }

    // ---- AnimationRecorder

    [Fact]
    public void AnimationRecorderGrabNamesLabelsClipAndAnimator() {
        var go = Go("Recorder", Vector3.zero, active: false);
        var rec = go.AddComponent<AnimationRecorder>();
        var animator = Go("SrcRig", Vector3.zero, go.transform).AddComponent<Animator>();
        rec.clips = new[] { new AnimationRecorderSingle { animationClip = new AnimationClip { name = "Walk" }, sourceAnimator = animator } };
        Menu(rec, "Grab Names");
        // The label is the clip name, two spaces, then the animator's ToString in parentheses,
        // which Unity formats as "name (type)".
        Assert.Equal("Walk  (SrcRig (UnityEngine.Animator))", rec.clips[0].name);
    }
}
