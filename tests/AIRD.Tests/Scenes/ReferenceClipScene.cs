using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A reference clip rig, built as Unity's scene loading would leave it: one GameObject (built inactive, its fields
/// set, then activated) holding the Animation or Animator, a ReferenceAnimatorSampler and a DoAnimation, with a
/// root child ("Root", the sampler's rootAnim) and under it a chain of bones, bone 0 the pelvis. Each bone carries
/// a ReferenceBodyPartMass. The clip's curves bind to the bones by their path from the clip GameObject
/// (<see cref="PathOf"/>). Used by the clip-sampling tests and by the reward scene.
/// </summary>
public class ReferenceClipRig {
    public enum Backend { Animation, Animator, None }

    /// <summary>One bone: its parent (an index into the bone list, -1 = the root), local position, role, and
    /// the physics body part it copies (twin; null = none).</summary>
    public class Bone {
        public string name;
        public int parent = -1;
        public Vector3 localPosition;
        public ReferenceBodyPartMass.Role role;
        public MultiBodyBodyPartMass twin;
        public bool isEndEffector;
    }

    public GameObject go;
    public Transform root;
    public Transform[] bones;
    public ReferenceBodyPartMass[] parts;
    public ReferenceAnimatorSampler sampler;
    public DoAnimation doAnimation;
    public AnimationClip clip;

    /// <summary>The path of bone i from the clip GameObject, as a clip curve names it ("Root/Hips/Leg").</summary>
    public static string PathOf(IList<Bone> bones, int i) {
        string path = bones[i].name;
        for (int p = bones[i].parent; p >= 0; p = bones[p].parent) { path = bones[p].name + "/" + path; }
        return "Root/" + path;
    }

