// Stand-in for the Unity engine: the serializer's part (what a loaded scene or asset holds in its fields).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    internal static class Serializer {
        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 7;

        static IEnumerable<FieldInfo> AllFields(Type type) {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType) {
                foreach (var f in t.GetFields(InstanceFields)) { yield return f; }
            }
        }

        static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

        /// <summary>A field Unity's serializer keeps: public or [SerializeField], not [NonSerialized], not readonly.</summary>
        static bool IsSerialized(FieldInfo f) {
            if (f.IsInitOnly || f.IsNotSerialized || f.IsLiteral) { return false; }
            if (f.IsPublic) { return true; }
            foreach (var a in f.GetCustomAttributes(false)) {
                if (a.GetType().Name == "SerializeField") { return true; }
            }
            return false;
        }

        static bool IsSerializableClass(Type t) {
            return t.IsClass && !t.IsAbstract && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t)
                && (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsGenericType
                && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        }

        static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

        /// <summary>Gives serialized fields that are null what Unity's serializer gives them: "", an empty array or
        /// List, a new instance of a [Serializable] class; the [Serializable] objects already there (also in arrays
        /// and Lists) are filled the same way. Runs when a script is added or created, and again before its deferred
        /// Awake, as a loaded scene holds what the serializer wrote.</summary>
        internal static void FillNullFields(object target) { Fill(target, 0); }

        static void Fill(object target, int depth) {
            if (depth > MaxDepth) { return; }
            foreach (var f in AllFields(target.GetType())) {
                if (IsEngineType(f.DeclaringType) || !IsSerialized(f)) { continue; }
                var current = f.GetValue(target);
                if (current == null) {
                    var value = NewDefault(f.FieldType, depth);
                    if (value != null) { f.SetValue(target, value); }
                } else if (current is IList && !(current is Object)) {
                    foreach (var e in (IList)current) {
                        if (e != null && IsSerializableClass(e.GetType())) { Fill(e, depth + 1); }
                    }
                } else if (IsSerializableClass(current.GetType())) {
                    Fill(current, depth + 1);
                }
            }
        }

        static object NewDefault(Type t, int depth) {
            if (t == typeof(string)) { return ""; }
            if (t.IsArray && t.GetArrayRank() == 1) { return Array.CreateInstance(t.GetElementType(), 0); }
            if (IsList(t)) { return Activator.CreateInstance(t); }
            if (t == typeof(AnimationCurve)) { return new AnimationCurve(); }
            if (IsSerializableClass(t) && depth < MaxDepth) {
                var o = Activator.CreateInstance(t, true);
                Fill(o, depth + 1);
                return o;
            }
            return null;
        }

        /// <summary>Copies field values for Instantiate: an engine component's whole state; a script's serialized
        /// fields, deep for [Serializable] classes, arrays and Lists; references into the copied hierarchy point
        /// into the copy.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map) {
            var b = src as Behaviour;
            if (b != null) { ((Behaviour)dst).enabled = b.enabled; }
            foreach (var f in AllFields(src.GetType())) {
                if (f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(Component) || f.DeclaringType == typeof(Behaviour)) { continue; }
                if (f.IsLiteral) { continue; }
                if (IsEngineType(f.DeclaringType)) {
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, false, 0));
                } else if (IsSerialized(f)) {
                    f.SetValue(dst, CopyValue(f.GetValue(src), map, true, 0));
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, bool deep, int depth) {
            if (v == null) { return null; }
            var o = v as Object;
            if (o != null) {
                Object mapped;
                return map.TryGetValue(o, out mapped) ? mapped : o;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) { return v; }
            if (t.IsArray) {
                var src = (Array)v;
                var arr = Array.CreateInstance(t.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) { arr.SetValue(CopyValue(src.GetValue(i), map, deep, depth + 1), i); }
                return arr;
            }
            if (IsList(t)) {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) { list.Add(CopyValue(e, map, deep, depth + 1)); }
                return list;
            }
            if (deep && depth < MaxDepth && (t.IsValueType || IsSerializableClass(t))) {
                var copy = t.IsValueType ? v : Activator.CreateInstance(t, true);
                if (t.IsValueType) { copy = RuntimeBox(v); }
                foreach (var f in AllFields(t)) {
                    if (f.IsLiteral || f.IsStatic) { continue; }
                    f.SetValue(copy, CopyValue(f.GetValue(v), map, deep, depth + 1));
                }
                return copy;
            }
            return v;
        }

        static object RuntimeBox(object boxedStruct) {
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(boxedStruct, null);
        }
    }
}
