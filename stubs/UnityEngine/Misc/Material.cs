// Stand-in for the Unity engine: Material (named colours; nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine {
    public class Material : Object {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        /// <summary>The Renderer whose own instance this is (Renderer.material makes one copy per renderer).</summary>
        internal Renderer owner;

        /// <summary>A copy of the source: its name and colours. A null source gives a blank material (Unity throws),
        /// so scenes built in C# need not give their renderers materials.</summary>
        public Material(Material source) {
            if (ReferenceEquals(source, null)) { return; }
            name = source.name;
            foreach (var kv in source.colors) { colors[kv.Key] = kv.Value; }
        }

        public void SetColor(string name, Color value) { colors[name] = value; }

        /// <summary>The colour set under the name, or (0,0,0,0) if none was set.</summary>
        public Color GetColor(string name) {
            Color c;
            return colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f);
        }
    }
}
