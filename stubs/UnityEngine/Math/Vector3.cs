// Stand-in for the Unity engine: Vector3 (3D vector math in Unity's conventions: left-handed, degrees).
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// A 3D vector. Its only instance fields are x, y and z (callers rely on that layout).
    /// == is approximate, as in Unity: true when the squared distance is below 1e-10.
    /// </summary>
    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        internal const float kEpsilon = 1e-5f;
        internal const float kEpsilonNormalSqrt = 1e-15f;

        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>x, y or z by index 0, 1 or 2.</summary>
        public float this[int index]
        {
            get {
                switch (index) {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException("Invalid Vector3 index " + index);
                }
            }
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 left { get { return new Vector3(-1f, 0f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 back { get { return new Vector3(0f, 0f, -1f); } }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        /// <summary>This vector with length 1, or zero when its length is 1e-5 or less.</summary>
        public Vector3 normalized { get { return NormalizeSafe(this); } }

        private static Vector3 NormalizeSafe(Vector3 value)
        {
            float mag = value.magnitude;
            if (mag > kEpsilon) {
                return value / mag;
            }
            return zero;
        }

        /// <summary>Makes this vector length 1, or zero when its length is 1e-5 or less.</summary>
        public void Normalize()
        {
            this = NormalizeSafe(this);
        }

        /// <summary>Multiplies this vector component-wise by scale.</summary>
        public void Scale(Vector3 scale)
        {
            x *= scale.x;
            y *= scale.y;
            z *= scale.z;
        }

        /// <summary>Component-wise product.</summary>
        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static float Dot(Vector3 lhs, Vector3 rhs)
        {
            return lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
        }

        /// <summary>Cross product; in Unity's left-handed frame Cross(up, forward) == right.</summary>
        public static Vector3 Cross(Vector3 lhs, Vector3 rhs)
        {
            return new Vector3(
                lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.x * rhs.y - lhs.y * rhs.x);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        /// <summary>Unsigned angle in degrees between the two vectors, in [0,180]; 0 if either is zero.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            double denominator = Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < kEpsilonNormalSqrt) {
                return 0f;
            }
            double dot = Dot(from, to) / denominator;
            if (dot > 1.0) {
                dot = 1.0;
            } else if (dot < -1.0) {
                dot = -1.0;
            }
            return (float)(Math.Acos(dot) * (180.0 / Math.PI));
        }

        /// <summary>Lerp with t clamped to [0,1].</summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        /// <summary>The part of vector along onNormal (zero if onNormal is zero).</summary>
        public static Vector3 Project(Vector3 vector, Vector3 onNormal)
        {
            float sqrMag = Dot(onNormal, onNormal);
            if (sqrMag < Mathf.Epsilon) {
                return zero;
            }
            return onNormal * (Dot(vector, onNormal) / sqrMag);
        }

        /// <summary>The part of vector in the plane with normal planeNormal (vector itself if the normal is zero).</summary>
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqrMag = Dot(planeNormal, planeNormal);
            if (sqrMag < Mathf.Epsilon) {
                return vector;
            }
            return vector - planeNormal * (Dot(vector, planeNormal) / sqrMag);
        }

        /// <summary>
        /// Normalizes normal, then makes tangent normalized and perpendicular to it. A tangent that is
        /// zero or parallel to normal is replaced by some unit vector perpendicular to normal.
        /// </summary>
        public static void OrthoNormalize(ref Vector3 normal, ref Vector3 tangent)
        {
            normal = NormalizeSafe(normal);
            if (normal == zero) {
                normal = right;
            }
            Vector3 t = tangent - normal * Dot(tangent, normal);
            if (t.magnitude <= kEpsilon) {
                t = Cross(normal, up);
                if (t.magnitude <= kEpsilon) {
                    t = Cross(normal, right);
                }
            }
            tangent = NormalizeSafe(t);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        /// <summary>Approximate: true when the squared distance is below 1e-10.</summary>
        public static bool operator ==(Vector3 lhs, Vector3 rhs)
        {
            float dx = lhs.x - rhs.x;
            float dy = lhs.y - rhs.y;
            float dz = lhs.z - rhs.z;
            return dx * dx + dy * dy + dz * dz < kEpsilon * kEpsilon;
        }

        public static bool operator !=(Vector3 lhs, Vector3 rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>Exact component equality (unlike ==).</summary>
        public bool Equals(Vector3 other)
        {
            return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        }

        public override bool Equals(object other)
        {
            return other is Vector3 v && Equals(v);
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        }

        public override string ToString()
        {
            return ToString("F2");
        }

        public string ToString(string format)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
        }
    }
}
