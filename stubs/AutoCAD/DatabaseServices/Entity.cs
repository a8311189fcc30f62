// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): entities, and curves with their maths done for real.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A drawn object: layer, colour, line weight, visibility, extents and transforms.</summary>
public abstract class Entity : DBObject
{
    public string Layer { get; set; } = "0";
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
    public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
    internal string Linetype { get; set; } = "ByLayer";
    public bool Visible { get; set; } = true;

    public int ColorIndex
    {
        get => Color.ColorIndex;
        set => Color = Color.FromIndex(value);
    }

    public ObjectId LayerId
    {
        get => Db?.LayerTableId.Target is LayerTable lt && lt.Find(Layer) is { } r ? r.ObjectId : ObjectId.Null;
        set => Layer = ((LayerTableRecord)value.Target!).Name;
    }

    /// <summary>The bounding box; throws when the entity has none (e.g. empty text).</summary>
    public Extents3d GeometricExtents => TryExtents() ?? throw new Runtime.Exception(ErrorStatus.InvalidExtents, "No extents");

    internal virtual Extents3d? TryExtents() => null;

    /// <summary>Layer 0, colour and line weight by layer (text takes the drawing's text style).</summary>
    public virtual void SetDatabaseDefaults(Database db)
    {
        Layer = "0";
        Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        LineWeight = LineWeight.ByLayer;
    }

    /// <summary>Applies a transform to the geometry.</summary>
    public virtual void TransformBy(Matrix3d transform) { }

    /// <summary>Points where this entity meets another (curves only; other entities meet nothing).</summary>
    public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
    {
        // The intersect type and both markers are ignored here, and only crossings in XY within
        // both curves as they stand are found. AutoCAD honours ExtendThis, ExtendArgument and
        // ExtendBoth.
        if (this is not Curve a || entityPointer is not Curve b) return;
        foreach (Seg s in a.Segs())
            foreach (Seg t in b.Segs())
                foreach (Point3d p in Seg.Intersect(s, t))
                    if (!points.Any(q => q.DistanceTo(p) < 1e-9)) points.Add(p);
    }

    /// <summary>
    /// The projection plane is ignored here, unlike AutoCAD, which intersects the curves as
    /// projected onto that plane.
    /// </summary>
    public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
        IntersectWith(entityPointer, intersectType, points, thisGraphicSystemMarker, otherGraphicSystemMarker);

    /// <summary>Copies layer, colour, line weight, line type and visibility onto another entity.</summary>
    internal T CopyLook<T>(T e) where T : Entity
    {
        (e.Layer, e.Color, e.LineWeight, e.Linetype, e.Visible) = (Layer, Color, LineWeight, Linetype, Visible);
        return e;
    }
}

