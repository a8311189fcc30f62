// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): lines, polylines, circles and arcs.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A straight line; its parameter is the distance from the start.</summary>
public class Line : Curve
{
    private Point3d _start, _end;
    public Line() { }
    public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }
    public override Point3d StartPoint { get => _start; set => _start = value; }
    public override Point3d EndPoint { get => _end; set => _end = value; }
    public override double EndParam => _start.DistanceTo(_end);
    internal override List<Seg> Segs() => [Seg.Line(_start, _end)];
    internal override double SegToParam(int i, double t) => t * EndParam;
    internal override (int I, double T) ParamToSeg(double p, int count) => (0, EndParam == 0 ? 0 : p / EndParam);
    internal override Curve Piece(List<Seg> segs) => CopyLook(new Line(segs[0].A, segs[^1].B));
    public override void TransformBy(Matrix3d transform) { _start = _start.TransformBy(transform); _end = _end.TransformBy(transform); }
}

/// <summary>A lightweight polyline: 2D vertices with bulges and widths at an elevation; parameter i is vertex i.</summary>
public class Polyline : Curve
{
    internal struct Vertex
    {
        public Point2d P;
        public double Bulge, StartWidth, EndWidth;
    }

    internal List<Vertex> Vertices = [];
    public Polyline() { }
    public Polyline(int vertices) { }

    public int NumberOfVertices => Vertices.Count;
    internal double Elevation { get; set; }
    public double ConstantWidth
    {
        get => Vertices.Count > 0 ? Vertices[0].StartWidth : 0;
        set { for (int i = 0; i < Vertices.Count; i++) Vertices[i] = Vertices[i] with { StartWidth = value, EndWidth = value }; }
    }

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) =>
        Vertices.Insert(index, new Vertex { P = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });

    public Point2d GetPoint2dAt(int index) => At(index).P;
    public Point3d GetPoint3dAt(int index) => new(At(index).P.X, At(index).P.Y, Elevation);
    public double GetBulgeAt(int index) => At(index).Bulge;
    public void SetPointAt(int index, Point2d pt) => Vertices[index] = At(index) with { P = pt };

    /// <summary>The arc of segment i (from vertex i to the next).</summary>
    public CircularArc3d GetArcSegmentAt(int index)
    {
        Seg s = Segs()[index];
        if (!s.IsArc) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Not an arc segment");
        var (a0, a1) = Arc.CounterClockwise(s.A0, s.Sw);
        return new CircularArc3d(s.C, s.Sw > 0 ? Vector3d.ZAxis : -Vector3d.ZAxis, s.R, a0, a1);
    }

    private Vertex At(int index) => index >= 0 && index < Vertices.Count ? Vertices[index]
        : throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No vertex {index}");

    internal override List<Seg> Segs()
    {
        List<Seg> s = [];
        int n = Vertices.Count, count = Closed ? n : n - 1;
        for (int i = 0; i < count && n > 1; i++)
            s.Add(Seg.FromBulge(Vertices[i].P, Vertices[(i + 1) % n].P, Vertices[i].Bulge, Elevation));
        return s;
    }

    public override double EndParam => Closed ? Vertices.Count : Math.Max(Vertices.Count - 1, 0);

    internal override Curve Piece(List<Seg> segs)
    {
        var pl = CopyLook(new Polyline { Elevation = Elevation });
        for (int i = 0; i < segs.Count; i++) pl.AddVertexAt(i, new Point2d(segs[i].A.X, segs[i].A.Y), segs[i].Bulge, 0, 0);
        if (segs.Count > 0) pl.AddVertexAt(segs.Count, new Point2d(segs[^1].B.X, segs[^1].B.Y), 0, 0, 0);
        return pl;
    }

    public override void TransformBy(Matrix3d transform)
    {
        bool mirrored = transform.MirrorsXY;
        double z = Elevation;
        for (int i = 0; i < Vertices.Count; i++)
        {
            Point3d p = new Point3d(Vertices[i].P.X, Vertices[i].P.Y, Elevation).TransformBy(transform);
            Vertices[i] = Vertices[i] with { P = new Point2d(p.X, p.Y), Bulge = mirrored ? -Vertices[i].Bulge : Vertices[i].Bulge };
            z = p.Z;
        }
        Elevation = z;
    }
}

/// <summary>A full circle; its parameter is the angle (0..2 pi).</summary>
public class Circle : Curve
{
    public Circle() { }
    /// <summary>
    /// The normal is ignored in this stub, so every circle lies flat. In AutoCAD the normal sets
    /// the circle's plane.
    /// </summary>
    public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    public override bool Closed { get => true; set { } }
    public override double EndParam => 2 * Math.PI;
    internal override List<Seg> Segs() => Radius > 0 ? [Seg.Arc(Center, Radius, 0, 2 * Math.PI)] : [];
    internal override double SegToParam(int i, double t) => t * 2 * Math.PI;
    internal override (int I, double T) ParamToSeg(double p, int count) => (0, p / (2 * Math.PI));
    internal override Curve Piece(List<Seg> segs) => Arc.FromSegs(this, segs);
    public override void TransformBy(Matrix3d transform)
    {
        Point3d c = Center.TransformBy(transform);
        Radius = c.DistanceTo(new Point3d(Center.X + Radius, Center.Y, Center.Z).TransformBy(transform));
        Center = c;
    }
}

