// Stand-in for the Unity engine: Keyframe (one key of an AnimationCurve: time, value and the tangents either side).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        /// <summary>Set for keys made by AnimationCurve.AddKey(time, value), whose tangents follow their neighbours.</summary>
        internal bool autoTangents;

        /// <summary>A key with flat (zero) tangents.</summary>
        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
            autoTangents = false;
        }

        public float time
        {
            get { return m_Time; }
            set { m_Time = value; }
        }

        public float value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        /// <summary>Slope (value per second) arriving at the key from the left.</summary>
        public float inTangent
        {
            get { return m_InTangent; }
            set { m_InTangent = value; }
        }

        /// <summary>Slope (value per second) leaving the key to the right.</summary>
        public float outTangent
        {
            get { return m_OutTangent; }
            set { m_OutTangent = value; }
        }
    }
}
