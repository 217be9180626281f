// Stand-in for the Unity engine: Material (a shader reference and named colours; nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine {
    public class Material : Object {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        /// <summary>The Renderer whose own instance this is (Renderer.material makes one copy per renderer).</summary>
        internal Renderer owner;

        /// <summary>A material of the shader (null is fine: Shader.Find gives null here). How a host makes one.</summary>
        public Material(Shader shader) {
            this.shader = shader;
        }

        /// <summary>A copy of the source: its shader, name and colours. A null source gives a blank material (Unity
        /// throws), so scenes built in C# need not give their renderers materials.</summary>
        public Material(Material source) {
            if (ReferenceEquals(source, null)) { return; }
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.colors) { colors[kv.Key] = kv.Value; }
        }

        public Shader shader { get; set; }

        /// <summary>The main colour, "_Color".</summary>
        public Color color {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public void SetColor(string name, Color value) { colors[name] = value; }

        /// <summary>The colour set under the name, or (0,0,0,0) if none was set.</summary>
        public Color GetColor(string name) {
            Color c;
            return colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f);
        }
    }
}
