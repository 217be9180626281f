// Stand-in for the Unity engine: Texture and RenderTexture (held in fields only; there is no readback).
namespace UnityEngine {
    public class Texture : Object {
    }

    public class RenderTexture : Texture {
    }
}
