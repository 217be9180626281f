// Stand-in for the Unity engine: AnimationState (one clip of a legacy Animation, with its time and speed).
namespace UnityEngine
{
    public class AnimationState
    {
        internal AnimationState(AnimationClip clip, string name)
        {
            this.clip = clip;
            this.name = name;
        }

        internal AnimationState CopyFresh()
        {
            return new AnimationState(clip, name) { speed = speed };
        }

        public string name { get; set; }
        public AnimationClip clip { get; internal set; }

        /// <summary>Time in the clip, in seconds; Animation.Sample() poses at this time.</summary>
        public float time { get; set; }

        public float speed { get; set; } = 1f;
    }
}
