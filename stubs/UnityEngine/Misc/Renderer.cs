// Stand-in for the Unity engine: Renderer and MeshRenderer (enabled and materials are kept; nothing is drawn).
namespace UnityEngine {
    public class Renderer : Component {
        Material shared;

        public bool enabled { get; set; } = true;

        /// <summary>The material asset, shared with other renderers.</summary>
        public Material sharedMaterial {
            get { return shared; }
            set { shared = value; }
        }

        /// <summary>This renderer's own material: on first use a copy of the shared one (a blank one if there is
        /// none) is made and put in its place, as Unity does; later reads give the same copy. Setting it sets the material in use.</summary>
        public Material material {
            get {
                if (ReferenceEquals(shared, null) || shared.owner != this) {
                    var copy = new Material(shared);
                    copy.name = (ReferenceEquals(shared, null) ? "Default-Material" : shared.name) + " (Instance)";
                    copy.owner = this;
                    shared = copy;
                }
                return shared;
            }
            set { shared = value; }
        }
    }

    public class MeshRenderer : Renderer {
    }
}
