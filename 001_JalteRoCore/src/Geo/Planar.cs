namespace JalteRo.Core.Geo;

using System;
using System.Collections.Generic;
using JalteRo.Core.Export;
using Polyfills;

/// <summary>
/// Плоская геометрия: расстояния, отрезки, ломаные и многоугольники.
/// </summary>
public static class Planar
{
    /// <summary>
    /// Расстояние между двумя точками.
    /// </summary>
    public static double Distance(this XY a, XY b)
    {
        return Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));
    }

    /// <summary>
    /// Расстояние между двумя точками, заданными координатами.
    /// </summary>
    public static double Distance(double x1, double y1, double x2, double y2) => Distance(new XY(x1, y1), new XY(x2, y2));

    /// <summary>
    /// Расстояние от точки до отрезка.
    /// </summary>
    public static double DistanceToSegment(XY p, XY v1, XY v2)
    {
        double dx = v2.X - v1.X;
        double dy = v2.Y - v1.Y;
        double squared = (dx * dx) + (dy * dy);
        // Segments shorter than 0.01 are treated as a point.
        if (squared < 0.0001)
        {
            return Distance(p, v1);
        }

        // Projection parameter clamped to [0, 1]; for v1=(0,0), v2=(10,0), p=(15,3) it is 1.5 ->
        // 1, giving distance from (10,0) = 3.
        double t = Polyfill.Clamp((((p.X - v1.X) * dx) + ((p.Y - v1.Y) * dy)) / squared, 0, 1);
        return Distance(p, new XY(v1.X + (t * dx), v1.Y + (t * dy)));
    }

    /// <summary>
    /// Ближайшая к точке точка отрезка.
    /// </summary>
    public static XY ClosestPointOnSegment(XY p, XY v1, XY v2)
    {
        double dx = v2.X - v1.X;
        double dy = v2.Y - v1.Y;
        double squared = (dx * dx) + (dy * dy);
        // This cut-off is much tighter than the 0.0001 in DistanceToSegment and ProjectOnSegment,
        // so near-degenerate segments behave differently across these helpers.
        if (squared < 1e-10)
        {
            return v1;
        }

        double t = Polyfill.Clamp((((p.X - v1.X) * dx) + ((p.Y - v1.Y) * dy)) / squared, 0, 1);
        return new XY(v1.X + (t * dx), v1.Y + (t * dy));
    }

    /// <summary>
    /// Расстояние от начала отрезка до проекции точки на него.
    /// </summary>
    public static double ProjectOnSegment(XY p, XY v1, XY v2)
    {
        double dx = v2.X - v1.X;
        double dy = v2.Y - v1.Y;
        double squared = (dx * dx) + (dy * dy);
        if (squared < 0.0001)
        {
            return 0;
        }

        double t = Polyfill.Clamp((((p.X - v1.X) * dx) + ((p.Y - v1.Y) * dy)) / squared, 0, 1);
        // Returns metres along the segment, not the parameter: t = 0.5 on a segment of length 10
        // gives 5.
        return t * Math.Sqrt(squared);
    }

    /// <summary>
    /// Проверяет, заходит ли ломаная в многоугольник или пересекает его границу.
    /// </summary>
    public static bool CurveTouchesPolygon(IReadOnlyList<XY> curve, IReadOnlyList<XY> polygon)
    {
        // Vertex check first catches a curve lying wholly inside, which crosses no edge.
        foreach (XY p in curve)
        {
            if (PointInPolygon(p, polygon))
            {
                return true;
            }
        }

        int n = polygon.Count;
        for (int i = 0; i + 1 < curve.Count; i++)
        {
            for (int k = 0; k < n; k++)
            {
                // The modulo closes the ring, so the polygon must not repeat its first vertex; a
                // repeat only adds a zero-length edge.
                if (SegmentsIntersect(curve[i], curve[i + 1], polygon[k], polygon[(k + 1) % n]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Проверяет, пересекаются ли два отрезка (включая касание).
    /// </summary>
    public static bool SegmentsIntersect(XY a, XY b, XY c, XY d)
    {
        static double Cross(XY o, XY p, XY q)
        {
            return ((p.X - o.X) * (q.Y - o.Y)) - ((p.Y - o.Y) * (q.X - o.X));
        }

        static bool On(XY o, XY p, XY q)
        {
            return Math.Min(o.X, p.X) <= q.X && q.X <= Math.Max(o.X, p.X) && Math.Min(o.Y, p.Y) <= q.Y && q.Y <= Math.Max(o.Y, p.Y);
        }

        double c1 = Cross(c, d, a);
        double c2 = Cross(c, d, b);
        double c3 = Cross(a, b, c);
        double c4 = Cross(a, b, d);
        // Strict sign changes on both sides mean a proper crossing.
        if (((c1 > 0 && c2 < 0) || (c1 < 0 && c2 > 0)) && ((c3 > 0 && c4 < 0) || (c3 < 0 && c4 > 0)))
        {
            return true;
        }

        // Exact zero tests handle collinear and endpoint touching; nearly collinear points off by
        // rounding go through the strict test instead.
        if ((c1 == 0 && On(c, d, a)) || (c2 == 0 && On(c, d, b)) || (c3 == 0 && On(a, b, c)) || (c4 == 0 && On(a, b, d)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Проверяет, лежит ли точка внутри многоугольника.
    /// </summary>
    public static bool PointInPolygon(XY p, IReadOnlyList<XY> v)
    {
        int k = 0, n = v.Count, m = n - 1;
        for (int i = 0; i < n; i++)
        {
            double x1 = v[i].X, y1 = v[i].Y, x2 = v[m].X, y2 = v[m].Y;
            // Even-odd ray cast to the left of p. The half-open y test counts a vertex on the ray
            // once and keeps y1 != y2, so the division never hits zero.
            if (((y1 < p.Y && y2 >= p.Y) || (y2 < p.Y && y1 >= p.Y)) && (x2 + ((p.Y - y2) / (y1 - y2) * (x1 - x2)) < p.X))
            {
                k++;
            }

            m = i;
        }

        // An empty polygon gives k = 0 and so false.
        return k % 2 == 1;
    }

    /// <summary>
    /// Длина ломаной.
    /// </summary>
    public static double Length(IReadOnlyList<XY> v)
    {
        double s = 0;
        for (int i = 0; i + 1 < v.Count; i++)
        {
            s += Distance(v[i], v[i + 1]);
        }

        return s;
    }

    /// <summary>
    /// Положение проекции точки вдоль ломаной от её начала.
    /// </summary>
    public static double PositionAlong(XY p, IReadOnlyList<XY> v)
    {
        // Picks the segment nearest to p; on a tie the earlier segment wins because the comparison
        // is strict.
        double best = 1e10, pos = 0, acc = 0;
        for (int i = 0; i + 1 < v.Count; i++)
        {
            double d = DistanceToSegment(p, v[i], v[i + 1]);
            if (d < best)
            {
                best = d;
                pos = acc + ProjectOnSegment(p, v[i], v[i + 1]);
            }

            acc += Distance(v[i], v[i + 1]);
        }

        return pos;
    }

    /// <summary>
    /// Угол между соседними звеньями ломаной в вершине, в градусах.
    /// </summary>
    public static double TurnAngle(IReadOnlyList<XY> v, int idx)
    {
        // idx must have neighbours on both sides, so 1 <= idx <= Count - 2.
        XY a = v[idx - 1], b = v[idx], c = v[idx + 1];
        double angle1 = Math.Atan2(a.Y - b.Y, a.X - b.X);
        // The absolute difference of the two headings can reach 2π, so it is folded back into [0,
        // π]; a straight line gives 180, a U-turn 0.
        double angle2 = Math.Abs(Math.Atan2(c.Y - b.Y, c.X - b.X) - angle1);
        if (angle2 > Math.PI)
        {
            angle2 = (2 * Math.PI) - angle2;
        }

        return (angle2 / Math.PI) * 180;
    }

    /// <summary>
    /// Поворачивает угол так, чтобы текст не читался вверх ногами.
    /// </summary>
    public static double ReadableAngle(double a)
    {
        // Normalised to [0, 2π) first, since % keeps the sign of a negative angle.
        a %= 2 * Math.PI;
        if (a < 0)
        {
            a += 2 * Math.PI;
        }

        // Angles in (π/2, 3π/2] point leftwards, so they are turned by π; for example 2.0 rad
        // becomes about 5.14 rad.
        if (a > Math.PI / 2 && a <= 3 * Math.PI / 2)
        {
            a = (a + Math.PI) % (2 * Math.PI);
        }

        return a;
    }
}
