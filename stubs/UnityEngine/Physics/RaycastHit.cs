// Stand-in for the Unity engine: RaycastHit (what a ray, sphere, capsule or body sweep met first).
namespace UnityEngine {
    /// <summary>A query result. default(RaycastHit) is what a miss leaves: zero point, normal and distance, no collider.</summary>
    public struct RaycastHit {
        Vector3 m_Point;
        Vector3 m_Normal;
        float m_Distance;
        Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance) {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Vector3 point {
            get { return m_Point; }
            set { m_Point = value; }
        }

        public Vector3 normal {
            get { return m_Normal; }
            set { m_Normal = value; }
        }

        public float distance {
            get { return m_Distance; }
            set { m_Distance = value; }
        }

        public Collider collider => m_Collider;

        /// <summary>The Rigidbody the hit collider is attached to; null for a static collider or a miss.</summary>
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }
}
