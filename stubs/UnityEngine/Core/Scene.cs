// Stand-in for the Unity engine: the loaded scene (its GameObjects, the message calls and the lifetime rules).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
    /// <summary>
    /// Keeps the scene's GameObjects in creation order and sends the lifetime messages: Awake on
    /// activation, OnEnable and OnDisable as activity changes, and OnDisable and OnDestroy on
    /// destruction. It also makes the copies for Instantiate, with references into the copied
    /// hierarchy remapped through one map. Behaviours that share an execution order run in
    /// instance-id order here, where Unity leaves that order undefined. Clear only marks objects
    /// destroyed and sends no OnDisable or OnDestroy, unlike Unity when it unloads a scene.
    /// Instantiate throws for any Object that is not a GameObject, component or ScriptableObject,
    /// whereas Unity can copy such objects.
    /// </summary>
    internal static class Scene {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) { objects.Add(go); }

        internal static void Clear() {
            foreach (var go in objects) {
                go.destroyed = true;
                foreach (var c in go.components) { c.destroyed = true; }
            }
            objects.Clear();
        }

        static bool InScene(GameObject go) { return !go.destroyed && !go.isAsset; }

        /// <summary>Active objects of the type (GameObjects or components, subclasses and interfaces included), in creation order.</summary>
        internal static IEnumerable<Object> FindObjects(Type type) {
            var live = objects.Where(g => InScene(g) && g.activeInHierarchy).ToList();
            if (type == typeof(GameObject) || type == typeof(Object)) {
                foreach (var g in live) { yield return g; }
                if (type == typeof(GameObject)) { yield break; }
            }
            foreach (var g in live) {
                foreach (var c in g.components.ToList()) {
                    if (!c.destroyed && type.IsInstanceOfType(c)) { yield return c; }
                }
            }
        }

        /// <summary>Every behaviour of the scene that can receive per-step messages now, lowest execution order first.</summary>
        internal static List<MonoBehaviour> ActiveBehaviours() {
            return objects.Where(g => InScene(g) && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>())
                .Where(b => !b.destroyed && b.enabled && b.awoken)
                .OrderBy(b => ExecutionOrder(b.GetType()))
                .ThenBy(b => b.InstanceId)
                .ToList();
        }

        static int ExecutionOrder(Type t) {
            var attr = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            return attr == null ? 0 : attr.order;
        }

        internal static Component CreateComponent(Type type) {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null) {
                return (Component)Activator.CreateInstance(type, true);
            }
            return (Component)RuntimeHelpers.GetUninitializedObject(type);
        }

        static MethodInfo FindMessage(Type type, string message) {
            MethodInfo m;
            if (messageCache.TryGetValue((type, message), out m)) { return m; }
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType) {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) { break; }
            }
            messageCache[(type, message)] = m;
            return m;
        }

        /// <summary>Calls a message on a script (a MonoBehaviour or ScriptableObject) if it has one; an exception is logged, as Unity does.</summary>
        internal static void SendMessage(Object target, string message) {
            if (!(target is MonoBehaviour) && !(target is ScriptableObject)) { return; }
            var m = FindMessage(target.GetType(), message);
            if (m == null) { return; }
            try {
                m.Invoke(target, null);
            } catch (TargetInvocationException e) {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        /// <summary>Awake, then OnEnable when enabled: for a component whose GameObject is (or became) active.</summary>
        internal static void Awaken(Component c) {
            if (c.destroyed) { return; }
            if (!c.awoken) {
                c.awoken = true;
                Serializer.FillNullFields(c);
                SendMessage(c, "Awake");
            }
            var b = c as Behaviour;
            if (b != null && b.enabled && !c.destroyed && c.gameObject.activeInHierarchy) {
                SendMessage(c, "OnEnable");
            }
        }

        internal static void OnBecameActive(GameObject go) {
            if (!go.activeInHierarchy) { return; }
            foreach (var c in go.components.ToList()) { Awaken(c); }
            foreach (var child in go.transform.Children.ToList()) {
                if (child.gameObject.activeSelf) { OnBecameActive(child.gameObject); }
            }
        }

        internal static void OnBecameInactive(GameObject go) {
            foreach (var c in go.components.ToList()) {
                var b = c as Behaviour;
                if (b != null && b.enabled && c.awoken && !c.destroyed) { SendMessage(c, "OnDisable"); }
            }
            foreach (var child in go.transform.Children.ToList()) {
                if (child.gameObject.activeSelf) { OnBecameInactive(child.gameObject); }
            }
        }

        internal static void DestroyNow(Object obj) {
            if (obj.destroyed) { return; }
            var go = obj as GameObject;
            if (go != null) {
                foreach (var child in go.transform.Children.ToList()) { DestroyNow(child.gameObject); }
                bool wasActive = go.activeInHierarchy;
                foreach (var c in go.components.ToList()) { DestroyComponent(c, wasActive); }
                go.transform.SetParentSilently(null);
                go.destroyed = true;
                objects.Remove(go);
                return;
            }
            var comp = obj as Component;
            if (comp != null) {
                if (comp is Transform) { DestroyNow(comp.gameObject); return; }
                DestroyComponent(comp, comp.gameObject.activeInHierarchy);
                comp.gameObject.components.Remove(comp);
                return;
            }
            obj.destroyed = true;
        }

        static void DestroyComponent(Component c, bool wasActive) {
            if (c.destroyed) { return; }
            var b = c as Behaviour;
            if (wasActive && b != null && b.enabled && c.awoken) { SendMessage(c, "OnDisable"); }
            if (c.awoken) { SendMessage(c, "OnDestroy"); }
            c.destroyed = true;
        }

        /// <summary>Copies a GameObject (with its children, components and field values) or a component's GameObject.</summary>
        internal static Object Instantiate(Object original) {
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) {
                var so = original as ScriptableObject;
                if (so == null) { throw new ArgumentException("The Object to instantiate is null or of an unsupported type."); }
                var copySo = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                Serializer.CopyFields(so, copySo, new Dictionary<Object, Object>());
                copySo.name = so.name + "(Clone)";
                return copySo;
            }
            var map = new Dictionary<Object, Object>();
            var copy = CopyHierarchy(srcGo, null, map);
            copy.name = srcGo.name + "(Clone)";
            foreach (var kv in map) {
                var srcComp = kv.Key as Component;
                if (srcComp != null && !(srcComp is Transform)) { Serializer.CopyFields(srcComp, kv.Value, map); }
            }
            copy.isAsset = false;
            if (copy.activeInHierarchy) { OnBecameActive(copy); }
            return original is GameObject ? copy : map[original];
        }

        static GameObject CopyHierarchy(GameObject src, Transform parent, Dictionary<Object, Object> map) {
            var go = new GameObject(src.name);
            go.layer = src.layer;
            go.tag = src.tag;
            go.SetActiveSilently(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.SetParentSilently(parent);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.components) {
                if (c is Transform || c.destroyed) { continue; }
                var cc = CreateComponent(c.GetType());
                cc.Attach(go);
                go.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in src.transform.Children) { CopyHierarchy(child.gameObject, go.transform, map); }
            return go;
        }
    }
}