    /// <summary>Builds the rig under parent (null = scene root). The Animation/Animator plays clip; DoAnimation uses
    /// poser with rootMotion, doAnimate as given; the sampler's physicsModel is physicsModel.</summary>
    public static ReferenceClipRig Build(string name, Transform parent, IList<Bone> boneSpecs, AnimationClip clip,
        RootMotionAnimationCurvesScriptableObject rootMotion, Backend backend, MapMultiBodyBaseToRefModel physicsModel,
        DoAnimation.AnimPoserType poser = DoAnimation.AnimPoserType.FromAnimation, bool doAnimate = true) {
        var r = new ReferenceClipRig { clip = clip };
        r.go = new GameObject(name);
        r.go.SetActive(false);
        if (parent != null) { r.go.transform.SetParent(parent, false); }
        r.root = new GameObject("Root").transform;
        r.root.SetParent(r.go.transform, false);
        r.bones = new Transform[boneSpecs.Count];
        r.parts = new ReferenceBodyPartMass[boneSpecs.Count];
        for (int i = 0; i < boneSpecs.Count; i++) {
            var b = boneSpecs[i];
            var t = new GameObject(b.name).transform;
            t.SetParent(b.parent < 0 ? r.root : r.bones[b.parent], false);
            t.localPosition = b.localPosition;
            r.bones[i] = t;
            var part = t.gameObject.AddComponent<ReferenceBodyPartMass>();
            part.role = b.role;
            part.twin = b.twin;
            part.isEndEffector = b.isEndEffector;
            r.parts[i] = part;
        }
        if (backend == Backend.Animation) {
            r.go.AddComponent<Animation>().clip = clip;
        } else if (backend == Backend.Animator) {
            r.go.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { clip } };
        }
        r.sampler = r.go.AddComponent<ReferenceAnimatorSampler>();
        r.sampler.rootAnim = r.root;
        r.sampler.animRigBasePelvis = r.bones[0];
        r.sampler.myBones = r.bones;
        r.sampler.bodyPartMasses = r.parts;
        r.sampler.physicsModel = physicsModel;
        r.doAnimation = r.go.AddComponent<DoAnimation>();
        r.doAnimation.animPoserType = poser;
        r.doAnimation.doAnimate = doAnimate;
        r.doAnimation.rootMotionCurves = rootMotion;
        r.go.SetActive(true);
        return r;
    }

    /// <summary>A piecewise-linear curve through (time, value) pairs: each key's tangents are the slopes either side.</summary>
    public static AnimationCurve Line(params float[] timeValue) {
        int n = timeValue.Length / 2;
        var keys = new Keyframe[n];
        for (int i = 0; i < n; i++) {
            keys[i] = new Keyframe(timeValue[2 * i], timeValue[2 * i + 1]);
        }
        for (int i = 0; i < n; i++) {
            float left = i > 0 ? Slope(keys[i - 1], keys[i]) : 0f;
            float right = i < n - 1 ? Slope(keys[i], keys[i + 1]) : 0f;
            keys[i].inTangent = i > 0 ? left : right;
            keys[i].outTangent = i < n - 1 ? right : left;
        }
        return new AnimationCurve(keys);
    }

    static float Slope(Keyframe a, Keyframe b) { return (b.value - a.value) / (b.time - a.time); }

    /// <summary>Root-motion curves over [start, end]: translation tx/ty/tz, no turning, velocity vx/vy/vz, no angular
    /// velocity (null curves are constant 0).</summary>
    public static RootMotionAnimationCurvesScriptableObject RootMotion(float start, float end,
        AnimationCurve tx = null, AnimationCurve ty = null, AnimationCurve tz = null,
        AnimationCurve vx = null, AnimationCurve vy = null, AnimationCurve vz = null) {
        var rm = ScriptableObject.CreateInstance<RootMotionAnimationCurvesScriptableObject>();
        rm.sampleStart = start;
        rm.sampleEnd = end;
        rm.MotionTx = tx ?? Line(start, 0f);
        rm.MotionTy = ty ?? Line(start, 0f);
        rm.MotionTz = tz ?? Line(start, 0f);
        rm.MotionQx = Line(start, 0f);
        rm.MotionQy = Line(start, 0f);
        rm.MotionQz = Line(start, 0f);
        rm.MotionQw = Line(start, 1f);
        rm.VelocityX = vx ?? Line(start, 0f, end, 0f);    // its key range is the clip's span to the blend-tree tools
        rm.VelocityY = vy ?? Line(start, 0f);
        rm.VelocityZ = vz ?? Line(start, 0f);
        rm.AngularVelocityX = Line(start, 0f);
        rm.AngularVelocityY = Line(start, 0f);
        rm.AngularVelocityZ = Line(start, 0f);
        return rm;
    }

    /// <summary>Binds a turn about x of the bone at path, from deg0 at t0 to deg1 at t1, as m_LocalRotation curves.</summary>
    public static void TurnX(AnimationClip clip, string path, float t0, float deg0, float t1, float deg1) {
        float h0 = deg0 * Mathf.Deg2Rad / 2f, h1 = deg1 * Mathf.Deg2Rad / 2f;
        clip.SetCurve(path, typeof(Transform), "m_LocalRotation.x", Line(t0, Mathf.Sin(h0), t1, Mathf.Sin(h1)));
        clip.SetCurve(path, typeof(Transform), "m_LocalRotation.y", Line(t0, 0f, t1, 0f));
        clip.SetCurve(path, typeof(Transform), "m_LocalRotation.z", Line(t0, 0f, t1, 0f));
        clip.SetCurve(path, typeof(Transform), "m_LocalRotation.w", Line(t0, Mathf.Cos(h0), t1, Mathf.Cos(h1)));
    }

    /// <summary>The local rotation the TurnX curves give at time t (the four curve values, normalized as a
    /// sampled rotation is).</summary>
    public static Quaternion TurnXAt(float t0, float deg0, float t1, float deg1, float t) {
        float h0 = deg0 * Mathf.Deg2Rad / 2f, h1 = deg1 * Mathf.Deg2Rad / 2f;
        var q = new Quaternion(Line(t0, Mathf.Sin(h0), t1, Mathf.Sin(h1)).Evaluate(t), 0f, 0f,
            Line(t0, Mathf.Cos(h0), t1, Mathf.Cos(h1)).Evaluate(t));
        q.Normalize();
        return q;
    }
}
