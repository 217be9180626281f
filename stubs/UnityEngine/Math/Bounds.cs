// Stand-in for the Unity engine: Bounds (an axis-aligned box: centre and extents, used for collider world boxes).
using System;

namespace UnityEngine
{
    /// <summary>An axis-aligned bounding box. new Bounds() is the empty box at the origin.</summary>
    public struct Bounds
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center { get { return m_Center; } }

        /// <summary>Half the size.</summary>
        public Vector3 extents { get { return m_Extents; } }

        public Vector3 size { get { return m_Extents * 2f; } }

        public Vector3 min { get { return m_Center - m_Extents; } }

        public Vector3 max { get { return m_Center + m_Extents; } }

        private void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        /// <summary>Grows the box to include point.</summary>
        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            SetMinMax(
                new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z)),
                new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z)));
        }

        /// <summary>Grows the box to include the box bounds.</summary>
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.center - bounds.extents);
            Encapsulate(bounds.center + bounds.extents);
        }

        /// <summary>True when the two boxes overlap or touch.</summary>
        public bool Intersects(Bounds bounds)
        {
            Vector3 lo = min;
            Vector3 hi = max;
            Vector3 olo = bounds.min;
            Vector3 ohi = bounds.max;
            return lo.x <= ohi.x && hi.x >= olo.x
                && lo.y <= ohi.y && hi.y >= olo.y
                && lo.z <= ohi.z && hi.z >= olo.z;
        }

        public override string ToString()
        {
            return "Center: " + m_Center + ", Extents: " + m_Extents;
        }
    }
}
