// Stand-in for the Unity engine: Quaternion (rotations in Unity's conventions: left-handed, degrees, Euler order Z then X then Y).
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// A rotation as a unit quaternion (x, y, z, w). a * b rotates by b first, then by a.
    /// == is approximate, as in Unity: true when Dot(a, b) > 1 - 1e-6.
    /// </summary>
    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        internal const float kEpsilon = 1e-6f;

        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static float Dot(Quaternion a, Quaternion b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        }

        /// <summary>The inverse rotation (the conjugate, for a unit quaternion).</summary>
        public static Quaternion Inverse(Quaternion rotation)
        {
            return new Quaternion(-rotation.x, -rotation.y, -rotation.z, rotation.w);
        }

        /// <summary>Makes this quaternion unit length (identity when it is near zero).</summary>
        public void Normalize()
        {
            this = NormalizeSafe(this);
        }

        private static Quaternion NormalizeSafe(Quaternion q)
        {
            double mag = Math.Sqrt((double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z + (double)q.w * q.w);
            if (mag < Mathf.Epsilon) {
                return identity;
            }
            return new Quaternion((float)(q.x / mag), (float)(q.y / mag), (float)(q.z / mag), (float)(q.w / mag));
        }

        /// <summary>Rotation of angle degrees about axis. A zero axis gives identity.</summary>
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            double len = Math.Sqrt((double)axis.x * axis.x + (double)axis.y * axis.y + (double)axis.z * axis.z);
            if (len < 1e-9) {
                return identity;
            }
            double half = angle * (Math.PI / 180.0) * 0.5;
            double s = Math.Sin(half) / len;
            return new Quaternion((float)(axis.x * s), (float)(axis.y * s), (float)(axis.z * s), (float)Math.Cos(half));
        }

        /// <summary>
        /// Splits this rotation into an angle in degrees, in [0,360], and a unit axis. For (near) identity
        /// the angle is 0 and the axis is (1,0,0).
        /// </summary>
        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            Quaternion q = NormalizeSafe(this);
            double cw = q.w;
            if (cw > 1.0) {
                cw = 1.0;
            } else if (cw < -1.0) {
                cw = -1.0;
            }
            double halfAngle = Math.Acos(cw);
            angle = (float)(2.0 * halfAngle * (180.0 / Math.PI));
            double s = Math.Sqrt((double)q.x * q.x + (double)q.y * q.y + (double)q.z * q.z);
            if (s < 1e-7) {
                axis = new Vector3(1f, 0f, 0f);
                if (Math.Abs(cw) >= 1.0) {
                    angle = cw > 0 ? 0f : 360f;
                }
                return;
            }
            axis = new Vector3((float)(q.x / s), (float)(q.y / s), (float)(q.z / s));
        }

        /// <summary>
        /// Rotation of z degrees about the z axis, then x degrees about the x axis, then y degrees about
        /// the y axis (q = qY * qX * qZ), as in Unity.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double hx = x * (Math.PI / 180.0) * 0.5;
            double hy = y * (Math.PI / 180.0) * 0.5;
            double hz = z * (Math.PI / 180.0) * 0.5;
            double sx = Math.Sin(hx), cx = Math.Cos(hx);
            double sy = Math.Sin(hy), cy = Math.Cos(hy);
            double sz = Math.Sin(hz), cz = Math.Cos(hz);
            // qY * qX * qZ written out.
            double qx = cy * sx * cz + sy * cx * sz;
            double qy = sy * cx * cz - cy * sx * sz;
            double qz = cy * cx * sz - sy * sx * cz;
            double qw = cy * cx * cz + sy * sx * sz;
            return new Quaternion((float)qx, (float)qy, (float)qz, (float)qw);
        }

        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        /// <summary>
        /// The Euler angles in degrees (order Z, X, Y as in Euler), each in [0,360). At the poles
        /// (x = +-90) z is 0 and y holds the whole turn.
        /// </summary>
        public Vector3 eulerAngles
        {
            get {
                Quaternion q = NormalizeSafe(this);
                double qx = q.x, qy = q.y, qz = q.z, qw = q.w;
                // Rotation matrix entries (row, column) of q = Ry * Rx * Rz.
                double m00 = 1.0 - 2.0 * (qy * qy + qz * qz);
                double m02 = 2.0 * (qx * qz + qw * qy);
                double m10 = 2.0 * (qx * qy + qw * qz);
                double m11 = 1.0 - 2.0 * (qx * qx + qz * qz);
                double m12 = 2.0 * (qy * qz - qw * qx);
                double m20 = 2.0 * (qx * qz - qw * qy);
                double m22 = 1.0 - 2.0 * (qx * qx + qy * qy);

                double cosX = Math.Sqrt(m10 * m10 + m11 * m11);
                double ex = Math.Atan2(-m12, cosX);
                double ey;
                double ez;
                if (cosX > 1e-6) {
                    ey = Math.Atan2(m02, m22);
                    ez = Math.Atan2(m10, m11);
                } else {
                    ey = Math.Atan2(-m20, m00);
                    ez = 0.0;
                }
                const double toDeg = 180.0 / Math.PI;
                return new Vector3(WrapDegrees(ex * toDeg), WrapDegrees(ey * toDeg), WrapDegrees(ez * toDeg));
            }
        }

        private static float WrapDegrees(double angle)
        {
            double a = angle % 360.0;
            if (a < 0.0) {
                a += 360.0;
            }
            float f = (float)a;
            if (f >= 360f) {
                f = 0f;
            }
            return f;
        }

        /// <summary>
        /// Rotation whose forward (z) axis points along forward and whose up (y) axis lies as near upwards
        /// as it can. A zero forward gives identity; an upwards parallel to forward gives the shortest
        /// rotation from Vector3.forward to forward.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 zAxis = forward.normalized;
            if (zAxis.sqrMagnitude < 0.5f) {
                return identity;
            }
            Vector3 xAxis = Vector3.Cross(upwards, zAxis);
            if (xAxis.magnitude < 1e-6f) {
                return FromToRotation(Vector3.forward, zAxis);
            }
            xAxis = xAxis.normalized;
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
            return FromAxes(xAxis, yAxis, zAxis);
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            return LookRotation(forward, Vector3.up);
        }

        /// <summary>
        /// Shortest rotation taking the direction fromDirection to toDirection. Opposite directions give a
        /// half turn about some axis perpendicular to fromDirection; a zero vector gives identity.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 from = fromDirection.normalized;
            Vector3 to = toDirection.normalized;
            if (from.sqrMagnitude < 0.5f || to.sqrMagnitude < 0.5f) {
                return identity;
            }
            double d = Vector3.Dot(from, to);
            if (d >= 1.0 - 1e-7) {
                return identity;
            }
            if (d <= -1.0 + 1e-6) {
                Vector3 axis = Vector3.Cross(from, Vector3.right);
                if (axis.magnitude < 1e-3f) {
                    axis = Vector3.Cross(from, Vector3.up);
                }
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(from, to);
            return NormalizeSafe(new Quaternion(c.x, c.y, c.z, (float)(1.0 + d)));
        }

        /// <summary>Angle in degrees, in [0,180], of the rotation taking a to b.</summary>
        public static float Angle(Quaternion a, Quaternion b)
        {
            double dot = Math.Abs((double)Dot(a, b));
            if (dot > 1.0 - kEpsilon) {
                return 0f;
            }
            if (dot > 1.0) {
                dot = 1.0;
            }
            return (float)(Math.Acos(dot) * 2.0 * (180.0 / Math.PI));
        }

        /// <summary>Spherical interpolation along the shorter arc, t clamped to [0,1]; the result is unit length.</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            Quaternion qa = NormalizeSafe(a);
            Quaternion qb = NormalizeSafe(b);
            double cos = Dot(qa, qb);
            if (cos < 0.0) {
                cos = -cos;
                qb = new Quaternion(-qb.x, -qb.y, -qb.z, -qb.w);
            }
            double wa;
            double wb;
            if (cos > 0.9995) {
                wa = 1.0 - t;
                wb = t;
            } else {
                double theta = Math.Acos(cos);
                double sin = Math.Sin(theta);
                wa = Math.Sin((1.0 - t) * theta) / sin;
                wb = Math.Sin(t * theta) / sin;
            }
            return NormalizeSafe(new Quaternion(
                (float)(wa * qa.x + wb * qb.x),
                (float)(wa * qa.y + wb * qb.y),
                (float)(wa * qa.z + wb * qb.z),
                (float)(wa * qa.w + wb * qb.w)));
        }

        /// <summary>The rotation lhs applied after rhs.</summary>
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
                lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        /// <summary>Rotates point by rotation.</summary>
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            float x2 = rotation.x * 2f;
            float y2 = rotation.y * 2f;
            float z2 = rotation.z * 2f;
            float xx = rotation.x * x2;
            float yy = rotation.y * y2;
            float zz = rotation.z * z2;
            float xy = rotation.x * y2;
            float xz = rotation.x * z2;
            float yz = rotation.y * z2;
            float wx = rotation.w * x2;
            float wy = rotation.w * y2;
            float wz = rotation.w * z2;
            return new Vector3(
                (1f - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
                (xy + wz) * point.x + (1f - (xx + zz)) * point.y + (yz - wx) * point.z,
                (xz - wy) * point.x + (yz + wx) * point.y + (1f - (xx + yy)) * point.z);
        }

        /// <summary>Approximate: true when Dot(lhs, rhs) > 1 - 1e-6 (q and -q compare unequal, as in Unity).</summary>
        public static bool operator ==(Quaternion lhs, Quaternion rhs)
        {
            return Dot(lhs, rhs) > 1f - kEpsilon;
        }

        public static bool operator !=(Quaternion lhs, Quaternion rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>Exact component equality (unlike ==).</summary>
        public bool Equals(Quaternion other)
        {
            return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        }

        public override bool Equals(object other)
        {
            return other is Quaternion q && Equals(q);
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
        }

        public override string ToString()
        {
            return ToString("F5");
        }

        public string ToString(string format)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ", " + w.ToString(format, c) + ")";
        }

        /// <summary>The rotation whose matrix has the columns xAxis, yAxis, zAxis (an orthonormal basis).</summary>
        internal static Quaternion FromAxes(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            return FromRotationMatrix(
                xAxis.x, yAxis.x, zAxis.x,
                xAxis.y, yAxis.y, zAxis.y,
                xAxis.z, yAxis.z, zAxis.z);
        }

        /// <summary>The rotation of a 3x3 rotation matrix given row by row.</summary>
        internal static Quaternion FromRotationMatrix(
            double m00, double m01, double m02,
            double m10, double m11, double m12,
            double m20, double m21, double m22)
        {
            double trace = m00 + m11 + m22;
            double qx, qy, qz, qw;
            if (trace > 0.0) {
                double s = Math.Sqrt(trace + 1.0) * 2.0;
                qw = 0.25 * s;
                qx = (m21 - m12) / s;
                qy = (m02 - m20) / s;
                qz = (m10 - m01) / s;
            } else if (m00 > m11 && m00 > m22) {
                double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
                qw = (m21 - m12) / s;
                qx = 0.25 * s;
                qy = (m01 + m10) / s;
                qz = (m02 + m20) / s;
            } else if (m11 > m22) {
                double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
                qw = (m02 - m20) / s;
                qx = (m01 + m10) / s;
                qy = 0.25 * s;
                qz = (m12 + m21) / s;
            } else {
                double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
                qw = (m10 - m01) / s;
                qx = (m02 + m20) / s;
                qy = (m12 + m21) / s;
                qz = 0.25 * s;
            }
            return NormalizeSafe(new Quaternion((float)qx, (float)qy, (float)qz, (float)qw));
        }
    }
}
