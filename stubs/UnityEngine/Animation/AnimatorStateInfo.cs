// Stand-in for the Unity engine: AnimatorStateInfo (the state a layer of an Animator is playing).
namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        private readonly float m_Length;

        internal AnimatorStateInfo(float length)
        {
            m_Length = length;
        }

        /// <summary>Length of the state's clip, in seconds.</summary>
        public float length => m_Length;
    }
}
