using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Algorithm.Construct;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Operation.OverlayNG;
using NetTopologySuite.Operation.Polygonize;

namespace JalteRo.Core.Denah;

// No-collision placement of one homepass label inside its lot polygon.
public sealed record FitPlace(XY Center, double Rotation, double Scale, bool Moved, bool Fits, bool InLot);

public sealed class HomepassFitOptions
{
    public double MaxLotArea { get; set; } = 800;   // larger lots are land parcels (sawah)
    public double Margin { get; set; } = 0.3;       // keep this far from the walls
    public double MinScale { get; set; } = 0.5;
}

public static class HomepassFit
{
    static readonly GeometryFactory Gf = new(new PrecisionModel(), 0);
    const double Gap = 1;

    // House blocks → lot polygons. Rows of houses sit back to back without an
    // alley, so each side's facades tie the two together as one closed band.
    public static List<Polygon> Lots(IReadOnlyList<IReadOnlyList<XY>> denah)
    {
        static LineString ToLine(IReadOnlyList<XY> l)
            => Gf.CreateLineString(l.Select(p => new Coordinate(p.X, p.Y)).ToArray());
        var all = denah.Where(l => l.Count >= 2).Select(ToLine).Where(l => l.Length > 1e-6).ToList();
        if (all.Count == 0) return new();

        var idx = new STRtree<int>();
        for (int i = 0; i < all.Count; i++) idx.Insert(all[i].EnvelopeInternal, i);

        var facades = new List<Geometry>();
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i].IsClosed) continue;              // already a closed band
            foreach (var end in new[] { all[i].StartPoint, all[i].EndPoint })
            {
                var box = end.EnvelopeInternal; box.ExpandBy(Gap);
                var (j, d) = idx.Query(box)
                    .Where(j => j != i)
                    .Select(j => (j, d: all[j].Distance(end)))
                    .OrderBy(x => x.d)
                    .FirstOrDefault();
                // A hit within a millimetre already touches its neighbour, and beyond Gap it is a
                // separate block, so only real near misses get a closing facade.
                if (j == i || d <= 1e-3 || d > Gap) continue;
                var near = DistanceOp.NearestPoints(all[j], end)[0];
                facades.Add(Gf.CreateLineString(new[] { end.Coordinate, near }));
            }
        }

        // Noding every line together at millimetre precision splits crossings so the polygonizer
        // sees shared vertices; without it touching lines would not close into cells.
        var noded = UnaryUnionNG.Union(Gf.BuildGeometry(all.Cast<Geometry>().Concat(facades).ToList()),
            new PrecisionModel(1000));
        var poly = new Polygonizer();
        poly.Add(noded);                                 // lines only — never area-connect two cells
        // Slivers under 0.01 square units come from near-duplicate lines and are dropped.
        return poly.GetPolygons().OfType<Polygon>().Where(p => p.Area > 0.01).ToList();
    }

    // Place each text in its lot polygon so nothing overlaps. A label keeps its
    // own angle unless that angle cannot fit; only then is it laid out in the
    // lot's own frame, so like words still read the same way.
    public static List<FitPlace> Plan(IReadOnlyList<IReadOnlyList<XY>> denah, IReadOnlyList<FitText> texts,
        HomepassFitOptions? o = null)
    {
        o ??= new();
        var lots = Lots(denah).Where(l => l.Area <= o.MaxLotArea).ToList();
        var tree = new STRtree<Polygon>();
        foreach (var l in lots) tree.Insert(l.EnvelopeInternal, l);

        Polygon? Lot(XY c)
        {
            var pt = Gf.CreatePoint(new Coordinate(c.X, c.Y));
            // Nested cells can both contain the point; the smallest is taken as the actual lot.
            return tree.Query(new Envelope(pt.Coordinate)).Where(l => l.Contains(pt))
                .OrderBy(l => l.Area).FirstOrDefault();
        }

        var hosts = texts.Select(t => Lot(t.Center)).ToList();
        // A lot hosting more than one label is left alone, since fitting each label on its own
        // would stack them on the same spot.
        var shared = hosts.Where(h => h is not null)
            .GroupBy(h => (object)h!, ReferenceEqualityComparer.Instance)
            .Where(g => g.Count() > 1).Select(g => (Polygon)g.Key)
            .ToHashSet<object>(ReferenceEqualityComparer.Instance);
        var result = new List<FitPlace>(texts.Count);
        for (int i = 0; i < texts.Count; i++)
        {
            var t = texts[i];
            var lot = hosts[i];
            // no lot to fit in — keep the label where it was
            if (lot is null || shared.Contains(lot) || t.Width <= 0 || t.Height <= 0)
            {
                double a = Readable(t.Rotation);
                result.Add(new FitPlace(t.Center, a, 1,
                    Math.Abs(Math.IEEERemainder(a - t.Rotation, 2 * Math.PI)) > 1e-6, false, false));
                continue;
            }
            result.Add(Fit(lot, t, o));
        }
        return result;
    }

    static FitPlace Fit(Polygon lot, FitText t, HomepassFitOptions o)
    {
        var inner = lot.Buffer(-o.Margin);
        // Falls back to the raw lot when the margin would erase it, so thin lots still get a try.
        if (inner.IsEmpty || inner.Area < 0.01) inner = lot;

        // The lot's own frame: its long axis carries one reading direction, its
        // short axis the other. So like words in different lots all agree.
        var rect = new MinimumDiameter(lot).GetMinimumRectangle().Coordinates;
        double run = 0;
        if (rect.Length >= 4)
        {
            double angle1 = Math.Atan2(rect[1].Y - rect[0].Y, rect[1].X - rect[0].X);
            double len1 = rect[0].Distance(rect[1]);
            double angle2 = Math.Atan2(rect[2].Y - rect[1].Y, rect[2].X - rect[1].X);
            double len2 = rect[1].Distance(rect[2]);
            // Takes the direction of the longer rectangle side; for a 10 by 4 rectangle the 10
            // side gives the run.
            run = len1 >= len2 ? angle1 : angle2;
        }

        // The label's own angle comes first, so on a tie it wins through the strict comparison
        // below.
        var angles = new[] { Readable(t.Rotation), Readable(run), Readable(run + Math.PI / 2) };
        var spots = new List<XY>();
        var pole = new MaximumInscribedCircle(inner, 0.05).GetCenter().Coordinate;
        spots.Add(new XY(pole.X, pole.Y));
        var centroid = inner.Centroid;
        if (!centroid.IsEmpty && inner.Contains(centroid)) spots.Add(new XY(centroid.X, centroid.Y));
        spots.Add(t.Center);

        var best = (scale: -1.0, mid: t.Center, turn: t.Rotation);
        foreach (double turn in angles)
            foreach (var mid in spots)
            {
                var s = LargestScale(inner, mid, t.Width, t.Height, turn, o.MinScale);
                // The 1e-3 threshold keeps earlier candidates unless a later one is clearly
                // larger, favouring the pole and the label's own angle.
                if (s > best.scale + 1e-3) best = (s, mid, turn);
            }

        if (best.scale < 0)
            return new FitPlace(spots[0], angles[1], o.MinScale, true, false, true);

        double delta = Math.Abs(Math.IEEERemainder(best.turn - t.Rotation, 2 * Math.PI));
        bool changed = best.scale < 0.999 || Planar.Distance(best.mid, t.Center) > 0.01 || delta > 1e-6;
        return new FitPlace(best.mid, best.turn, best.scale, changed, true, true);
    }

    static double LargestScale(Geometry inner, XY mid, double w, double h, double turn, double minScale)
    {
        bool In(double s) => inner.Covers(Box(mid, w * s, h * s, turn));
        // Covers is monotone in scale for a convex box about a fixed centre, so bisection applies.
        if (In(1)) return 1;
        if (!In(minScale)) return -1;
        double lo = minScale, hi = 1;
        // Ten halvings narrow the range to (1 - MinScale) / 1024; with MinScale 0.5 that is under
        // 0.0005.
        for (int i = 0; i < 10; i++)
        {
            double mid2 = (lo + hi) / 2;
            if (In(mid2)) lo = mid2; else hi = mid2;
        }
        // Returns the lower bound, which is always a scale that was checked to fit.
        return lo;
    }

    public static Polygon Box(XY mid, double w, double h, double turn)
    {
        double c = Math.Cos(turn), s = Math.Sin(turn);
        Coordinate P(double x, double y) => new(
            mid.X + x * c - y * s,
            mid.Y + x * s + y * c);
        double hw = w / 2, hh = h / 2;
        var a = P(-hw, -hh);
        return Gf.CreatePolygon(new[] { a, P(hw, -hh), P(hw, hh), P(-hw, hh), a.Copy() });
    }

    // Fold so a label still reads left to right when the map turns upside down.
    public static double Readable(double a)
    {
        while (a > Math.PI / 2 + 1e-9) a -= Math.PI;
        while (a <= -Math.PI / 2 + 1e-9) a += Math.PI;
        return a;
    }
}