/// <summary>A piece of a curve: a straight segment, or a circular arc in a plane parallel to XY.</summary>
internal readonly struct Seg
{
    public readonly Point3d A, B, C;
    public readonly double R, A0, Sw;

    private Seg(Point3d a, Point3d b, Point3d c, double r, double a0, double sw) { A = a; B = b; C = c; R = r; A0 = a0; Sw = sw; }

    public static Seg Line(Point3d a, Point3d b) => new(a, b, default, 0, 0, 0);

    public static Seg Arc(Point3d c, double r, double a0, double sweep) =>
        new(At(c, r, a0), At(c, r, a0 + sweep), c, r, a0, sweep);

    /// <summary>A polyline segment from p0 to p1 with a bulge (tan of a quarter of the included angle).</summary>
    public static Seg FromBulge(Point2d p0, Point2d p1, double bulge, double z)
    {
        Point3d a = new(p0.X, p0.Y, z), b = new(p1.X, p1.Y, z);
        double d = p0.GetDistanceTo(p1);
        if (Math.Abs(bulge) < 1e-12 || d < 1e-12) return Line(a, b);
        double sw = 4 * Math.Atan(bulge), h = d / 2 / Math.Tan(sw / 2);
        Point3d c = new((p0.X + p1.X) / 2 - (p1.Y - p0.Y) / d * h, (p0.Y + p1.Y) / 2 + (p1.X - p0.X) / d * h, z);
        double r = c.DistanceTo(a);
        return new(a, b, c, r, Math.Atan2(p0.Y - c.Y, p0.X - c.X), sw);
    }

    private static Point3d At(Point3d c, double r, double ang) => new(c.X + r * Math.Cos(ang), c.Y + r * Math.Sin(ang), c.Z);

    public bool IsArc => R > 0;
    public double Length => IsArc ? R * Math.Abs(Sw) : A.DistanceTo(B);
    public double Bulge => IsArc ? Math.Tan(Sw / 4) : 0;
    public Point3d PointAt(double t) => IsArc ? At(C, R, A0 + Sw * t) : A + (B - A) * t;
    public Seg Sub(double t0, double t1) => IsArc ? Arc(C, R, A0 + Sw * t0, Sw * (t1 - t0)) : Line(PointAt(t0), PointAt(t1));
    public Seg Transform(Matrix3d m)
    {
        if (!IsArc) return Line(A.TransformBy(m), B.TransformBy(m));
        Point3d c = C.TransformBy(m), a = A.TransformBy(m);
        return Arc(c, c.DistanceTo(a), Math.Atan2(a.Y - c.Y, a.X - c.X), m.MirrorsXY ? -Sw : Sw);
    }

    /// <summary>Where along the arc (0..1) the angle falls, or NaN when outside its sweep.</summary>
    public double TAtAngle(double ang)
    {
        double d = Math.Sign(Sw) * (ang - A0);
        d -= 2 * Math.PI * Math.Floor(d / (2 * Math.PI));
        double t = d / Math.Abs(Sw);
        if (t <= 1 + 1e-12) return Math.Min(t, 1);
        return 2 * Math.PI - d < 1e-9 ? 0 : double.NaN;
    }

    /// <summary>The parameter (0..1) of the nearest point.</summary>
    public double ClosestT(Point3d p)
    {
        if (!IsArc)
        {
            Vector3d v = B - A;
            double l2 = v.DotProduct(v);
            return l2 == 0 ? 0 : Math.Clamp((p - A).DotProduct(v) / l2, 0, 1);
        }
        double t = TAtAngle(Math.Atan2(p.Y - C.Y, p.X - C.X));
        if (!double.IsNaN(t)) return t;
        return p.DistanceTo(A) <= p.DistanceTo(B) ? 0 : 1;
    }

    public IEnumerable<Point3d> Extremes()
    {
        yield return A;
        yield return B;
        if (!IsArc) yield break;
        for (int k = 0; k < 4; k++)
            if (!double.IsNaN(TAtAngle(k * Math.PI / 2))) yield return At(C, R, k * Math.PI / 2);
    }

    /// <summary>Crossings of two pieces in XY (within both).</summary>
    public static List<Point3d> Intersect(Seg s, Seg t)
    {
        const double eps = 1e-9;
        List<Point3d> hits = [];
        if (!s.IsArc && !t.IsArc)
        {
            double dx1 = s.B.X - s.A.X, dy1 = s.B.Y - s.A.Y, dx2 = t.B.X - t.A.X, dy2 = t.B.Y - t.A.Y;
            double den = dx1 * dy2 - dy1 * dx2;
            if (Math.Abs(den) < 1e-15) return hits;
            double u = ((t.A.X - s.A.X) * dy2 - (t.A.Y - s.A.Y) * dx2) / den;
            double w = ((t.A.X - s.A.X) * dy1 - (t.A.Y - s.A.Y) * dx1) / den;
            if (u >= -eps && u <= 1 + eps && w >= -eps && w <= 1 + eps) hits.Add(s.PointAt(Math.Clamp(u, 0, 1)));
            return hits;
        }
        if (s.IsArc && !t.IsArc) (s, t) = (t, s);
        if (!s.IsArc)
        {
            // line s against the circle of t
            double dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y, fx = s.A.X - t.C.X, fy = s.A.Y - t.C.Y;
            double a = dx * dx + dy * dy, b = 2 * (fx * dx + fy * dy), c = fx * fx + fy * fy - t.R * t.R;
            double disc = b * b - 4 * a * c;
            if (a == 0 || disc < -1e-12 * a) return hits;
            disc = Math.Sqrt(Math.Max(disc, 0));
            foreach (double u in disc == 0 ? [-b / (2 * a)] : new[] { (-b - disc) / (2 * a), (-b + disc) / (2 * a) })
            {
                if (u < -eps || u > 1 + eps) continue;
                Point3d p = s.PointAt(Math.Clamp(u, 0, 1));
                if (!double.IsNaN(t.TAtAngle(Math.Atan2(p.Y - t.C.Y, p.X - t.C.X)))) hits.Add(p);
            }
            return hits;
        }
        // circle against circle
        double ddx = t.C.X - s.C.X, ddy = t.C.Y - s.C.Y, dist = Math.Sqrt(ddx * ddx + ddy * ddy);
        if (dist < 1e-12 || dist > s.R + t.R + eps || dist < Math.Abs(s.R - t.R) - eps) return hits;
        double along = (dist * dist + s.R * s.R - t.R * t.R) / (2 * dist), hgt = Math.Sqrt(Math.Max(s.R * s.R - along * along, 0));
        double mx = s.C.X + along * ddx / dist, my = s.C.Y + along * ddy / dist;
        foreach (int sign in hgt < 1e-12 ? [1] : new[] { 1, -1 })
        {
            Point3d p = new(mx - sign * hgt * ddy / dist, my + sign * hgt * ddx / dist, s.C.Z);
            if (!double.IsNaN(s.TAtAngle(Math.Atan2(p.Y - s.C.Y, p.X - s.C.X)))
                && !double.IsNaN(t.TAtAngle(Math.Atan2(p.Y - t.C.Y, p.X - t.C.X)))) hits.Add(p);
        }
        return hits;
    }
}

