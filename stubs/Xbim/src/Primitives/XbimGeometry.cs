// Stand-in for the Xbim toolkit's geometry primitives (Xbim.Common.Geometry), written for this project; not the toolkit's code.
namespace Xbim.Common.Geometry
{
    public readonly struct XbimPoint3D
    {
        public XbimPoint3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public override string ToString() => FormattableString.Invariant($"{X} {Y} {Z}");
    }

    /// <summary>
    /// 4x4 affine matrix in row-vector form: a point p becomes p·M, the translation sits in the
    /// fourth row (OffsetX/Y/Z). Multiply(a, b) = a·b therefore applies a first, then b.
    /// </summary>
    public struct XbimMatrix3D
    {
        public double M11, M12, M13, M14;
        public double M21, M22, M23, M24;
        public double M31, M32, M33, M34;
        public double OffsetX, OffsetY, OffsetZ, M44;

        public XbimMatrix3D(
            double m11, double m12, double m13, double m14,
            double m21, double m22, double m23, double m24,
            double m31, double m32, double m33, double m34,
            double offsetX, double offsetY, double offsetZ, double m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            OffsetX = offsetX; OffsetY = offsetY; OffsetZ = offsetZ; M44 = m44;
        }

        public static XbimMatrix3D Identity => new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public static XbimMatrix3D CreateTranslation(double x, double y, double z)
            => new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1);

        public static XbimMatrix3D Multiply(XbimMatrix3D a, XbimMatrix3D b)
        {
            var r = a.Rows();
            var c = b.Rows();
            var m = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++) sum += r[i * 4 + k] * c[k * 4 + j];
                    m[i * 4 + j] = sum;
                }
            return FromRows(m);
        }

        public XbimPoint3D Transform(XbimPoint3D p)
        {
            double x = p.X * M11 + p.Y * M21 + p.Z * M31 + OffsetX;
            double y = p.X * M12 + p.Y * M22 + p.Z * M32 + OffsetY;
            double z = p.X * M13 + p.Y * M23 + p.Z * M33 + OffsetZ;
            double w = p.X * M14 + p.Y * M24 + p.Z * M34 + M44;
            if (w != 1 && w != 0) { x /= w; y /= w; z /= w; }
            return new XbimPoint3D(x, y, z);
        }

        /// <summary>Inverts this matrix in place (Gauss-Jordan with partial pivoting).</summary>
        public void Invert()
        {
            var a = Rows();
            var inv = new double[16];
            for (int i = 0; i < 4; i++) inv[i * 5] = 1;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < 4; row++)
                    if (Math.Abs(a[row * 4 + col]) > Math.Abs(a[pivot * 4 + col])) pivot = row;
                if (a[pivot * 4 + col] == 0)
                    throw new InvalidOperationException("Matrix is not invertible.");
                if (pivot != col)
                    for (int k = 0; k < 4; k++)
                    {
                        (a[col * 4 + k], a[pivot * 4 + k]) = (a[pivot * 4 + k], a[col * 4 + k]);
                        (inv[col * 4 + k], inv[pivot * 4 + k]) = (inv[pivot * 4 + k], inv[col * 4 + k]);
                    }
                double d = a[col * 4 + col];
                for (int k = 0; k < 4; k++) { a[col * 4 + k] /= d; inv[col * 4 + k] /= d; }
                for (int row = 0; row < 4; row++)
                {
                    if (row == col) continue;
                    double f = a[row * 4 + col];
                    if (f == 0) continue;
                    for (int k = 0; k < 4; k++) { a[row * 4 + k] -= f * a[col * 4 + k]; inv[row * 4 + k] -= f * inv[col * 4 + k]; }
                }
            }
            this = FromRows(inv);
        }

        double[] Rows() => new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, OffsetX, OffsetY, OffsetZ, M44 };

        static XbimMatrix3D FromRows(double[] m)
            => new(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
    }
}
