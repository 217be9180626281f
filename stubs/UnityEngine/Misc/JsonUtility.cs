// Stand-in for the Unity engine: JsonUtility.ToJson (Unity's serialization rules, written with System.Text.Json's Utf8JsonWriter).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine {
    /// <summary>
    /// ToJson as Unity's serializer sees an object: the public fields and the [SerializeField] non-public fields
    /// (not static, const, readonly or [NonSerialized]), base class fields first; no properties. Values: numbers,
    /// bool, string (null is ""), enums as numbers, one-dimensional arrays and List&lt;T&gt; (null is []; arrays of
    /// arrays are skipped), [Serializable] classes and structs of the project (null is written as an object of default
    /// field values; the BCL's own [Serializable] types such as Dictionary are skipped), engine structs and classes (Vector3, Color, LayerMask ...) by their fields, and UnityEngine.Object
    /// references as {"instanceID":n} (0 for null). Other types (Dictionary, interfaces, delegates, classes without
    /// [Serializable]) are skipped. Nesting stops at 10 levels. Floats are written shortest round-trip, with ".0" on
    /// whole numbers; NaN and infinities as the strings "NaN", "Infinity", "-Infinity". Pretty print indents 4 spaces.
    /// </summary>
    public static class JsonUtility {
        const int MaxDepth = 10;
        const BindingFlags DeclaredInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static string ToJson(object obj, bool prettyPrint) {
            if (obj == null) { return ""; }
            var options = new JsonWriterOptions {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };
            using (var stream = new MemoryStream()) {
                using (var writer = new Utf8JsonWriter(stream, options)) {
                    var type = obj.GetType();
                    if (type.IsPrimitive || type.IsEnum || obj is string || type.IsArray || IsList(type)) {
                        writer.WriteStartObject();
                        writer.WriteEndObject();
                    } else {
                        WriteObject(writer, type, obj, 0);
                    }
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

        static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

        static bool IsUserSerializable(Type t) {
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.", StringComparison.Ordinal))) { return false; }
            return (t.IsClass || (t.IsValueType && !t.IsPrimitive && !t.IsEnum)) && !t.IsAbstract
                && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        /// <summary>A field Unity serializes: public or [SerializeField]; not static, const, readonly or [NonSerialized].</summary>
        static bool IsSerializedField(FieldInfo f) {
            if (f.IsStatic || f.IsLiteral || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) { return false; }
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        /// <summary>The fields written for a type, base class first. For an engine type: all its instance fields
        /// (its own state); for a script (MonoBehaviour, ScriptableObject): the fields its own classes declare.</summary>
        static List<FieldInfo> Fields(Type type) {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) { chain.Insert(0, t); }
            var fields = new List<FieldInfo>();
            bool engineType = IsEngineType(type);
            foreach (var t in chain) {
                if (!engineType && IsEngineType(t)) { continue; }
                foreach (var f in t.GetFields(DeclaredInstance)) {
                    if (engineType ? !(f.IsStatic || f.IsLiteral) : IsSerializedField(f)) { fields.Add(f); }
                }
            }
            return fields;
        }

        static bool IsWritable(Type t, bool allowCollection) {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) { return t != typeof(IntPtr) && t != typeof(UIntPtr); }
            if (typeof(Object).IsAssignableFrom(t)) { return true; }
            if (t.IsArray) { return allowCollection && t.GetArrayRank() == 1 && IsWritable(t.GetElementType(), false); }
            if (IsList(t)) { return allowCollection && IsWritable(t.GetGenericArguments()[0], false); }
            if (t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) { return false; }
            if (IsEngineType(t)) { return !t.IsAbstract; }
            return IsUserSerializable(t);
        }

        static void WriteObject(Utf8JsonWriter w, Type type, object value, int depth) {
            w.WriteStartObject();
            foreach (var f in Fields(type)) {
                if (!IsWritable(f.FieldType, true)) { continue; }
                if (depth >= MaxDepth && IsNested(f.FieldType)) { continue; }
                w.WritePropertyName(f.Name);
                WriteValue(w, f.FieldType, value == null ? null : f.GetValue(value), depth);
            }
            w.WriteEndObject();
        }

        static bool IsNested(Type t) {
            if (t.IsArray) { return IsNested(t.GetElementType()); }
            if (IsList(t)) { return IsNested(t.GetGenericArguments()[0]); }
            return !(t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t));
        }

        /// <summary>Writes a value of the declared type t (Unity serializes by the declared type, not the runtime type).</summary>
        static void WriteValue(Utf8JsonWriter w, Type t, object v, int depth) {
            if (t == typeof(string)) {
                w.WriteStringValue((string)v ?? "");
            } else if (t == typeof(bool)) {
                w.WriteBooleanValue(v != null && (bool)v);
            } else if (t == typeof(float)) {
                WriteFloat(w, v == null ? 0f : (float)v, true);
            } else if (t == typeof(double)) {
                WriteFloat(w, v == null ? 0d : (double)v, false);
            } else if (t.IsEnum || t.IsPrimitive) {
                var u = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                if (v == null) {
                    w.WriteNumberValue(0);
                } else if (u == typeof(ulong)) {
                    w.WriteNumberValue(Convert.ToUInt64(v, CultureInfo.InvariantCulture));
                } else {
                    w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                }
            } else if (typeof(Object).IsAssignableFrom(t)) {
                var o = v as Object;
                w.WriteStartObject();
                w.WriteNumber("instanceID", ReferenceEquals(o, null) ? 0 : o.InstanceId);
                w.WriteEndObject();
            } else if (t.IsArray || IsList(t)) {
                var elementType = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                w.WriteStartArray();
                if (v != null) {
                    foreach (var e in (IEnumerable)v) { WriteValue(w, elementType, e, depth); }
                }
                w.WriteEndArray();
            } else {
                WriteObject(w, t, v, depth + 1);
            }
        }

        static void WriteFloat(Utf8JsonWriter w, double d, bool single) {
            if (double.IsNaN(d)) { w.WriteStringValue("NaN"); return; }
            if (double.IsPositiveInfinity(d)) { w.WriteStringValue("Infinity"); return; }
            if (double.IsNegativeInfinity(d)) { w.WriteStringValue("-Infinity"); return; }
            string s = single ? ((float)d).ToString("R", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);
            if (s.IndexOf('.') < 0 && s.IndexOf('E') < 0) { s += ".0"; }
            // A decimal keeps the digits as written ("1.0", "0.8"); numbers beyond its range go as they are.
            decimal m;
            if (Math.Abs(d) < 1e27 && decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out m)) {
                w.WriteNumberValue(m);
            } else if (single) {
                w.WriteNumberValue((float)d);
            } else {
                w.WriteNumberValue(d);
            }
        }
    }
}
