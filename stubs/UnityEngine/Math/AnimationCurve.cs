// Stand-in for the Unity engine: AnimationCurve (keys sorted by time, evaluated with cubic Hermite segments).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A curve through keys sorted by time. Between two keys it is the cubic Hermite segment that uses
    /// the left key's outTangent and the right key's inTangent; before the first key and after the last
    /// it holds their values. An empty curve evaluates to 0.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
        private List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve()
        {
        }

        /// <summary>A curve with the given keys (sorted by time; the keys keep their tangents).</summary>
        public AnimationCurve(params Keyframe[] keys)
        {
            SetKeys(keys);
        }

        /// <summary>A copy of the keys. Setting replaces them all (sorted by time).</summary>
        public Keyframe[] keys
        {
            get { return m_Keys.ToArray(); }
            set { SetKeys(value); }
        }

        public int length { get { return m_Keys.Count; } }

        /// <summary>
        /// Adds a key at time with smooth tangents (the slope between its neighbours), and smooths the
        /// neighbours that were added this way too. Returns the key's index, or -1 (adding nothing) if a
        /// key already exists at that time.
        /// </summary>
        public int AddKey(float time, float value)
        {
            Keyframe key = new Keyframe(time, value);
            key.autoTangents = true;
            int index = Insert(key);
            if (index >= 0) {
                for (int i = index - 1; i <= index + 1; i++) {
                    if (i >= 0 && i < m_Keys.Count && m_Keys[i].autoTangents) {
                        SmoothTangents(i);
                    }
                }
            }
            return index;
        }

        /// <summary>Adds key as given. Returns its index, or -1 (adding nothing) if a key already exists at that time.</summary>
        public int AddKey(Keyframe key)
        {
            return Insert(key);
        }

        /// <summary>The value of the curve at time.</summary>
        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0) {
                return 0f;
            }
            Keyframe first = m_Keys[0];
            if (count == 1 || time <= first.time) {
                return first.value;
            }
            Keyframe last = m_Keys[count - 1];
            if (time >= last.time) {
                return last.value;
            }

            // Binary search for the segment [lo, lo + 1] that holds time.
            int lo = 0;
            int hi = count - 1;
            while (hi - lo > 1) {
                int mid = (lo + hi) / 2;
                if (m_Keys[mid].time <= time) {
                    lo = mid;
                } else {
                    hi = mid;
                }
            }
            return EvaluateSegment(m_Keys[lo], m_Keys[hi], time);
        }

        private static float EvaluateSegment(Keyframe k0, Keyframe k1, float time)
        {
            float dt = k1.time - k0.time;
            if (dt <= 0f) {
                return k1.value;
            }
            float m0 = k0.outTangent;
            float m1 = k1.inTangent;
            // An infinite tangent makes a step: hold the left value.
            if (float.IsInfinity(m0) || float.IsInfinity(m1)) {
                return k0.value;
            }
            float t = (time - k0.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * dt * m0 + h01 * k1.value + h11 * dt * m1;
        }

        private void SetKeys(Keyframe[] keys)
        {
            m_Keys = new List<Keyframe>();
            if (keys == null) {
                return;
            }
            for (int i = 0; i < keys.Length; i++) {
                Insert(keys[i]);
            }
        }

        /// <summary>Inserts key in time order; -1 if a key already has that time.</summary>
        private int Insert(Keyframe key)
        {
            int index = m_Keys.Count;
            if (index > 0 && key.time <= m_Keys[index - 1].time) {
                index = 0;
                while (index < m_Keys.Count && m_Keys[index].time < key.time) {
                    index++;
                }
            }
            if (index < m_Keys.Count && m_Keys[index].time == key.time) {
                return -1;
            }
            m_Keys.Insert(index, key);
            return index;
        }

        /// <summary>Sets both tangents of key i to the slope between its neighbours (one-sided at the ends, 0 alone).</summary>
        private void SmoothTangents(int i)
        {
            Keyframe key = m_Keys[i];
            float slope = 0f;
            if (m_Keys.Count > 1) {
                Keyframe prev = m_Keys[Math.Max(i - 1, 0)];
                Keyframe next = m_Keys[Math.Min(i + 1, m_Keys.Count - 1)];
                float dt = next.time - prev.time;
                if (dt > 0f) {
                    slope = (next.value - prev.value) / dt;
                }
            }
            key.inTangent = slope;
            key.outTangent = slope;
            m_Keys[i] = key;
        }
    }
}
