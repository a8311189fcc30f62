// Stand-in for AutoCAD's API (Autodesk.AutoCAD.Geometry): plane, rectangle, coordinate system, arc and the value collections.
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry;

/// <summary>A plane through a point with a normal.</summary>
public sealed class Plane
{
    public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
    public Point3d PointOnPlane { get; }
    public Vector3d Normal { get; }
}

/// <summary>Four corners of a rectangle.</summary>
public readonly struct Rectangle3d
{
    public Rectangle3d(Point3d upperLeft, Point3d upperRight, Point3d lowerLeft, Point3d lowerRight)
    { UpperLeft = upperLeft; UpperRight = upperRight; LowerLeft = lowerLeft; LowerRight = lowerRight; }
    public Point3d UpperLeft { get; }
    public Point3d UpperRight { get; }
    public Point3d LowerLeft { get; }
    public Point3d LowerRight { get; }
}

/// <summary>An origin with two axes (e.g. an image's corner and the vectors of its width and height).</summary>
public readonly struct CoordinateSystem3d
{
    public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
    public Point3d Origin { get; }
    public Vector3d Xaxis { get; }
    public Vector3d Yaxis { get; }
}

/// <summary>A circular arc in the XY plane.</summary>
public sealed class CircularArc3d
{
    public CircularArc3d(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
    { Center = center; Normal = normal; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
    public Point3d Center { get; }
    public Vector3d Normal { get; }
    public double Radius { get; }
    public double StartAngle { get; }
    public double EndAngle { get; }
}

/// <summary>A list of 3D points.</summary>
public class Point3dCollection : Collection<Point3d>
{
    public Point3dCollection() { }
    public new int Add(Point3d p) { base.Add(p); return Count - 1; }
}

/// <summary>A list of 2D points.</summary>
public class Point2dCollection : Collection<Point2d>
{
    public Point2dCollection() { }
    public Point2dCollection(Point2d[] points) : base(points.ToList()) { }
    public new int Add(Point2d p) { base.Add(p); return Count - 1; }
}

/// <summary>A list of doubles.</summary>
public class DoubleCollection : Collection<double>
{
    public DoubleCollection() { }
    public DoubleCollection(double[] values) : base(values.ToList()) { }
    public new int Add(double v) { base.Add(v); return Count - 1; }
}

/// <summary>A list of integers.</summary>
public class IntegerCollection : Collection<int>
{
    public IntegerCollection() { }
    public new int Add(int v) { base.Add(v); return Count - 1; }
}