/// <summary>A curve: parameters, lengths, points, closest points and splitting, over its pieces.</summary>
public abstract class Curve : Entity
{
    /// <summary>The pieces, start to end.</summary>
    internal abstract List<Seg> Segs();
    /// <summary>Curve parameter of a point on piece i at fraction t (polyline style: i + t).</summary>
    internal virtual double SegToParam(int i, double t) => i + t;
    internal virtual (int I, double T) ParamToSeg(double p, int count)
    {
        int i = Math.Clamp((int)Math.Floor(p), 0, Math.Max(count - 1, 0));
        return (i, p - i);
    }
    /// <summary>A curve of the same kind over the given pieces (for splitting).</summary>
    internal abstract Curve Piece(List<Seg> segs);

    public virtual bool Closed { get; set; }
    public virtual double StartParam => 0;
    public virtual double EndParam => Segs().Count;
    public virtual Point3d StartPoint
    {
        get => Segs() is { Count: > 0 } s ? s[0].A : throw NoGeometry();
        set => throw new Runtime.Exception(ErrorStatus.NotApplicable, "Not settable on this curve");
    }
    public virtual Point3d EndPoint
    {
        get => Segs() is { Count: > 0 } s ? s[^1].B : throw NoGeometry();
        set => throw new Runtime.Exception(ErrorStatus.NotApplicable, "Not settable on this curve");
    }
    private double Length => Segs().Sum(s => s.Length);

    private static Runtime.Exception NoGeometry() => new(ErrorStatus.InvalidInput, "The curve has no geometry");
    private static Runtime.Exception Outside() => new(ErrorStatus.InvalidInput, "Outside the curve");

    internal override Extents3d? TryExtents() => Segs() is { Count: > 0 } s ? Extents3d.Of(s.SelectMany(x => x.Extremes())) : null;

    private (List<Seg> S, int I, double T) Locate(double param)
    {
        List<Seg> s = Segs();
        if (s.Count == 0) throw NoGeometry();
        if (param < StartParam - 1e-9 || param > EndParam + 1e-9) throw Outside();
        (int i, double t) = ParamToSeg(Math.Clamp(param, StartParam, EndParam), s.Count);
        return (s, i, t);
    }

    public Point3d GetPointAtParameter(double value) { var (s, i, t) = Locate(value); return s[i].PointAt(t); }

    public double GetDistanceAtParameter(double value)
    {
        var (s, i, t) = Locate(value);
        return s.Take(i).Sum(x => x.Length) + s[i].Length * t;
    }

