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
            return new AnimationState(clip, name) { speed = speed, enabled = enabled, weight = weight, wrapMode = wrapMode };
        }

        public string name { get; set; }
        public AnimationClip clip { get; internal set; }

        /// <summary>Time in the clip, in seconds; Animation.Sample() poses at this time.</summary>
        public float time { get; set; }

        public float normalizedTime {
            get { float len = length; return len > 0f ? time / len : 0f; }
            set { time = value * length; }
        }

        public float speed { get; set; } = 1f;
        public float length => clip != null ? clip.length : 0f;

        /// <summary>Only enabled states are sampled. States start enabled (as the default clip's is when it plays automatically).</summary>
        public bool enabled { get; set; } = true;

        /// <summary>1 overwrites the pose; less moves it only part of the way.</summary>
        public float weight { get; set; } = 1f;

        /// <summary>Default uses the clip's wrapMode.</summary>
        public WrapMode wrapMode { get; set; }
    }
}
