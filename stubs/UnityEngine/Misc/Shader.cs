// Stand-in for the Unity engine: Shader (the project's shaders are absent, so Find gives null).
namespace UnityEngine {
    public sealed class Shader : Object {
        Shader() { }

        /// <summary>Unity gives null for a shader it does not have; the stand-in has none.</summary>
        public static Shader Find(string name) { return null; }
    }
}
