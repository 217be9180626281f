// Stand-in for the Unity engine: ScriptableObject (data assets, made with CreateInstance).
using System;

namespace UnityEngine {
    /// <summary>
    /// Abstract types throw here; Unity logs and returns null.
    /// </summary>
    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type) {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            Serializer.FillNullFields(so);
            Scene.SendMessage(so, "Awake");
            Scene.SendMessage(so, "OnEnable");
            return so;
        }
    }
}
