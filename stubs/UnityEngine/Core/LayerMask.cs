// Stand-in for the Unity engine: LayerMask (a bit mask of layers, and the project's layer-name table).
using System.Collections.Generic;

namespace UnityEngine {
    /// <summary>
    /// Layer names come from a fixed table here, not from the project's layer settings that Unity
    /// reads.
    /// </summary>
    public struct LayerMask {
        static readonly Dictionary<int, string> names = new Dictionary<int, string> {
            { 0, "Default" }, { 1, "TransparentFX" }, { 2, "Ignore Raycast" }, { 4, "Water" }, { 5, "UI" },
            { 8, "Player" }, { 9, "Ground" }
        };

        int mask;

        public int value {
            get { return mask; }
            set { mask = value; }
        }

        public static implicit operator int(LayerMask m) { return m.mask; }
        public static implicit operator LayerMask(int bits) { return new LayerMask { mask = bits }; }

        public static int NameToLayer(string layerName) {
            foreach (var kv in names) {
                if (kv.Value == layerName) { return kv.Key; }
            }
            return -1;
        }
    }
}
