// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (parts attached to a GameObject).
using System;

namespace UnityEngine {
    /// <summary>
    /// Forwards lookups, name and tag to the owning GameObject. The owner is still returned after
    /// Destroy, whereas Unity throws a MissingReferenceException when a destroyed component's
    /// gameObject is read.
    /// </summary>
    public class Component : Object {
        GameObject owner;

        internal bool awoken;
        internal bool started;

        internal virtual void Attach(GameObject go) { owner = go; }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        internal override string GetName() { return owner != null ? owner.name : base.GetName(); }
        internal override void SetName(string value) {
            if (owner != null) { owner.name = value; } else { base.SetName(value); }
        }

        public string tag {
            get { return owner.tag; }
            set { owner.tag = value; }
        }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public T[] GetComponents<T>() { return owner.GetComponents<T>(); }
        public Component[] GetComponents(Type type) { return owner.GetComponents(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return owner.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return owner.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
        public Component GetComponentInParent(Type type) { return owner.GetComponentInParent(type); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return owner.GetComponentsInParent<T>(includeInactive); }
    }

    public class Behaviour : Component {
        bool isEnabled = true;

        public bool enabled {
            get { return isEnabled; }
            set {
                if (value == isEnabled) { return; }
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && awoken) {
                    Scene.SendMessage(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
    }
}
