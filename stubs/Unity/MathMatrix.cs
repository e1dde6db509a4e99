// Part of a stand-in for Unity's engine, written for IxraTia from what the game calls. This is not Unity.
// Matrix4x4: the engine's 4x4 transform matrix.
using System;

namespace UnityEngine
{
    /// <summary>A 4x4 transform matrix acting on column vectors.</summary>
    public struct Matrix4x4
    {
        // Element mRC is row R, column C; each line below is one column.
        private float m00, m10, m20, m30;
        private float m01, m11, m21, m31;
        private float m02, m12, m22, m32;
        private float m03, m13, m23, m33;

        /// <summary>Makes a matrix from its four columns.</summary>
        private Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x;
            m10 = column0.y;
            m20 = column0.z;
            m30 = column0.w;
            m01 = column1.x;
            m11 = column1.y;
            m21 = column1.z;
            m31 = column1.w;
            m02 = column2.x;
            m12 = column2.y;
            m22 = column2.z;
            m32 = column2.w;
            m03 = column3.x;
            m13 = column3.y;
            m23 = column3.z;
            m33 = column3.w;
        }

        /// <summary>Scales by s, then rotates by q, then moves by pos.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 r = q * Vector3.right * s.x;
            Vector3 u = q * Vector3.up * s.y;
            Vector3 f = q * Vector3.forward * s.z;
            return new Matrix4x4(
                new Vector4(r.x, r.y, r.z, 0f),
                new Vector4(u.x, u.y, u.z, 0f),
                new Vector4(f.x, f.y, f.z, 0f),
                new Vector4(pos.x, pos.y, pos.z, 1f));
        }

        /// <summary>The matrix that undoes this one, or all zeros when there is none.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                // Gauss-Jordan elimination with partial pivoting on [this | identity], in double so that
                // chained transforms keep their precision, and on the stack because transforms invert often.
                Span<double> a = stackalloc double[32];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        a[r * 8 + c] = Get(r, c);
                    }
                    a[r * 8 + 4 + r] = 1.0;
                }
                for (int c = 0; c < 4; c++)
                {
                    int pivot = c;
                    for (int r = c + 1; r < 4; r++)
                    {
                        if (Math.Abs(a[r * 8 + c]) > Math.Abs(a[pivot * 8 + c]))
                        {
                            pivot = r;
                        }
                    }
                    if (Math.Abs(a[pivot * 8 + c]) < 1e-30)
                    {
                        // A singular matrix (such as a zero scale) has no inverse.
                        return new Matrix4x4();
                    }
                    for (int k = 0; k < 8; k++)
                    {
                        (a[c * 8 + k], a[pivot * 8 + k]) = (a[pivot * 8 + k], a[c * 8 + k]);
                    }
                    double p = a[c * 8 + c];
                    for (int k = 0; k < 8; k++)
                    {
                        a[c * 8 + k] /= p;
                    }
                    for (int r = 0; r < 4; r++)
                    {
                        double f = a[r * 8 + c];
                        if (r == c || f == 0.0)
                        {
                            continue;
                        }
                        for (int k = 0; k < 8; k++)
                        {
                            a[r * 8 + k] -= f * a[c * 8 + k];
                        }
                    }
                }
                Matrix4x4 m = new Matrix4x4();
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        m.Set(r, c, (float)a[r * 8 + 4 + c]);
                    }
                }
                return m;
            }
        }

        /// <summary>Transforms a point by rotation, scale and translation only (faster; no projection).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 point) => new Vector3(
            m00 * point.x + m01 * point.y + m02 * point.z + m03,
            m10 * point.x + m11 * point.y + m12 * point.z + m13,
            m20 * point.x + m21 * point.y + m22 * point.z + m23);

        /// <summary>Transforms a direction (no translation).</summary>
        public Vector3 MultiplyVector(Vector3 vector) => new Vector3(
            m00 * vector.x + m01 * vector.y + m02 * vector.z,
            m10 * vector.x + m11 * vector.y + m12 * vector.z,
            m20 * vector.x + m21 * vector.y + m22 * vector.z);

        /// <summary>The transform b followed by the transform a.</summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a.Get(r, k) * b.Get(k, c);
                    }
                    m.Set(r, c, sum);
                }
            }
            return m;
        }

        /// <summary>The element at row r, column c.</summary>
        private float Get(int r, int c)
        {
            switch (c * 4 + r)
            {
                case 0: return m00;
                case 1: return m10;
                case 2: return m20;
                case 3: return m30;
                case 4: return m01;
                case 5: return m11;
                case 6: return m21;
                case 7: return m31;
                case 8: return m02;
                case 9: return m12;
                case 10: return m22;
                case 11: return m32;
                case 12: return m03;
                case 13: return m13;
                case 14: return m23;
                case 15: return m33;
                default: throw new IndexOutOfRangeException("Invalid matrix index.");
            }
        }

        /// <summary>Sets the element at row r, column c.</summary>
        private void Set(int r, int c, float value)
        {
            switch (c * 4 + r)
            {
                case 0: m00 = value; break;
                case 1: m10 = value; break;
                case 2: m20 = value; break;
                case 3: m30 = value; break;
                case 4: m01 = value; break;
                case 5: m11 = value; break;
                case 6: m21 = value; break;
                case 7: m31 = value; break;
                case 8: m02 = value; break;
                case 9: m12 = value; break;
                case 10: m22 = value; break;
                case 11: m32 = value; break;
                case 12: m03 = value; break;
                case 13: m13 = value; break;
                case 14: m23 = value; break;
                case 15: m33 = value; break;
                default: throw new IndexOutOfRangeException("Invalid matrix index.");
            }
        }
    }
}
