// Stand-in for the Unity engine: GameObject (a named, layered, tagged holder of components in the scene).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    /// <summary>
    /// Holds a Transform and the added components, and answers lookups over them and the Transform
    /// tree, skipping destroyed ones. Layer and tag are plain fields that take any value, whereas
    /// Unity accepts only layers 0 to 31 and tags defined in the project. FindGameObjectWithTag
    /// gives null for an undefined tag here, unlike Unity, which throws.
    /// </summary>
    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform ownTransform;
        bool active = true;
        internal bool isAsset;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) {
            this.name = name;
            ownTransform = new Transform();
            ownTransform.Attach(this);
            components.Add(ownTransform);
            Scene.Register(this);
        }

        public Transform transform => ownTransform;
        public GameObject gameObject => this;
        public bool activeSelf => active;

        public bool activeInHierarchy {
            get {
                if (!active || destroyed || isAsset) { return false; }
                var p = ownTransform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value) {
            if (value == active) { return; }
            bool wasActive = activeInHierarchy;
            active = value;
            bool isActive = activeInHierarchy;
            if (!wasActive && isActive) { Scene.OnBecameActive(this); }
            else if (wasActive && !isActive) { Scene.OnBecameInactive(this); }
        }

        internal void SetActiveSilently(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type) {
            var c = Scene.CreateComponent(type);
            c.Attach(this);
            components.Add(c);
            Serializer.FillNullFields(c);
            if (activeInHierarchy) { Scene.Awaken(c); }
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type) {
            return components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        }

        public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }

        public Component[] GetComponents(Type type) {
            return components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) {
            return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive = false) {
            return ComponentsInChildren(type, includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
            return ComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

        public Component GetComponentInParent(Type type) {
            return ComponentsInParent(type, false).FirstOrDefault();
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false) {
            return ComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();
        }

        IEnumerable<Component> ComponentsInChildren(Type type, bool includeInactive) {
            if (!includeInactive && !activeInHierarchy) { yield break; }
            foreach (var c in GetComponents(type)) { yield return c; }
            foreach (var child in ownTransform.Children) {
                foreach (var c in child.gameObject.ComponentsInChildren(type, includeInactive)) { yield return c; }
            }
        }

        IEnumerable<Component> ComponentsInParent(Type type, bool includeInactive) {
            for (var t = ownTransform; t != null; t = t.parent) {
                if (!includeInactive && !t.gameObject.activeInHierarchy) { continue; }
                foreach (var c in t.gameObject.GetComponents(type)) { yield return c; }
            }
        }

        public static GameObject FindGameObjectWithTag(string tag) {
            return Scene.FindObjects(typeof(GameObject)).Cast<GameObject>().FirstOrDefault(g => g.tag == tag);
        }
    }
}
