// Stand-in for the Unity engine: Time (the clock of the loop; one step is one fixed step and one frame).
namespace UnityEngine {
    public static class Time {
        static float fixedStep = 0.02f;

        /// <summary>Time at the current step; after n steps it reads n * fixedDeltaTime.</summary>
        public static float time { get; internal set; }
        public static float fixedTime => time;
        public static float deltaTime => fixedStep;
        public static int frameCount { get; internal set; }

        public static float fixedDeltaTime {
            get { return fixedStep; }
            set { fixedStep = value; }
        }

        internal static void Reset() {
            time = 0f;
            frameCount = 0;
            fixedStep = 0.02f;
        }
    }
}