    private double GetParameterAtDistance(double dist)
    {
        List<Seg> s = Segs();
        if (s.Count == 0) throw NoGeometry();
        double total = s.Sum(x => x.Length);
        if (dist < -1e-9 || dist > total + 1e-9) throw Outside();
        for (int i = 0; i < s.Count; i++)
        {
            if (dist <= s[i].Length || i == s.Count - 1)
                return SegToParam(i, s[i].Length == 0 ? 0 : Math.Clamp(dist / s[i].Length, 0, 1));
            dist -= s[i].Length;
        }
        return EndParam;
    }

    public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));

    public double GetParameterAtPoint(Point3d point)
    {
        var (i, t, d) = Nearest(point);
        if (d > 1e-6 * Math.Max(1, Length)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "The point is not on the curve");
        return SegToParam(i, t);
    }

    private (int I, double T, double D) Nearest(Point3d p)
    {
        List<Seg> s = Segs();
        if (s.Count == 0) throw NoGeometry();
        (int, double, double) best = (0, 0, double.MaxValue);
        for (int i = 0; i < s.Count; i++)
        {
            double t = s[i].ClosestT(p), d = s[i].PointAt(t).DistanceTo(p);
            if (d < best.Item3 - 1e-12) best = (i, t, d);
        }
        return best;
    }

    public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
    {
        // Only a line is extended here. AutoCAD also extends other curves, an arc to its full
        // circle for instance.
        if (extend && this is Line l && l.StartPoint != l.EndPoint)
        {
            Vector3d v = l.EndPoint - l.StartPoint;
            return l.StartPoint + v * ((givenPoint - l.StartPoint).DotProduct(v) / v.DotProduct(v));
        }
        var (i, t, _) = Nearest(givenPoint);
        return Segs()[i].PointAt(t);
    }

    /// <summary>The closest point looking along a direction: the point is first brought to the curve's elevation.</summary>
    public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend) =>
        GetClosestPointTo(new Point3d(givenPoint.X, givenPoint.Y, Segs() is { Count: > 0 } s ? s[0].A.Z : givenPoint.Z), extend);

    /// <summary>The pieces between the given parameters (a closed curve is cut into as many pieces as parameters).</summary>
    public DBObjectCollection GetSplitCurves(DoubleCollection parameters)
    {
        var result = new DBObjectCollection();
        List<Seg> s = Segs();
        if (s.Count == 0) return result;
        double lo = StartParam, hi = EndParam;
        List<double> cuts = parameters.Where(p => p > lo + 1e-9 && p < hi - 1e-9).Distinct().OrderBy(p => p).ToList();
        bool closed = Closed && StartPoint.DistanceTo(EndPoint) < 1e-9;
        if (closed && parameters.Any(p => Math.Abs(p - lo) <= 1e-9 || Math.Abs(p - hi) <= 1e-9)) cuts.Insert(0, lo);
        if (cuts.Count == 0 && !closed) return result;
        List<(double, double)> spans = [];
        if (closed && cuts.Count > 0)
        {
            for (int k = 0; k + 1 < cuts.Count; k++) spans.Add((cuts[k], cuts[k + 1]));
            spans.Add((cuts[^1], cuts[0] + (hi - lo)));
        }
        else
        {
            List<double> all = [lo, .. cuts, hi];
            for (int k = 0; k + 1 < all.Count; k++) spans.Add((all[k], all[k + 1]));
        }
        foreach ((double a, double b) in spans) result.Add(Piece(Between(s, a, b)));
        return result;
    }

    /// <summary>The pieces from parameter a to b; b past the end wraps round to the start.</summary>
    private List<Seg> Between(List<Seg> s, double a, double b)
    {
        double span = EndParam - StartParam;
        if (b > EndParam + 1e-9)
            return [.. Between(s, a, EndParam), .. Between(s, StartParam, b - span)];
        (int i0, double t0) = ParamToSeg(a, s.Count);
        (int i1, double t1) = ParamToSeg(b, s.Count);
        if (t1 <= 1e-12 && i1 > i0) { i1--; t1 = 1; }
        List<Seg> r = [];
        for (int i = i0; i <= i1; i++)
        {
            Seg piece = s[i].Sub(i == i0 ? t0 : 0, i == i1 ? t1 : 1);
            if (piece.Length > 1e-12) r.Add(piece);
        }
        return r;
    }
}
