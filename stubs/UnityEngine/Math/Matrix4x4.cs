// Stand-in for the Unity engine: Matrix4x4 (4x4 transform matrices for column vectors: TRS, inverse, point and vector transforms).
using System;

namespace UnityEngine
{
    /// <summary>
    /// A 4x4 matrix; mRC is row R, column C. Points are column vectors, so M * v transforms v and
    /// TRS(t, r, s) = T * R * S.
    /// </summary>
    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity
        {
            get {
                Matrix4x4 m = new Matrix4x4();
                m.m00 = 1f;
                m.m11 = 1f;
                m.m22 = 1f;
                m.m33 = 1f;
                return m;
            }
        }

        /// <summary>Translation, rotation and scale: scales first, then rotates, then translates.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 xAxis = q * new Vector3(s.x, 0f, 0f);
            Vector3 yAxis = q * new Vector3(0f, s.y, 0f);
            Vector3 zAxis = q * new Vector3(0f, 0f, s.z);
            Matrix4x4 m = new Matrix4x4();
            m.m00 = xAxis.x; m.m01 = yAxis.x; m.m02 = zAxis.x; m.m03 = pos.x;
            m.m10 = xAxis.y; m.m11 = yAxis.y; m.m12 = zAxis.y; m.m13 = pos.y;
            m.m20 = xAxis.z; m.m21 = yAxis.z; m.m22 = zAxis.z; m.m23 = pos.z;
            m.m30 = 0f; m.m31 = 0f; m.m32 = 0f; m.m33 = 1f;
            return m;
        }

        /// <summary>Transforms a point with the full matrix, dividing by w (projective).</summary>
        public Vector3 MultiplyPoint(Vector3 point)
        {
            float x = m00 * point.x + m01 * point.y + m02 * point.z + m03;
            float y = m10 * point.x + m11 * point.y + m12 * point.z + m13;
            float z = m20 * point.x + m21 * point.y + m22 * point.z + m23;
            float w = m30 * point.x + m31 * point.y + m32 * point.z + m33;
            w = 1f / w;
            return new Vector3(x * w, y * w, z * w);
        }

        /// <summary>Transforms a point by the affine part (rows 0-2), faster than MultiplyPoint.</summary>
        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        /// <summary>Transforms a direction: no translation.</summary>
        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        /// <summary>The inverse matrix; the zero matrix when this one is singular.</summary>
        public Matrix4x4 inverse
        {
            get {
                double[,] a = ToArray(this);
                double[,] inv = new double[4, 4];
                for (int i = 0; i < 4; i++) {
                    inv[i, i] = 1.0;
                }
                // Gauss-Jordan elimination with partial pivoting.
                for (int col = 0; col < 4; col++) {
                    int pivot = col;
                    double best = Math.Abs(a[col, col]);
                    for (int row = col + 1; row < 4; row++) {
                        if (Math.Abs(a[row, col]) > best) {
                            best = Math.Abs(a[row, col]);
                            pivot = row;
                        }
                    }
                    if (best < 1e-30) {
                        return new Matrix4x4();
                    }
                    if (pivot != col) {
                        for (int k = 0; k < 4; k++) {
                            double t = a[col, k]; a[col, k] = a[pivot, k]; a[pivot, k] = t;
                            t = inv[col, k]; inv[col, k] = inv[pivot, k]; inv[pivot, k] = t;
                        }
                    }
                    double p = a[col, col];
                    for (int k = 0; k < 4; k++) {
                        a[col, k] /= p;
                        inv[col, k] /= p;
                    }
                    for (int row = 0; row < 4; row++) {
                        if (row == col) {
                            continue;
                        }
                        double f = a[row, col];
                        if (f == 0.0) {
                            continue;
                        }
                        for (int k = 0; k < 4; k++) {
                            a[row, k] -= f * a[col, k];
                            inv[row, k] -= f * inv[col, k];
                        }
                    }
                }
                return FromArray(inv);
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            double[,] a = ToArray(lhs);
            double[,] b = ToArray(rhs);
            double[,] r = new double[4, 4];
            for (int i = 0; i < 4; i++) {
                for (int j = 0; j < 4; j++) {
                    double sum = 0.0;
                    for (int k = 0; k < 4; k++) {
                        sum += a[i, k] * b[k, j];
                    }
                    r[i, j] = sum;
                }
            }
            return FromArray(r);
        }

        private static double[,] ToArray(Matrix4x4 m)
        {
            return new double[,] {
                { m.m00, m.m01, m.m02, m.m03 },
                { m.m10, m.m11, m.m12, m.m13 },
                { m.m20, m.m21, m.m22, m.m23 },
                { m.m30, m.m31, m.m32, m.m33 },
            };
        }

        private static Matrix4x4 FromArray(double[,] a)
        {
            Matrix4x4 m = new Matrix4x4();
            m.m00 = (float)a[0, 0]; m.m01 = (float)a[0, 1]; m.m02 = (float)a[0, 2]; m.m03 = (float)a[0, 3];
            m.m10 = (float)a[1, 0]; m.m11 = (float)a[1, 1]; m.m12 = (float)a[1, 2]; m.m13 = (float)a[1, 3];
            m.m20 = (float)a[2, 0]; m.m21 = (float)a[2, 1]; m.m22 = (float)a[2, 2]; m.m23 = (float)a[2, 3];
            m.m30 = (float)a[3, 0]; m.m31 = (float)a[3, 1]; m.m32 = (float)a[3, 2]; m.m33 = (float)a[3, 3];
            return m;
        }
    }
}
