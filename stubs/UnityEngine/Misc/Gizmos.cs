// Stand-in for the Unity engine: Gizmos (editor drawing; no picture is drawn, color and matrix are kept, rays are listed).
using System.Collections.Generic;

namespace UnityEngine {
    public static class Gizmos {
        static Color currentColor = Color.white;
        static Matrix4x4 currentMatrix = Matrix4x4.identity;

        public static Color color {
            get { return currentColor; }
            set { currentColor = value; }
        }

        public static Matrix4x4 matrix {
            get { return currentMatrix; }
            set { currentMatrix = value; }
        }

        /// <summary>Every ray drawn (colour, start, direction), oldest first, for a host to read; the host clears it.</summary>
        public static readonly List<(Color color, Vector3 from, Vector3 direction)> rays = new List<(Color, Vector3, Vector3)>();

        public static void DrawRay(Vector3 from, Vector3 direction) { rays.Add((currentColor, from, direction)); }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
