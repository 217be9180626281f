// Stand-in for the Unity engine: Camera (its settings are kept; rendering draws nothing and only counts the renders).
namespace UnityEngine {
    [System.Flags]
    public enum DepthTextureMode {
        Depth = 1
    }

    public enum CameraClearFlags {
        Color = 2,
        Nothing = 4
    }

    public class Camera : Behaviour {
        public DepthTextureMode depthTextureMode { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;

        /// <summary>How many times RenderWithShader has rendered this camera. Not Unity's: no picture is made, so
        /// this is what a test reads to see that DownCamera renders its two passes each step.</summary>
        public int renderCount { get; private set; }

        internal Shader replacementShader { get; private set; }
        internal string replacementTag { get; private set; }

        public void SetReplacementShader(Shader shader, string replacementTag) {
            replacementShader = shader;
            this.replacementTag = replacementTag;
        }

        /// <summary>Renders the camera once with the shader (here: counts the render).</summary>
        public void RenderWithShader(Shader shader, string replacementTag) {
            renderCount++;
        }
    }
}
