using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>AnimationRecorder records a source Animator's clip on a small reference rig into a clip and root motion.</summary>
public class AnimationRecorderTests : SceneTest, System.IDisposable {
    readonly string outDir = Directory.CreateTempSubdirectory("aird-rec").FullName;

    void System.IDisposable.Dispose() { Directory.Delete(outDir, true); Dispose(); }

    GameObject source;
    Transform hips, leg;
    ReferenceAnimatorSampler refSamp;

    static GameObject Node(string name, Transform parent) {
        var go = new GameObject(name);
        go.SetActive(false);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    static AnimationCurve Line(float v0, float v1) {
        var c = new AnimationCurve();
        c.AddKey(0, v0);
        c.AddKey(1, v1);
        return c;
    }

    /// <summary>Source (Animator, root moving 2/s along z) / Ref (sampler) / Hips (moving 0.5/s along x) / Leg (turning 90° about x);
    /// the physics twins have their COM 0.5 below the joint.</summary>
    AnimationRecorder Build(int repeatClipIdx, params AnimationRecorderSingle[] extra) {
        var srcClip = new AnimationClip { name = "Walk" };
        srcClip.SetCurve("", typeof(Transform), "localPosition.z", Line(0, 2));
        srcClip.SetCurve("Ref/Hips", typeof(Transform), "localPosition.x", Line(0, .5f));
        srcClip.SetCurve("Ref/Hips", typeof(Transform), "localPosition.y", Line(1, 1));
        var legRot = Quaternion.AngleAxis(90, Vector3.right);
        srcClip.SetCurve("Ref/Hips/Leg", typeof(Transform), "localRotation.x", Line(0, legRot.x));
        srcClip.SetCurve("Ref/Hips/Leg", typeof(Transform), "localRotation.w", Line(1, legRot.w));

        source = Node("Source", null);
        source.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { srcClip } };
        var refGo = Node("Ref", source.transform);
        hips = Node("Hips", refGo.transform).transform;
        leg = Node("Leg", hips).transform;
        leg.localPosition = new Vector3(0, -.3f, 0);

        var phys = Node("Phys", null);
        var model = phys.AddComponent<MapMultiBodyBaseToRefModel>();
        ReferenceBodyPartMass Part(Transform t) {
            var twin = Node("P" + t.name, phys.transform);
            var rb = twin.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.centerOfMass = new Vector3(0, -.5f, 0);
            var part = t.gameObject.AddComponent<ReferenceBodyPartMass>();
            part.twin = twin.AddComponent<MultiBodyBodyPartMass>();
            return part;
        }
        refGo.AddComponent<DoAnimation>().animPoserType = DoAnimation.AnimPoserType.TestSinPoser;
        refSamp = refGo.AddComponent<ReferenceAnimatorSampler>();
        refSamp.rootAnim = refSamp.animRigBasePelvis = hips;
        refSamp.bodyPartMasses = new[] { Part(hips), Part(leg) };
        refSamp.physicsModel = model;

        var pivot = Node("BaseFrame", null).AddComponent<BaseFramePivotScript>();
        pivot.hips = hips;
        var rs = new AnimationRecorderSingle {
            srcAnimName = "Walk", refSamp = refSamp, sourceAnimator = source.GetComponent<Animator>(), baseFramePivotScript = pivot,
            animationClip = new AnimationClip(), animationClipRootMotion = ScriptableObject.CreateInstance<RootMotionAnimationCurvesScriptableObject>()
        };
        var recGo = Node("Recorder", null);
        var rec = recGo.AddComponent<AnimationRecorder>();
        rec.rootMotionVelocityScaleFactor = .5f;
        rec.nameRoot = "Bug";
        rec.outputFolder = outDir;
        rec.repeatClipIdx = repeatClipIdx;
        rec.clips = extra.Append(rs).ToArray();
        foreach (var go in new[] { source, refGo, hips.gameObject, leg.gameObject, phys, pivot.gameObject, recGo }) go.SetActive(true);
        foreach (Transform t in phys.transform) t.gameObject.SetActive(true);
        refSamp.Init(null);   // the sampler's "Init" menu: builds its COM helpers
        return rec;
    }

    [Fact]
    public void RecordsTheSourceClipAfterTwoSecondsAndSavesIt() {
        var rec = Build(-1);
        var rs = rec.clips[0];
        PlayerLoop.Run(200);   // 2 s wait, the start step, the clip (1 s) and 2 extra frames either side
        AssertNoExceptions();
        Assert.True(rs.didRecording);

        // Each recorded key holds the source pose at its time; the channels past the pose hold the COM in the hips frame
        // and its velocity (root 2/s along z, hips 0.5/s along x). The source is posed by its Animator, the recording
        // by the project's legacy-Animation poser with the recorded root motion.
        refSamp.gameObject.AddComponent<Animation>().clip = rs.animationClip;
        var recorded = new UnityAnimation_Animation(refSamp, rs.animationClipRootMotion);
        foreach (float t in new[] { 0f, .26f, .5f, 1f }) {
            rs.sourceAnimator.PlayInFixedTime(rs.srcAnimName, 0, t);
            rs.sourceAnimator.Update(0f);
            Vector3 hipsPos = hips.localPosition, legPos = leg.localPosition;
            Quaternion legRot = leg.localRotation;
            var legCom = hips.InverseTransformPoint(leg.TransformPoint(new Vector3(0, -.5f, 0)));
            hips.localPosition = leg.localPosition = Vector3.zero;
            leg.localRotation = Quaternion.identity;
            recorded.PoseModelNormalizedTime(refSamp, t);
            Near(hipsPos, hips.localPosition);
            Near(legPos, leg.localPosition);
            Near(legRot, leg.localRotation);
            Near(legCom, refSamp.bodyPartMasses[1].position_comPelvisFrm);
            Near(Quaternion.Inverse(hips.rotation) * leg.rotation, refSamp.bodyPartMasses[1].rotation_comPelvisFrm);
        }
        recorded.PoseModelNormalizedTime(refSamp, .5f);
        Near(new Vector3(.5f, 0, 2), refSamp.bodyPartMasses[0].velocity_comPelvisFrm, 1e-3f);
        Assert.Equal(1f, rs.animationClip.length, 3);

        // Root motion: the source root's local motion, its velocity in the base frame scaled by 0.5.
        var rm = rs.animationClipRootMotion;
        Assert.Equal(0f, rm.sampleStart);
        Assert.Equal(1f, rm.sampleEnd, 4);
        Assert.Equal(1f, rm.MotionTz.Evaluate(.5f), 3);
        Assert.Equal(1f, rm.VelocityZ.Evaluate(.5f), 3);
        Assert.Equal(1f, rm.maxSpeed, 3);

        // One curve per channel of each of the two parts, saved under outputFolder with the root-motion asset.
        var json = File.ReadAllText(Path.Combine(outDir, "BugWalk.json"));
        Assert.Equal(2 * AnimationRecorderSingle.TransformKeyframe.names.Length, json.Split("\"property\"").Length - 1);
        Assert.Contains("\"sampleEnd\"", File.ReadAllText(Path.Combine(outDir, "BugWalkRootMotion.json")));
    }

    [Fact]
    public void RepeatClipIdxRecordsThatClipWithoutSaving() {
        var rec = Build(1, new AnimationRecorderSingle());
        PlayerLoop.Run(200);
        AssertNoExceptions();
        Assert.False(rec.doSave);
        Assert.True(rec.clips[1].didRecording);
        Assert.False(rec.clips[0].didRecording);
        Assert.Empty(Directory.GetFiles(outDir));
    }
}
