// Stand-in for the Unity engine: Gizmos (editor drawing; no picture is drawn, color and matrix are kept).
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

        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }
}
