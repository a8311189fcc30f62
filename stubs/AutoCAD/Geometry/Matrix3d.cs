// Stand-in for AutoCAD's API (Autodesk.AutoCAD.Geometry): a 4x4 transform matrix with plain maths.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A 4x4 row-major transform; the default value is the identity.</summary>
public readonly struct Matrix3d
{
    private readonly double[]? _m;
    /// <summary>From 16 values, row by row.</summary>
    public Matrix3d(double[] m16) => _m = (double[])m16.Clone();

    private double[] M => _m ?? [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
    internal double this[int row, int col] => M[row * 4 + col];
    /// <summary>Whether the transform mirrors the XY plane (its XY part has a negative determinant), turning arcs the other way.</summary>
    internal bool MirrorsXY => this[0, 0] * this[1, 1] - this[0, 1] * this[1, 0] < 0;
    public static Matrix3d Identity => default;
    /// <summary>Uniform scale factor of the upper 3x3 (length of the transformed X axis).</summary>
    internal double GetScale() => new Vector3d(M[0], M[4], M[8]).Length;
    internal double[] ToArray() => (double[])M.Clone();

    internal Point3d Apply(double x, double y, double z, double w)
    {
        double[] m = M;
        return new(m[0] * x + m[1] * y + m[2] * z + m[3] * w,
                   m[4] * x + m[5] * y + m[6] * z + m[7] * w,
                   m[8] * x + m[9] * y + m[10] * z + m[11] * w);
    }

    private static Matrix3d FromAxes(Vector3d x, Vector3d y, Vector3d z, Point3d o) =>
        new([x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1]);

    public static Matrix3d Displacement(Vector3d v) => FromAxes(Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new Point3d(v.X, v.Y, v.Z));

    public static Matrix3d Scaling(double s, Point3d center) =>
        FromAxes(Vector3d.XAxis * s, Vector3d.YAxis * s, Vector3d.ZAxis * s,
            new Point3d(center.X * (1 - s), center.Y * (1 - s), center.Z * (1 - s)));

    /// <summary>Rotation by <paramref name="angle"/> about <paramref name="axis"/> through <paramref name="center"/> (right hand).</summary>
    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
        Vector3d k = axis.GetNormal();
        double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
        double x = k.X, y = k.Y, z = k.Z;
        var r = new Matrix3d([
            t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
            t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
            t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
            0, 0, 0, 1]);
        return Displacement(center - Point3d.Origin) * r * Displacement(Point3d.Origin - center);
    }

    /// <summary>From the plane with this normal (arbitrary axis rule of DXF) to world coordinates.</summary>
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
        Vector3d n = normal.GetNormal();
        Vector3d ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(n).GetNormal();
        return FromAxes(ax, n.CrossProduct(ax).GetNormal(), n, Point3d.Origin);
    }


    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
        double[] x = a.M, y = b.M, r = new double[16];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                r[i * 4 + j] = x[i * 4] * y[j] + x[i * 4 + 1] * y[4 + j] + x[i * 4 + 2] * y[8 + j] + x[i * 4 + 3] * y[12 + j];
        return new Matrix3d(r);
    }


    /// <summary>Inverse by Gauss-Jordan elimination.</summary>
    public Matrix3d Inverse()
    {
        double[] a = (double[])M.Clone(), inv = Identity.ToArray();
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
            if (Math.Abs(a[p * 4 + c]) < 1e-300) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Matrix not invertible");
            for (int k = 0; k < 4; k++)
            {
                (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
            }
            double d = a[c * 4 + c];
            for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
            for (int r = 0; r < 4; r++)
            {
                if (r == c) continue;
                double f = a[r * 4 + c];
                if (f == 0) continue;
                for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
            }
        }
        return new Matrix3d(inv);
    }
}
