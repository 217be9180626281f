// Stand-in for the Unity engine: the player loop (the engine's part: it steps the scene, as play mode does).
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>How a host (the example, a test) runs the scene: one Step is one fixed step and one frame.</summary>
    public static class PlayerLoop {
        static bool inStep;
        static readonly List<Object> pendingDestroy = new List<Object>();

        /// <summary>Start (once, for each behaviour not yet started), FixedUpdate, one physics step, Update, the
        /// Animators, LateUpdate; then the end of the frame (input, destroyed objects).</summary>
        public static void Step() {
            Application.isPlaying = true;
            Time.frameCount++;
            Time.time = Time.frameCount * Time.fixedDeltaTime;
            inStep = true;
            try {
                foreach (var b in Scene.ActiveBehaviours()) {
                    if (!b.started && IsLive(b)) {
                        b.started = true;
                        Scene.SendMessage(b, "Start");
                    }
                }
                Send("FixedUpdate");
                Physics.StepSimulation(Time.fixedDeltaTime);
                Send("Update");
                Animator.UpdateAll(Time.deltaTime);
                Send("LateUpdate");
                Input.EndFrame();
            } finally {
                inStep = false;
                FlushDestroyed();
            }
        }

        public static void Run(int steps) {
            for (int i = 0; i < steps; i++) { Step(); }
        }

        /// <summary>Drops the scene and resets time, physics and input, so that a test starts afresh.</summary>
        public static void Clear() {
            pendingDestroy.Clear();
            Scene.Clear();
            Time.Reset();
            Application.isPlaying = false;
            Physics.ResetState();
            Input.ResetState();
        }

        /// <summary>Keeps a GameObject (and its children) out of the scene as an asset, as a prefab is: it is not
        /// stepped or found, and Instantiate makes scene copies of it.</summary>
        public static void MakePrefab(GameObject go) {
            go.isAsset = true;
            foreach (Transform child in go.transform) { MakePrefab(child.gameObject); }
        }

        static bool IsLive(MonoBehaviour b) {
            return !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;
        }

        static void Send(string message) {
            foreach (var b in Scene.ActiveBehaviours()) {
                if (b.started && IsLive(b)) { Scene.SendMessage(b, message); }
            }
        }

        internal static void ScheduleDestroy(Object obj) {
            if (inStep) { pendingDestroy.Add(obj); } else { Scene.DestroyNow(obj); }
        }

        static void FlushDestroyed() {
            var batch = new List<Object>(pendingDestroy);
            pendingDestroy.Clear();
            foreach (var o in batch) { Scene.DestroyNow(o); }
        }
    }
}
