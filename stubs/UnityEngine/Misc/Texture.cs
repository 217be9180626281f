// Stand-in for the Unity engine: Texture and RenderTexture (held in fields only; there is no readback).
namespace UnityEngine {
    public class Texture : Object {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class RenderTexture : Texture {
        public RenderTexture(int width, int height, int depth) {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; set; }
    }
}
