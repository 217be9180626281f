// Stand-in for the Unity engine: Application (play state, editor flag, data folder and the log event).
using System;
using System.IO;

namespace UnityEngine {
    public enum LogType {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Application {
        /// <summary>Environment variable that points dataPath at another folder (the project's Assets folder).</summary>
        public const string DataPathVariable = "AIRD_DATA_PATH";

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every Debug message, as Unity raises it.</summary>
        public static event LogCallback logMessageReceived;

        /// <summary>True from the first step of the loop until PlayerLoop.Clear().</summary>
        public static bool isPlaying { get; internal set; }

        /// <summary>The stand-in plays the part of the editor's play mode.</summary>
        public static bool isEditor => true;

        public static string dataPath {
            get {
                var fromSetting = Environment.GetEnvironmentVariable(DataPathVariable);
                return string.IsNullOrEmpty(fromSetting) ? Path.Combine(Directory.GetCurrentDirectory(), "Assets") : fromSetting;
            }
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type) {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
