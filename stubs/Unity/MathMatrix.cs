// Stand-in for UnityEngine (engine): 4x4 matrix maths (column vectors, m[row,col], index = row + 4*col).
#nullable disable
using System;
namespace UnityEngine
{
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public Matrix4x4(Vector4 c0, Vector4 c1, Vector4 c2, Vector4 c3)
        {
            m00 = c0.x; m10 = c0.y; m20 = c0.z; m30 = c0.w; m01 = c1.x; m11 = c1.y; m21 = c1.z; m31 = c1.w;
            m02 = c2.x; m12 = c2.y; m22 = c2.z; m32 = c2.w; m03 = c3.x; m13 = c3.y; m23 = c3.z; m33 = c3.w;
        }
        public static Matrix4x4 zero => default;
        public static Matrix4x4 identity => new(new(1, 0, 0, 0), new(0, 1, 0, 0), new(0, 0, 1, 0), new(0, 0, 0, 1));
        public float this[int row, int col] { get => this[row + col * 4]; set => this[row + col * 4] = value; }
        public float this[int i]
        {
            get => i switch { 0 => m00, 1 => m10, 2 => m20, 3 => m30, 4 => m01, 5 => m11, 6 => m21, 7 => m31, 8 => m02, 9 => m12, 10 => m22, 11 => m32, 12 => m03, 13 => m13, 14 => m23, 15 => m33, _ => throw new IndexOutOfRangeException() };
            set
            {
                switch (i)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }
        public Vector4 GetColumn(int c) => new(this[0, c], this[1, c], this[2, c], this[3, c]);
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            q = q.normalized;
            Vector3 r = q * Vector3.right * s.x, u = q * Vector3.up * s.y, f = q * Vector3.forward * s.z;
            return new(new(r.x, r.y, r.z, 0), new(u.x, u.y, u.z, 0), new(f.x, f.y, f.z, 0), new(pos.x, pos.y, pos.z, 1));
        }
        public float determinant => Det(this);
        static float Det3(Matrix4x4 m, int skipR, int skipC)
        {
            Span<float> v = stackalloc float[9]; int k = 0;
            for (int r = 0; r < 4; r++) if (r != skipR) for (int c = 0; c < 4; c++) if (c != skipC) v[k++] = m[r, c];
            return v[0] * (v[4] * v[8] - v[5] * v[7]) - v[1] * (v[3] * v[8] - v[5] * v[6]) + v[2] * (v[3] * v[7] - v[4] * v[6]);
        }
        static float Det(Matrix4x4 m) { float d = 0; for (int c = 0; c < 4; c++) d += ((c & 1) == 0 ? 1 : -1) * m[0, c] * Det3(m, 0, c); return d; }
        public static Matrix4x4 Inverse(Matrix4x4 m)
        {
            float d = Det(m); if (MathF.Abs(d) < 1e-20f) return zero;
            var inv = new Matrix4x4();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inv[c, r] = (((r + c) & 1) == 0 ? 1 : -1) * Det3(m, r, c) / d;
            return inv;
        }
        public Matrix4x4 inverse => Inverse(this);
        public Quaternion rotation
        {
            get
            {
                Vector3 r = ((Vector3)GetColumn(0)).normalized, u = ((Vector3)GetColumn(1)).normalized, f = ((Vector3)GetColumn(2)).normalized;
                if (r.sqrMagnitude == 0 || u.sqrMagnitude == 0 || f.sqrMagnitude == 0) return Quaternion.identity;
                return Quaternion.LookRotation(f, u);
            }
        }
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = new(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);
                if (determinant < 0) s.x = -s.x;
                return s;
            }
        }
        public Vector3 MultiplyPoint(Vector3 p)
        {
            var v = this * new Vector4(p.x, p.y, p.z, 1);
            // When w is zero this stub returns x, y and z undivided, whereas Unity divides by w
            // without a check and so gives infinite or NaN components.
            return v.w == 0 ? (Vector3)v : new Vector3(v.x / v.w, v.y / v.w, v.z / v.w);
        }
        public Vector3 MultiplyPoint3x4(Vector3 p) => new(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
        // OpenGL-style projection (camera looks down -Z, clip z in [-1, 1]); fov is vertical, in degrees.
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float f = 1f / MathF.Tan(fov * Mathf.Deg2Rad * .5f), nf = zNear - zFar;
            var m = zero; m.m00 = f / aspect; m.m11 = f; m.m22 = (zFar + zNear) / nf; m.m23 = 2 * zFar * zNear / nf; m.m32 = -1; return m;
        }
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }
        public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w, m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w, m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);
        /// <summary>
        /// Every element is compared exactly here, whereas Unity's == compares the columns with
        /// Vector4's tolerant ==, so matrices that differ only by rounding noise are unequal in
        /// this stub.
        /// </summary>
        public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.Equals(b);
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !a.Equals(b);
        public bool Equals(Matrix4x4 o) { for (int i = 0; i < 16; i++) if (!this[i].Equals(o[i])) return false; return true; }
        public override bool Equals(object o) => o is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));
        public override string ToString() { var s = ""; for (int r = 0; r < 4; r++) s += FormattableString.Invariant($"{this[r, 0]:F5}\t{this[r, 1]:F5}\t{this[r, 2]:F5}\t{this[r, 3]:F5}\n"); return s; }
    }
}
