// Stand-in for the Unity engine: Object (the base of every engine object: name, lifetime, lookup, copies).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    /// <summary>
    /// Gives each object a counter id, a name, and Unity's rule that a destroyed object compares
    /// equal to null. The id is reachable only internally, whereas Unity exposes it through
    /// GetInstanceID.
    /// </summary>
    public class Object {
        static int nextInstanceId = 1;
        readonly int instanceId = nextInstanceId++;
        string objectName = "";
        internal bool destroyed;

        internal int InstanceId => instanceId;

        public string name {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return objectName; }
        internal virtual void SetName(string value) { objectName = value; }

        public override string ToString() {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return instanceId; }

        static bool IsAlive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        public static bool operator ==(Object a, Object b) {
            bool aliveA = IsAlive(a), aliveB = IsAlive(b);
            if (!aliveA || !aliveB) { return !aliveA && !aliveB; }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return IsAlive(o); }

        /// <summary>Removes the object at the end of the current step (at once outside the loop).</summary>
        public static void Destroy(Object obj) {
            if (IsAlive(obj)) { PlayerLoop.ScheduleDestroy(obj); }
        }

        public static T Instantiate<T>(T original) where T : Object {
            return (T)Scene.Instantiate(original);
        }

        public static T FindObjectOfType<T>() where T : Object {
            return (T)FindObjectOfType(typeof(T));
        }

        public static Object FindObjectOfType(Type type) {
            return Scene.FindObjects(type).FirstOrDefault();
        }

        public static T[] FindObjectsOfType<T>() where T : Object {
            return Scene.FindObjects(typeof(T)).Cast<T>().ToArray();
        }
    }
}
