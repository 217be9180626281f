// Stand-in for the Unity engine: Input (keys, mouse buttons, buttons and axes whose state the host sets).
using System;
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// The legacy input manager with Unity's default buttons and axes. There is no device: the host (the example,
    /// a test) presses and releases keys and sets axes with the Set* members; src/ reads them as in Unity.
    /// One PlayerLoop step is one frame: a key pressed before a step reads as GetKeyDown during that whole step
    /// (FixedUpdate, Update, LateUpdate) and no longer after it (EndFrame). Axes keep the value set until set
    /// again or PlayerLoop.Clear; GetAxis is not smoothed (it equals GetAxisRaw).
    /// </summary>
    public static class Input {
        static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> keysUp = new HashSet<KeyCode>();
        static readonly HashSet<string> buttonsHeld = new HashSet<string>();
        static readonly HashSet<string> buttonsDown = new HashSet<string>();
        static readonly Dictionary<string, float> axisValues = new Dictionary<string, float>();
        static readonly HashSet<string> hostAxes = new HashSet<string>();
        static readonly HashSet<string> hostButtons = new HashSet<string>();

        // Unity's default input manager: buttons and the keys that press them.
        static readonly Dictionary<string, KeyCode[]> buttonKeys = new Dictionary<string, KeyCode[]> {
            { "Jump", new[] { KeyCode.Space } },
            { "Fire1", new[] { KeyCode.LeftControl, KeyCode.Mouse0 } },
            { "Fire2", new[] { KeyCode.LeftAlt, KeyCode.Mouse1 } },
            { "Fire3", new[] { KeyCode.LeftShift, KeyCode.Mouse2 } },
            { "Submit", new[] { KeyCode.Return } },
            { "Cancel", new[] { KeyCode.Escape } },
        };

        // Default axes driven by keys (negative keys, positive keys); the mouse axes only by SetAxis.
        static readonly Dictionary<string, KeyCode[][]> axisKeys = new Dictionary<string, KeyCode[][]> {
            { "Horizontal", new[] { new[] { KeyCode.LeftArrow, KeyCode.A }, new[] { KeyCode.RightArrow, KeyCode.D } } },
            { "Vertical", new[] { new[] { KeyCode.DownArrow, KeyCode.S }, new[] { KeyCode.UpArrow, KeyCode.W } } },
        };
        static readonly HashSet<string> defaultAxes = new HashSet<string> {
            "Horizontal", "Vertical", "Mouse X", "Mouse Y", "Mouse ScrollWheel"
        };

        // Unity's key names, as GetKey(string) takes them ("t", "left shift", "space", "mouse 0" ...).
        static readonly Dictionary<string, KeyCode> keyNames = BuildKeyNames();

        static Dictionary<string, KeyCode> BuildKeyNames() {
            var names = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
            for (char c = 'a'; c <= 'z'; c++)
                names[c.ToString()] = KeyCode.A + (c - 'a');
            for (int i = 0; i <= 9; i++)
                names[i.ToString()] = KeyCode.Alpha0 + i;
            for (int i = 1; i <= 12; i++)
                names["f" + i] = KeyCode.F1 + (i - 1);
            for (int i = 0; i <= 6; i++)
                names["mouse " + i] = KeyCode.Mouse0 + i;
            names["space"] = KeyCode.Space;
            names["return"] = KeyCode.Return;
            names["escape"] = KeyCode.Escape;
            names["tab"] = KeyCode.Tab;
            names["backspace"] = KeyCode.Backspace;
            names["delete"] = KeyCode.Delete;
            names["insert"] = KeyCode.Insert;
            names["home"] = KeyCode.Home;
            names["end"] = KeyCode.End;
            names["page up"] = KeyCode.PageUp;
            names["page down"] = KeyCode.PageDown;
            names["up"] = KeyCode.UpArrow;
            names["down"] = KeyCode.DownArrow;
            names["left"] = KeyCode.LeftArrow;
            names["right"] = KeyCode.RightArrow;
            names["left shift"] = KeyCode.LeftShift;
            names["right shift"] = KeyCode.RightShift;
            names["left ctrl"] = KeyCode.LeftControl;
            names["right ctrl"] = KeyCode.RightControl;
            names["left alt"] = KeyCode.LeftAlt;
            names["right alt"] = KeyCode.RightAlt;
            return names;
        }

        static KeyCode KeyFromName(string name) {
            KeyCode key;
            if (name == null || !keyNames.TryGetValue(name, out key))
                throw new ArgumentException("Input Key named: " + name + " is unknown");
            return key;
        }

        static KeyCode MouseKey(int button) {
            if (button < 0 || button > 6)
                throw new ArgumentException("Invalid mouse button index " + button);
            return KeyCode.Mouse0 + button;
        }

        // ---- host side: press, release, set ----

        /// <summary>Presses (down = true) or releases a key. A press is GetKeyDown for the next (or current) step.</summary>
        public static void SetKey(KeyCode key, bool down) {
            if (down) {
                if (keysHeld.Add(key))
                    keysDown.Add(key);
            } else if (keysHeld.Remove(key)) {
                keysUp.Add(key);
            }
        }

        /// <summary>Presses or releases a key by Unity's key name ("t", "left shift", "space").</summary>
        public static void SetKey(string name, bool down) { SetKey(KeyFromName(name), down); }

        /// <summary>Presses or releases mouse button 0 (left), 1 (right), 2 (middle) ... 6.</summary>
        public static void SetMouseButton(int button, bool down) { SetKey(MouseKey(button), down); }

        /// <summary>Presses or releases a virtual button ("Jump", "Fire1" ...; a new name defines a new button). "Jump" is also pressed by Space.</summary>
        public static void SetButton(string buttonName, bool down) {
            if (buttonName == null)
                throw new ArgumentNullException(nameof(buttonName));
            if (!buttonKeys.ContainsKey(buttonName))
                hostButtons.Add(buttonName);
            if (down) {
                if (buttonsHeld.Add(buttonName))
                    buttonsDown.Add(buttonName);
            } else {
                buttonsHeld.Remove(buttonName);
            }
        }

        /// <summary>Sets an axis ("Horizontal", "Mouse X" ...); a new name defines a new axis. It keeps the value until set again.</summary>
        public static void SetAxis(string axisName, float value) {
            if (axisName == null)
                throw new ArgumentNullException(nameof(axisName));
            axisValues[axisName] = value;
            if (!defaultAxes.Contains(axisName))
                hostAxes.Add(axisName);
        }

        // ---- loop hooks ----

        /// <summary>End of a step: what went down or up this step is no longer "this step".</summary>
        internal static void EndFrame() {
            keysDown.Clear();
            keysUp.Clear();
            buttonsDown.Clear();
        }

        /// <summary>Everything released, axes 0, the host's own axes and buttons forgotten (PlayerLoop.Clear).</summary>
        internal static void ResetState() {
            keysHeld.Clear();
            buttonsHeld.Clear();
            EndFrame();
            axisValues.Clear();
            hostAxes.Clear();
            hostButtons.Clear();
        }

        // ---- what src/ reads ----

        public static bool GetKey(KeyCode key) { return keysHeld.Contains(key); }
        public static bool GetKey(string name) { return GetKey(KeyFromName(name)); }
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
        public static bool GetKeyDown(string name) { return GetKeyDown(KeyFromName(name)); }
        public static bool GetKeyUp(KeyCode key) { return keysUp.Contains(key); }
        public static bool GetKeyUp(string name) { return GetKeyUp(KeyFromName(name)); }

        public static bool GetMouseButton(int button) { return GetKey(MouseKey(button)); }

        public static bool GetButton(string buttonName) {
            return Button(buttonName, buttonsHeld, keysHeld);
        }

        public static bool GetButtonDown(string buttonName) {
            return Button(buttonName, buttonsDown, keysDown);
        }

        static bool Button(string buttonName, HashSet<string> buttons, HashSet<KeyCode> keys) {
            if (buttonName == null || !(buttonKeys.ContainsKey(buttonName) || hostButtons.Contains(buttonName)))
                throw new ArgumentException("Input Button " + buttonName + " is not setup.");
            if (buttons.Contains(buttonName))
                return true;
            KeyCode[] mapped;
            if (buttonKeys.TryGetValue(buttonName, out mapped))
                foreach (var k in mapped)
                    if (keys.Contains(k))
                        return true;
            return false;
        }

        /// <summary>The axis value; the stand-in does not smooth, so this is GetAxisRaw.</summary>
        public static float GetAxis(string axisName) { return GetAxisRaw(axisName); }

        /// <summary>The value set by the host or, for Horizontal/Vertical, by the keys held (-1, 0, 1), whichever is larger in size.</summary>
        public static float GetAxisRaw(string axisName) {
            if (axisName == null || !(defaultAxes.Contains(axisName) || hostAxes.Contains(axisName)))
                throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            float set;
            axisValues.TryGetValue(axisName, out set);
            KeyCode[][] keys;
            if (!axisKeys.TryGetValue(axisName, out keys))
                return set;
            float fromKeys = (AnyHeld(keys[1]) ? 1f : 0f) - (AnyHeld(keys[0]) ? 1f : 0f);
            return Math.Abs(set) >= Math.Abs(fromKeys) ? set : fromKeys;
        }

        static bool AnyHeld(KeyCode[] keys) {
            foreach (var k in keys)
                if (keysHeld.Contains(k))
                    return true;
            return false;
        }
    }
}