/// <summary>A circular arc, counter-clockwise from the start angle to the end angle; its parameter is the angle.</summary>
public class Arc : Curve
{
    public Arc() { }
    public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    private double Sweep => (EndAngle - StartAngle) - 2 * Math.PI * Math.Floor((EndAngle - StartAngle) / (2 * Math.PI)) is var s && s < 1e-12 ? 2 * Math.PI : s;
    public override double StartParam => StartAngle;
    public override double EndParam => StartAngle + Sweep;
    internal override List<Seg> Segs() => Radius > 0 ? [Seg.Arc(Center, Radius, StartAngle, Sweep)] : [];
    internal override double SegToParam(int i, double t) => StartAngle + t * Sweep;
    internal override (int I, double T) ParamToSeg(double p, int count) => (0, (p - StartAngle) / Sweep);
    internal override Curve Piece(List<Seg> segs) => FromSegs(this, segs);

    internal static Curve FromSegs(Entity look, List<Seg> segs)
    {
        Seg s = segs[0];
        var (a0, a1) = CounterClockwise(s.A0, segs.Sum(x => x.Sw));
        return look.CopyLook(new Arc(s.C, s.R, a0, a1));
    }

    /// <summary>The start and end angles, counter-clockwise, of an arc from angle a0 that sweeps by sweep (negative: clockwise).</summary>
    internal static (double Start, double End) CounterClockwise(double a0, double sweep)
    {
        double start = sweep > 0 ? a0 : a0 + sweep;
        return (start, start + Math.Abs(sweep));
    }

    public override void TransformBy(Matrix3d transform)
    {
        Seg s = Segs()[0].Transform(transform);
        (Center, Radius) = (s.C, s.R);
        (StartAngle, EndAngle) = CounterClockwise(s.A0, s.Sw);
    }
}

/// <summary>A vertex of a 2D polyline.</summary>
public class Vertex2d : Entity
{
    internal Vertex2d(Point3d position, double bulge) { Position = position; Bulge = bulge; }
    /// <summary>
    /// This is internal in this stub, unlike AutoCAD, where Vertex2d.Position is public. Code
    /// outside reads it through Polyline2d.VertexPosition.
    /// </summary>
    internal Point3d Position { get; set; }
    public double Bulge { get; set; }
    public Vertex2dType VertexType { get; set; } = Vertex2dType.SimpleVertex;
    public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
}

/// <summary>An old-style 2D polyline whose vertices are objects of their own.</summary>
public class Polyline2d : Curve, IEnumerable<ObjectId>
{
    internal List<ObjectId> VertexIds = [];
    public Poly2dType PolyType { get; set; } = Poly2dType.SimplePoly;
    internal double Elevation { get; set; }
    public Point3d VertexPosition(Vertex2d vertex) => vertex.Position;

    private List<Vertex2d> Shown => VertexIds.Select(id => id.Target).OfType<Vertex2d>()
        .Where(v => !v.IsErased && v.VertexType != Vertex2dType.SplineControlVertex).ToList();

    internal override List<Seg> Segs()
    {
        List<Vertex2d> v = Shown;
        List<Seg> s = [];
        int count = Closed ? v.Count : v.Count - 1;
        for (int i = 0; i < count && v.Count > 1; i++)
        {
            Point3d a = v[i].Position, b = v[(i + 1) % v.Count].Position;
            s.Add(Seg.FromBulge(new Point2d(a.X, a.Y), new Point2d(b.X, b.Y), v[i].Bulge, a.Z));
        }
        return s;
    }

    internal override Curve Piece(List<Seg> segs) => CopyLook((Polyline)new Polyline().Piece(segs));

    public override void TransformBy(Matrix3d transform)
    {
        foreach (Vertex2d v in VertexIds.Select(id => id.Target).OfType<Vertex2d>()) v.TransformBy(transform);
    }

    public IEnumerator<ObjectId> GetEnumerator() => VertexIds.Where(id => !id.IsErased).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A 3D polyline of straight segments.</summary>
public class Polyline3d : Curve
{
    internal List<Point3d> Points = [];
    internal override List<Seg> Segs()
    {
        List<Seg> s = [];
        int n = Points.Count, count = Closed ? n : n - 1;
        for (int i = 0; i < count && n > 1; i++) s.Add(Seg.Line(Points[i], Points[(i + 1) % n]));
        return s;
    }
    internal override Curve Piece(List<Seg> segs)
    {
        var p = CopyLook(new Polyline3d());
        p.Points.AddRange(segs.Select(x => x.A));
        if (segs.Count > 0) p.Points.Add(segs[^1].B);
        return p;
    }
    public override void TransformBy(Matrix3d transform) => Points = Points.Select(p => p.TransformBy(transform)).ToList();
}

/// <summary>A half-infinite line: only told apart from other curves here.</summary>
public class Ray : Curve
{
    internal override List<Seg> Segs() => [];
    internal override Curve Piece(List<Seg> segs) => new Ray();
}

/// <summary>An infinite line: only told apart from other curves here.</summary>
public class Xline : Curve
{
    internal override List<Seg> Segs() => [];
    internal override Curve Piece(List<Seg> segs) => new Xline();
}
