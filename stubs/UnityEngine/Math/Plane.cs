// Stand-in for the Unity engine: Plane (a unit normal and a signed distance from the origin).
using System;

namespace UnityEngine
{
    /// <summary>
    /// The points p with Dot(normal, p) + distance == 0. The positive side is the side the normal points to.
    /// </summary>
    public struct Plane
    {
        private Vector3 m_Normal;
        private float m_Distance;

        /// <summary>The plane through inPoint with normal inNormal (normalized).</summary>
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        /// <summary>The plane through a, b and c; the normal is Cross(b - a, c - a), normalized.</summary>
        public Plane(Vector3 a, Vector3 b, Vector3 c)
        {
            m_Normal = Vector3.Cross(b - a, c - a).normalized;
            m_Distance = -Vector3.Dot(m_Normal, a);
        }

        public Vector3 normal { get { return m_Normal; } }

        public float distance { get { return m_Distance; } }

        /// <summary>Signed distance from the plane to point (positive on the normal's side).</summary>
        public float GetDistanceToPoint(Vector3 point)
        {
            return Vector3.Dot(m_Normal, point) + m_Distance;
        }

        /// <summary>True when point is strictly on the normal's side.</summary>
        public bool GetSide(Vector3 point)
        {
            return Vector3.Dot(m_Normal, point) + m_Distance > 0f;
        }

        /// <summary>
        /// Intersects the ray with the plane. True with enter = distance along the ray when the ray
        /// hits the plane ahead of its origin. False with enter = 0 when the ray is parallel, or
        /// with a negative enter when the plane lies behind the origin.
        /// </summary>
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, m_Normal);
            float ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Math.Abs(vdot) < 1e-6f) {
                enter = 0f;
                return false;
            }
            enter = ndot / vdot;
            return enter > 0f;
        }

        public override string ToString()
        {
            return "(normal:" + m_Normal + ", distance:" + m_Distance.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
    }
}
