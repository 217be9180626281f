// Stand-in for the Unity engine: Vector2 (2D vector, with Unity's implicit conversions to and from Vector3).
using System;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }

        /// <summary>This vector with length 1, or zero when its length is 1e-5 or less.</summary>
        public Vector2 normalized
        {
            get {
                Vector2 v = this;
                v.Normalize();
                return v;
            }
        }

        /// <summary>Makes this vector length 1, or zero when its length is 1e-5 or less.</summary>
        public void Normalize()
        {
            float mag = magnitude;
            if (mag > 1e-5f) {
                x /= mag;
                y /= mag;
            } else {
                x = 0f;
                y = 0f;
            }
        }

        /// <summary>Drops z.</summary>
        public static implicit operator Vector2(Vector3 v)
        {
            return new Vector2(v.x, v.y);
        }

        /// <summary>z becomes 0.</summary>
        public static implicit operator Vector3(Vector2 v)
        {
            return new Vector3(v.x, v.y, 0f);
        }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString("F2", c) + ", " + y.ToString("F2", c) + ")";
        }
    }
}
