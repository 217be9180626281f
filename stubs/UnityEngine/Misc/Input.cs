// Stand-in for the Unity engine: Input (keys and axes whose state the host sets).
using System;
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// The legacy input manager with Unity's default "Jump" button and axes. There is no device: the host (the
    /// example, a test) presses and releases keys and sets axes; src/ reads them as in Unity. One PlayerLoop step
    /// is one frame: a key pressed before a step reads as GetKeyDown during that whole step (FixedUpdate, Update,
    /// LateUpdate) and no longer after it. Axes keep the value set until set again or PlayerLoop.Clear; GetAxis is
    /// not smoothed (it equals GetAxisRaw).
    /// </summary>
    public static class Input {
        static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> axisValues = new Dictionary<string, float>();

        // Default axes driven by keys (negative keys, positive keys); the mouse axes only by SetAxis.
        static readonly Dictionary<string, KeyCode[][]> axisKeys = new Dictionary<string, KeyCode[][]> {
            { "Horizontal", new[] { new[] { KeyCode.LeftArrow, KeyCode.A }, new[] { KeyCode.RightArrow, KeyCode.D } } },
            { "Vertical", new[] { new[] { KeyCode.DownArrow, KeyCode.S }, new[] { KeyCode.UpArrow, KeyCode.W } } },
        };
        static readonly HashSet<string> defaultAxes = new HashSet<string> {
            "Horizontal", "Vertical", "Mouse X", "Mouse Y", "Mouse ScrollWheel"
        };

        /// <summary>Unity's key names for letters ("t") and "space"; an unknown name throws, as in Unity.</summary>
        static KeyCode KeyFromName(string name) {
            if (name != null && name.Length == 1 && name[0] >= 'a' && name[0] <= 'z') {
                return KeyCode.A + (name[0] - 'a');
            }
            if (name == "space") {
                return KeyCode.Space;
            }
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }

        // ---- host side ----

        /// <summary>Presses (down = true) or releases a key. A press is GetKeyDown for the next (or current) step.</summary>
        public static void SetKey(KeyCode key, bool down) {
            if (down) {
                if (keysHeld.Add(key)) { keysDown.Add(key); }
            } else {
                keysHeld.Remove(key);
            }
        }

        /// <summary>Presses or releases a key by Unity's key name ("t").</summary>
        public static void SetKey(string name, bool down) { SetKey(KeyFromName(name), down); }

        /// <summary>Sets one of the default axes ("Mouse X" ...); it keeps the value until set again.</summary>
        public static void SetAxis(string axisName, float value) {
            Check(axisName);
            axisValues[axisName] = value;
        }

        // ---- loop hooks ----

        /// <summary>End of a step: what went down this step is no longer "this step".</summary>
        internal static void EndFrame() { keysDown.Clear(); }

        /// <summary>Everything released, axes 0 (PlayerLoop.Clear).</summary>
        internal static void ResetState() {
            keysHeld.Clear();
            keysDown.Clear();
            axisValues.Clear();
        }

        // ---- what src/ reads ----

        public static bool GetKey(KeyCode key) { return keysHeld.Contains(key); }
        public static bool GetKey(string name) { return GetKey(KeyFromName(name)); }
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }

        /// <summary>"Jump" is the Space key, as in Unity's default input manager.</summary>
        public static bool GetButtonDown(string buttonName) {
            if (buttonName != "Jump") { throw new ArgumentException("Input Button " + buttonName + " is not setup."); }
            return GetKeyDown(KeyCode.Space);
        }

        /// <summary>The axis value; the stand-in does not smooth, so this is GetAxisRaw.</summary>
        public static float GetAxis(string axisName) { return GetAxisRaw(axisName); }

        /// <summary>The value set by the host or, for Horizontal/Vertical, by the keys held (-1, 0, 1), whichever is larger in size.</summary>
        public static float GetAxisRaw(string axisName) {
            Check(axisName);
            float set;
            axisValues.TryGetValue(axisName, out set);
            KeyCode[][] keys;
            if (!axisKeys.TryGetValue(axisName, out keys)) { return set; }
            float fromKeys = (AnyHeld(keys[1]) ? 1f : 0f) - (AnyHeld(keys[0]) ? 1f : 0f);
            return Math.Abs(set) >= Math.Abs(fromKeys) ? set : fromKeys;
        }

        static void Check(string axisName) {
            if (axisName == null || !defaultAxes.Contains(axisName)) {
                throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        static bool AnyHeld(KeyCode[] keys) {
            foreach (var k in keys) {
                if (keysHeld.Contains(k)) { return true; }
            }
            return false;
        }
    }
}
