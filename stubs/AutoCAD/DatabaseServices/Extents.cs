// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): bounding boxes and the enums the plug-in names.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A 3D bounding box.</summary>
public struct Extents3d
{
    public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
    public Point3d MinPoint { get; private set; }
    public Point3d MaxPoint { get; private set; }

    public void AddPoint(Point3d p)
    {
        MinPoint = new(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
        MaxPoint = new(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
    }

    public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }

    public void TransformBy(Matrix3d m)
    {
        Point3d a = MinPoint, b = MaxPoint;
        Point3d[] corners = [new(a.X, a.Y, a.Z), new(b.X, a.Y, a.Z), new(a.X, b.Y, a.Z), new(b.X, b.Y, a.Z),
                             new(a.X, a.Y, b.Z), new(b.X, a.Y, b.Z), new(a.X, b.Y, b.Z), new(b.X, b.Y, b.Z)];
        MinPoint = MaxPoint = corners[0].TransformBy(m);
        foreach (Point3d c in corners) AddPoint(c.TransformBy(m));
    }

    internal static Extents3d Of(IEnumerable<Point3d> points)
    {
        Extents3d? e = null;
        foreach (Point3d p in points)
        {
            if (e is { } x) { x.AddPoint(p); e = x; } else e = new Extents3d(p, p);
        }
        return e ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents, "No extents");
    }

    public override string ToString() => $"({MinPoint},{MaxPoint})";
}

/// <summary>A 2D bounding box.</summary>
public struct Extents2d
{
    public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
    public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
    public Point2d MinPoint { get; }
    public Point2d MaxPoint { get; }
}

public enum LineWeight { ByLayer = -1, ByBlock = -2, ByLineWeightDefault = -3, LineWeight000 = 0, LineWeight030 = 30 }

public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12 }

public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }

public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }

public enum DuplicateRecordCloning { Ignore = 1, Replace = 2 }

public enum Poly2dType { SimplePoly = 0, FitCurvePoly = 1, QuadSplinePoly = 2, CubicSplinePoly = 3 }

public enum Vertex2dType { SimpleVertex = 0, CurveFitVertex = 1, SplineControlVertex = 2, SplineFitVertex = 3 }

public enum HatchPatternType { UserDefined = 0, PreDefined = 1 }

public enum HatchLoopTypes { Default = 0, Polyline = 2 }
