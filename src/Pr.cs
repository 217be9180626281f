/*
 * Logging helpers that fill a format string with its arguments, prefix the text with the current
 * Unity frame count, send it to the console at info, warning or error level, and return the final
 * text.
 */
using UnityEngine;

// print
public class Pr {
    public static string P(string msg, params object[] args) {
        string mm = string.Format(msg, args);
        // For example, P("x={0}", 5) on frame 120 logs and returns "f=120 x=5".
        string m = string.Format("f={0} {1}", Time.frameCount, mm);
        Debug.Log(m);
        return m;
    }

    public static string Pw(string msg, params object[] args) {
        string mm = string.Format(msg, args);
        string m = string.Format("f={0} {1}", Time.frameCount, mm);
        Debug.LogWarning(m);
        return m;
    }

    public static string Pe(string msg, params object[] args) {
        string mm = string.Format(msg, args);
        string m = string.Format("f={0} {1}", Time.frameCount, mm);
        Debug.LogError(m);
        return m;
    }
}
