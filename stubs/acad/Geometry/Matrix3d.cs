// Part of the plain stand-in for AutoCAD's API: the 4x4 transformation matrix (real arithmetic).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Row-major 4x4 matrix acting on column vectors: p' = M·p. A default value is all zeros, as in AutoCAD.</summary>
    public struct Matrix3d
    {
        double a00, a01, a02, a03, a10, a11, a12, a13, a20, a21, a22, a23, a30, a31, a32, a33;

        public Matrix3d(double[] e)
        {
            if (e == null || e.Length != 16) throw new ArgumentException("Matrix3d needs 16 values");
            a00 = e[0]; a01 = e[1]; a02 = e[2]; a03 = e[3]; a10 = e[4]; a11 = e[5]; a12 = e[6]; a13 = e[7];
            a20 = e[8]; a21 = e[9]; a22 = e[10]; a23 = e[11]; a30 = e[12]; a31 = e[13]; a32 = e[14]; a33 = e[15];
        }

        public double this[int row, int col]
        {
            get
            {
                switch (row * 4 + col)
                {
                    case 0: return a00; case 1: return a01; case 2: return a02; case 3: return a03;
                    case 4: return a10; case 5: return a11; case 6: return a12; case 7: return a13;
                    case 8: return a20; case 9: return a21; case 10: return a22; case 11: return a23;
                    case 12: return a30; case 13: return a31; case 14: return a32; case 15: return a33;
                }
                throw new IndexOutOfRangeException();
            }
        }

        public double[] ToArray() { return new[] { a00, a01, a02, a03, a10, a11, a12, a13, a20, a21, a22, a23, a30, a31, a32, a33 }; }

        public static Matrix3d Identity { get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); } }

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        public static Matrix3d Scaling(double k, Point3d c)
        {
            return new Matrix3d(new double[] { k, 0, 0, c.X * (1 - k), 0, k, 0, c.Y * (1 - k), 0, 0, k, c.Z * (1 - k), 0, 0, 0, 1 });
        }

        /// <summary>Rotation by angle (radians, right-handed) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            double r00 = t * x * x + c, r01 = t * x * y - s * z, r02 = t * x * z + s * y;
            double r10 = t * x * y + s * z, r11 = t * y * y + c, r12 = t * y * z - s * x;
            double r20 = t * x * z - s * y, r21 = t * y * z + s * x, r22 = t * z * z + c;
            // p' = R(p - c) + c
            return new Matrix3d(new double[] {
                r00, r01, r02, center.X - (r00 * center.X + r01 * center.Y + r02 * center.Z),
                r10, r11, r12, center.Y - (r10 * center.X + r11 * center.Y + r12 * center.Z),
                r20, r21, r22, center.Z - (r20 * center.X + r21 * center.Y + r22 * center.Z),
                0, 0, 0, 1 });
        }

        public Vector3d Translation { get { return new Vector3d(a03, a13, a23); } }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        public Matrix3d PreMultiplyBy(Matrix3d left) { return left * this; }
        public Matrix3d PostMultiplyBy(Matrix3d right) { return this * right; }

        /// <summary>Gauss-Jordan inverse; a singular matrix throws, as AutoCAD does.</summary>
        public Matrix3d Inverse()
        {
            var m = ToArray(); var r = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int i = c + 1; i < 4; i++) if (Math.Abs(m[i * 4 + c]) > Math.Abs(m[p * 4 + c])) p = i;
                if (Math.Abs(m[p * 4 + c]) < 1e-300) throw new InvalidOperationException("eNotInvertible");
                if (p != c) for (int j = 0; j < 4; j++) { Swap(m, p * 4 + j, c * 4 + j); Swap(r, p * 4 + j, c * 4 + j); }
                double d = m[c * 4 + c];
                for (int j = 0; j < 4; j++) { m[c * 4 + j] /= d; r[c * 4 + j] /= d; }
                for (int i = 0; i < 4; i++)
                {
                    if (i == c) continue; double f = m[i * 4 + c]; if (f == 0) continue;
                    for (int j = 0; j < 4; j++) { m[i * 4 + j] -= f * m[c * 4 + j]; r[i * 4 + j] -= f * r[c * 4 + j]; }
                }
            }
            return new Matrix3d(r);
        }
        static void Swap(double[] a, int i, int j) { double t = a[i]; a[i] = a[j]; a[j] = t; }

        /// <summary>Uniform scale of the transform (length of the transformed X axis).</summary>
        internal double ScaleFactor() { return new Vector3d(a00, a10, a20).Length; }
        /// <summary>True when the X-Y plane is mirrored (negative 2-D determinant).</summary>
        internal bool Flips() { return a00 * a11 - a01 * a10 < 0; }

        /// <summary>
        /// Entries are compared exactly here; AutoCAD's Matrix3d equality allows the global
        /// tolerance.
        /// </summary>
        public static bool operator ==(Matrix3d a, Matrix3d b)
        {
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) if (a[i, j] != b[i, j]) return false;
            return true;
        }
        public static bool operator !=(Matrix3d a, Matrix3d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Matrix3d && this == (Matrix3d)o; }
        public override int GetHashCode() { int h = 0; foreach (var v in ToArray()) h = h * 31 + v.GetHashCode(); return h; }
        public override string ToString()
        {
            var s = new System.Text.StringBuilder("(");
            for (int i = 0; i < 4; i++)
            {
                s.Append(i > 0 ? ",(" : "(");
                for (int j = 0; j < 4; j++) s.Append(j > 0 ? "," : "").Append(GeoFmt.S(this[i, j]));
                s.Append(")");
            }
            return s.Append(")").ToString();
        }
    }
}
