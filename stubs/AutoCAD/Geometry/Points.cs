// Stand-in for AutoCAD's API (Autodesk.AutoCAD.Geometry): points, vectors and scales with plain maths.
namespace Autodesk.AutoCAD.Geometry;

/// <summary>A point in 3D.</summary>
public readonly struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Point3d Origin => default;
    public double DistanceTo(Point3d p) => (p - this).Length;
    public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Vector3d v) => new(a.X + v.X, a.Y + v.Y, a.Z + v.Z);
    public static Point3d operator -(Point3d a, Vector3d v) => new(a.X - v.X, a.Y - v.Y, a.Z - v.Z);
    public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
    public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
    public bool Equals(Point3d o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object? o) => o is Point3d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

/// <summary>A point in 2D.</summary>
public readonly struct Point2d : IEquatable<Point2d>
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public double GetDistanceTo(Point2d p) => Math.Sqrt((p.X - X) * (p.X - X) + (p.Y - Y) * (p.Y - Y));
    public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
    public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
    public bool Equals(Point2d o) => X == o.X && Y == o.Y;
    public override bool Equals(object? o) => o is Point2d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => FormattableString.Invariant($"({X},{Y})");
}

/// <summary>A vector in 3D.</summary>
public readonly struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new(X / l, Y / l, Z / l); }
    internal double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
    internal Vector3d CrossProduct(Vector3d v) => new(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    public Vector3d TransformBy(Matrix3d m) { Point3d p = m.Apply(X, Y, Z, 0); return new(p.X, p.Y, p.Z); }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double d) => new(a.X * d, a.Y * d, a.Z * d);
    public static Vector3d operator *(double d, Vector3d a) => a * d;
    public static Vector3d operator /(Vector3d a, double d) => new(a.X / d, a.Y / d, a.Z / d);
    public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
    public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
    public bool Equals(Vector3d o) => X == o.X && Y == o.Y && Z == o.Z;
    public override bool Equals(object? o) => o is Vector3d v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}

/// <summary>A vector in 2D.</summary>
public readonly struct Vector2d
{
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; }
    public double Y { get; }
    public static Vector2d YAxis => new(0, 1);
}

/// <summary>Scale factors along X, Y and Z.</summary>
public readonly struct Scale3d
{
    public Scale3d(double factor) : this(factor, factor, factor) { }
    public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public override string ToString() => FormattableString.Invariant($"({X},{Y},{Z})");
}
