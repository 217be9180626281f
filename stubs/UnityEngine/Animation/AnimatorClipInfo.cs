// Stand-in for the Unity engine: AnimatorClipInfo (the clip a layer of an Animator is playing).
namespace UnityEngine
{
    public struct AnimatorClipInfo
    {
        private readonly AnimationClip m_Clip;
        private readonly float m_Weight;

        internal AnimatorClipInfo(AnimationClip clip, float weight)
        {
            m_Clip = clip;
            m_Weight = weight;
        }

        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }
}
