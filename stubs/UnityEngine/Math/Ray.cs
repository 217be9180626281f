// Stand-in for the Unity engine: Ray (an origin and a unit direction).
using System;

namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        /// <summary>The direction is normalized.</summary>
        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin { get { return m_Origin; } }

        /// <summary>Of length 1 (or zero when made from a zero direction).</summary>
        public Vector3 direction { get { return m_Direction; } }

        /// <summary>The point at the given distance along the ray.</summary>
        public Vector3 GetPoint(float distance)
        {
            return m_Origin + m_Direction * distance;
        }

        public override string ToString()
        {
            return "Origin: " + m_Origin + ", Dir: " + m_Direction;
        }
    }
}
