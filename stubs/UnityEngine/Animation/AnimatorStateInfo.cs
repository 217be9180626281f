// Stand-in for the Unity engine: AnimatorStateInfo (the state a layer of an Animator is playing).
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        private readonly string m_Name;
        private readonly float m_Length;

        internal AnimatorStateInfo(string name, float length)
        {
            m_Name = name;
            m_Length = length;
        }

        /// <summary>Length of the state's clip, in seconds.</summary>
        public float length => m_Length;

        /// <summary>True when the state is called name (or "Layer.name").</summary>
        public bool IsName(string name)
        {
            if (m_Name == null || name == null) return false;
            return name == m_Name || name.EndsWith("." + m_Name);
        }
    }
}
