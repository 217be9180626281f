/*
 * Draws a plane gizmo as a unit cube flattened along the given normal by setting Gizmos.matrix,
 * which stays set for any later gizmo drawing.
 */
using UnityEngine;

public class GizmoUtils {

    public static void DrawOrientedPlane(Vector3 planePosition, Vector3 planeNormal) {
        Quaternion rotation = Quaternion.LookRotation(planeNormal);
        Gizmos.matrix = Matrix4x4.TRS(planePosition, rotation, Vector3.one);
        Gizmos.DrawCube(Vector3.zero, new Vector3(1, 1, 0.0001f));
    }

    public static void DrawWireCapsule(Vector3 _pos, Vector3 _pos2, float _radius, Color _color = default(Color)) {
    }

    private static void DrawLine(float arg1, float arg2, float forward) {
    }

}
