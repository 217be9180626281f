// Stand-in for the Unity engine: Debug (log to the console and to Application.logMessageReceived).
using System;

namespace UnityEngine {
    public static class Debug {
        static void Write(LogType type, object message) {
            string text = message == null ? "Null" : message.ToString();
            string prefix = type == LogType.Log ? "" : type + ": ";
            Console.WriteLine(prefix + text);
            Application.RaiseLog(text, "", type);
        }

        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogFormat(string format, params object[] args) { Write(LogType.Log, string.Format(format, args)); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }

        /// <summary>Logs an error when the condition is false; it never throws.</summary>
        public static void Assert(bool condition) {
            if (!condition) { Write(LogType.Assert, "Assertion failed"); }
        }

        public static void Assert(bool condition, object message) {
            if (!condition) { Write(LogType.Assert, message); }
        }

        /// <summary>Pausing the editor is a no-op here.</summary>
        public static void Break() { }
    }
}
