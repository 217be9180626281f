// Stand-in for the Unity engine: AnimationClip (curves bound by child path, component type and property; sampled into a hierarchy).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        private readonly List<AnimationBinding> m_Bindings = new List<AnimationBinding>();

        /// <summary>How time past the clip's end is treated (Loop repeats, others hold the ends).</summary>
        public WrapMode wrapMode { get; set; }

        /// <summary>The last key time over all curves, in seconds.</summary>
        public float length
        {
            get {
                float len = 0f;
                foreach (AnimationBinding b in m_Bindings) {
                    Keyframe[] keys = b.curve.keys;
                    if (keys != null && keys.Length > 0 && keys[keys.Length - 1].time > len) {
                        len = keys[keys.Length - 1].time;
                    }
                }
                return len;
            }
        }

        /// <summary>
        /// Binds curve to the property of the component of type on the child at relativePath ("" = the root).
        /// A curve for the same (path, type, property) is replaced; a null curve removes it.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            if (relativePath == null) relativePath = "";
            m_Bindings.RemoveAll(b => b.path == relativePath && b.type == type && b.property == propertyName);
            if (curve != null) {
                m_Bindings.Add(new AnimationBinding(relativePath, type, propertyName, curve));
            }
        }

        /// <summary>
        /// Writes every curve's value at time into the hierarchy under root. With weight below 1 each value moves
        /// that far from the current one toward the sampled one (Slerp for rotations).
        /// </summary>
        internal void Sample(GameObject root, float time, float weight = 1f)
        {
            if (root == null || weight <= 0f) return;
            if (weight > 1f) weight = 1f;
            Transform rootT = root.transform;
            Dictionary<Transform, AnimationBinding.TransformPose> poses = null;
            foreach (AnimationBinding b in m_Bindings) {
                Transform target = b.path.Length == 0 ? rootT : rootT.Find(b.path);
                if (target == null) continue;
                float value = b.curve.Evaluate(time);
                if (b.transformChannel >= 0) {
                    if (poses == null) poses = new Dictionary<Transform, AnimationBinding.TransformPose>();
                    AnimationBinding.TransformPose pose;
                    if (!poses.TryGetValue(target, out pose)) {
                        pose = new AnimationBinding.TransformPose();
                        poses.Add(target, pose);
                    }
                    pose.Set(b.transformChannel, b.component, value);
                } else {
                    b.WriteToComponent(target, value, weight);
                }
            }
            if (poses != null) {
                foreach (KeyValuePair<Transform, AnimationBinding.TransformPose> p in poses) {
                    p.Value.Apply(p.Key, weight);
                }
            }
        }

        /// <summary>time as the clip's wrapMode maps it into the clip.</summary>
        internal float WrapTime(float time)
        {
            WrapMode mode = wrapMode;
            float len = length;
            if (len <= 0f) return time;
            if (mode == WrapMode.Loop) {
                return time - MathF.Floor(time / len) * len;
            }
            return time;
        }
    }
}
