// Stand-in for the Unity engine: Animator (plays clips by state name, one per layer; no state machine, no transitions).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A state is a clip of runtimeAnimatorController.animationClips, found by its name. Each layer plays one
    /// state at a time. Update(dt) advances every layer by dt*speed and samples them into the hierarchy under
    /// this GameObject, layer 0 first; a layer of weight 0 is not applied, a weight below 1 moves the pose that
    /// far toward the layer's (an override blend). Layer 0 starts at weight 1, higher layers at 0.
    /// An enabled Animator on an active GameObject updates itself once per frame (UpdateAll, after Update).
    /// </summary>
    public class Animator : Behaviour
    {
        private sealed class Layer
        {
            public AnimationClip clip;
            public float time;
            public float weight;
        }

        // The playing state, held apart so that a copy made by Instantiate starts afresh (as Unity's does) instead of
        // sharing it: a copy finds a holder it does not own and makes its own, in the controller's default state.
        private sealed class PlayState
        {
            public Animator owner;
            public readonly List<Layer> layers = new List<Layer>();
            public readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        }

        private PlayState m_Play;
        private RuntimeAnimatorController m_Controller;

        private List<Layer> m_Layers => Own().layers;
        private Dictionary<string, float> m_Floats => Own().floats;

        private PlayState Own()
        {
            if (m_Play == null || m_Play.owner != this) {
                m_Play = new PlayState { owner = this };
                EnterDefaultState();
            }
            return m_Play;
        }

        /// <summary>Multiplies the dt of every update.</summary>
        public float speed { get; set; } = 1f;

        /// <summary>Kept, not used (no recorder here).</summary>
        public float playbackTime { get; set; }

        /// <summary>Assigning a controller stops every layer and starts its first clip on layer 0 at time 0 (the default state).</summary>
        public RuntimeAnimatorController runtimeAnimatorController {
            get { return m_Controller; }
            set {
                m_Controller = value;
                foreach (Layer l in m_Layers) {
                    l.clip = null;
                    l.time = 0f;
                }
                EnterDefaultState();
            }
        }

        private void EnterDefaultState()
        {
            AnimationClip[] clips = m_Controller != null ? m_Controller.animationClips : null;
            if (clips != null && clips.Length > 0 && clips[0] != null) {
                Layer l0 = GetLayer(0);
                l0.clip = clips[0];
                l0.time = 0f;
            }
        }

        /// <summary>Plays stateName on layer (-1 = 0) from normalizedTime; negative infinity keeps the time of a state already playing, else starts at 0.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            AnimationClip clip = FindClip(stateName);
            bool keepTime = float.IsNegativeInfinity(normalizedTime) || clip == null;
            PlayInFixedTime(stateName, layer, keepTime ? normalizedTime : normalizedTime * clip.length);
        }

        /// <summary>As Play, with the time in seconds.</summary>
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity)
        {
            AnimationClip clip = FindClip(stateName);
            if (clip == null) {
                Debug.LogWarning("Animator.GotoState: State could not be found");
                return;
            }
            Layer l = GetLayer(layer < 0 ? 0 : layer);
            bool same = l.clip == clip;
            l.clip = clip;
            if (!float.IsNegativeInfinity(fixedTime)) l.time = fixedTime;
            else if (!same) l.time = 0f;
        }

        /// <summary>Advances every layer by deltaTime*speed and samples the layers. Works on a disabled Animator too.</summary>
        public void Update(float deltaTime)
        {
            foreach (Layer l in m_Layers) {
                if (l.clip != null) l.time += deltaTime * speed;
            }
            foreach (Layer l in m_Layers) {
                if (l.clip == null || l.weight <= 0f) continue;
                l.clip.Sample(gameObject, SampleTime(l), l.weight);
            }
        }

        public void SetLayerWeight(int layerIndex, float weight)
        {
            GetLayer(layerIndex).weight = Math.Clamp(weight, 0f, 1f);
        }

        public float GetLayerWeight(int layerIndex)
        {
            return layerIndex < m_Layers.Count ? m_Layers[layerIndex].weight : (layerIndex == 0 ? 1f : 0f);
        }

        public void SetFloat(string name, float value)
        {
            m_Floats[name] = value;
        }

        public float GetFloat(string name)
        {
            float v;
            return m_Floats.TryGetValue(name, out v) ? v : 0f;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Layer l = layerIndex >= 0 && layerIndex < m_Layers.Count ? m_Layers[layerIndex] : null;
            if (l == null || l.clip == null) return new AnimatorStateInfo(0f);
            return new AnimatorStateInfo(l.clip.length);
        }

        /// <summary>The clip playing on the layer, or an empty array.</summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            Layer l = layerIndex >= 0 && layerIndex < m_Layers.Count ? m_Layers[layerIndex] : null;
            if (l == null || l.clip == null) return new AnimatorClipInfo[0];
            return new[] { new AnimatorClipInfo(l.clip, l.weight) };
        }

        /// <summary>The loop's hook, once per frame after Update: updates every enabled Animator on an active GameObject that plays a state.</summary>
        internal static void UpdateAll(float dt)
        {
            foreach (Animator a in FindObjectsOfType<Animator>()) {
                if (a == null || !a.enabled || !a.gameObject.activeInHierarchy) continue;
                if (a.m_Layers.Exists(l => l.clip != null)) a.Update(dt);
            }
        }

        private Layer GetLayer(int index)
        {
            while (m_Layers.Count <= index) {
                m_Layers.Add(new Layer { weight = m_Layers.Count == 0 ? 1f : 0f });
            }
            return m_Layers[index];
        }

        // Loop clips wrap; others hold their ends.
        private static float SampleTime(Layer l)
        {
            float t = l.clip.WrapTime(l.time);
            return l.clip.wrapMode == WrapMode.Loop ? t : Math.Clamp(t, 0f, l.clip.length);
        }

        private AnimationClip FindClip(string stateName)
        {
            AnimationClip[] clips = m_Controller != null ? m_Controller.animationClips : null;
            if (clips == null || stateName == null) return null;
            int dot = stateName.LastIndexOf('.');
            string shortName = dot >= 0 ? stateName.Substring(dot + 1) : stateName;
            foreach (AnimationClip c in clips) {
                if (c != null && (c.name == stateName || c.name == shortName)) return c;
            }
            return null;
        }
    }
}
