/*
 * Builds candidate spans between pole points in two ways. Spans puts road segments and poles into
 * STR trees and checks each pair of poles within maxSpan. It rejects a pair if another pole stands
 * near the line between them (InBetween), or if sampled points along the span stray farther than
 * roadReach from every road (SpanOnRoad via OnRoad). AlongLines instead projects poles onto each
 * given line within tolerance, orders them by distance from the line's start and links neighbours.
 * Both return index pairs with the smaller index first.
 */
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Core.FatArea
{
    /// <summary>
    /// Pertalian tiang: dua tiang bersebelahan hanya dihubungkan oleh talian jika LALUAN ANTARANYA
    /// berada sepenuhnya di atas jalan, dan tiada tiang lain terletak di antaranya.
    /// </summary>
    public static class PoleRoadNetwork
    {
        /// <summary>
        /// A pole within this distance of a span's line, away from its ends, blocks that span; the
        /// same value pads the search box in InBetween.
        /// </summary>
        const double Between = 3.0;

        public static List<(int A, int B)> Spans(IReadOnlyList<XY> poles, IReadOnlyList<IReadOnlyList<XY>> roads,
            double maxSpan, double roadReach, double step = 2.0)
        {
            var output = new List<(int A, int B)>();
            if (poles.Count < 2) return output;

            var road = new STRtree<(XY A, XY B)>();
            // Counts stored segments so SpanOnRoad can accept every span when no road segments
            // were given.
            int roadSegments = 0;
            foreach (var line in roads)
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    road.Insert(new Envelope(line[i].X, line[i + 1].X, line[i].Y, line[i + 1].Y), (line[i], line[i + 1]));
                    roadSegments++;
                }

            var tree = new STRtree<int>();
            for (int i = 0; i < poles.Count; i++)
                tree.Insert(new Envelope(poles[i].X, poles[i].X, poles[i].Y, poles[i].Y), i);

            for (int i = 0; i < poles.Count; i++)
                foreach (var j in tree.Query(new Envelope(poles[i].X - maxSpan, poles[i].X + maxSpan, poles[i].Y - maxSpan, poles[i].Y + maxSpan)))
                {
                    // Each unordered pair is considered once, as (i, j) with i < j; the query also
                    // returns i itself, which is dropped here.
                    if (j <= i) continue;
                    var distance = Planar.Distance(poles[i], poles[j]);
                    // The square query box reaches past the circle, so a pole offset by maxSpan in
                    // both x and y is returned but lies about 1.41 maxSpan away and is skipped
                    // here, as are coincident poles.
                    if (distance < 1e-6 || distance > maxSpan) continue;
                    // The blocking check runs before the sampled road check.
                    if (InBetween(poles, tree, i, j)) continue;
                    if (SpanOnRoad(poles[i], poles[j], road, roadSegments, roadReach, step)) output.Add((i, j));
                }

            return output;
        }

        /// <summary>
        /// Tiang dihubungkan jika kedua-duanya TERLETAK di atas garisan yang SAMA dan bersebelahan
        /// di sepanjang garisan itu.
        /// </summary>
        public static List<(int A, int B)> AlongLines(IReadOnlyList<XY> poles, System.Collections.Generic.IEnumerable<IReadOnlyList<XY>> lines, double tolerance)
        {
            var tree = new STRtree<int>();
            for (int i = 0; i < poles.Count; i++)
                tree.Insert(new Envelope(poles[i].X, poles[i].X, poles[i].Y, poles[i].Y), i);

            var result = new HashSet<(int, int)>();
            foreach (var line in lines)
            {
                var onLine = new List<(double Along, int Pole)>();
                // length holds the distance along the line up to the start of segment i, so each
                // pole's position is measured from the line's first point.
                double length = 0;
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    var env = new Envelope(line[i].X, line[i + 1].X, line[i].Y, line[i + 1].Y);
                    env.ExpandBy(tolerance);
                    foreach (var j in tree.Query(env))
                    {
                        var closest = Planar.ClosestPointOnSegment(poles[j], line[i], line[i + 1]);
                        // A pole near a shared vertex can be recorded for both segments;
                        // consecutive copies of the same pole are skipped below.
                        if (Planar.Distance(closest, poles[j]) <= tolerance)
                            onLine.Add((length + Planar.Distance(line[i], closest), j));
                    }
                    length += Planar.Distance(line[i], line[i + 1]);
                }

                onLine.Sort((x, y) => x.Along.CompareTo(y.Along));
                for (int i = 0; i + 1 < onLine.Count; i++)
                {
                    var a = onLine[i].Pole; var b = onLine[i + 1].Pole;
                    // Only neighbours in along-line order are linked, so three poles on one line
                    // give two pairs, not three; the set merges pairs found on several lines, and
                    // the returned list is not sorted.
                    if (a != b) result.Add(a < b ? (a, b) : (b, a));
                }
            }
            return result.ToList();
        }

        /// <summary>
        /// Adakah laluan antara dua tiang sepenuhnya di atas jalan? Tanpa sebarang jalan, setiap laluan diterima.
        /// </summary>
        static bool SpanOnRoad(XY a, XY b, STRtree<(XY A, XY B)> road, int roadSegments, double roadReach, double step)
        {
            if (roadSegments == 0) return true;

            var distance = Planar.Distance(a, b);
            // For a span of 5 with step 2, steps = 3 and samples fall at t = 0, 1/3, 2/3 and 1, so
            // both poles are checked, plus points about 1.67 apart.
            int steps = System.Math.Max(1, (int)System.Math.Ceiling(distance / step));
            for (int i = 0; i <= steps; i++)
            {
                var t = (double)i / (double)steps;
                var sample = new XY(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                if (!OnRoad(sample, road, roadReach)) return false;
            }
            return true;
        }

        static bool OnRoad(XY p, STRtree<(XY A, XY B)> road, double roadReach)
        {
            var bounds = new Envelope(p.X - roadReach, p.X + roadReach, p.Y - roadReach, p.Y + roadReach);
            // The box query only narrows candidates; the exact distance to each segment decides.
            return road.Query(bounds).Any(s => Planar.DistanceToSegment(p, s.A, s.B) <= roadReach);
        }

        static bool InBetween(IReadOnlyList<XY> poles, STRtree<int> tree, int a, int b)
        {
            var from = poles[a]; var to = poles[b];
            var env = new Envelope(from.X, to.X, from.Y, to.Y); env.ExpandBy(Between);
            foreach (var k in tree.Query(env))
            {
                if (k == a || k == b) continue;
                // Dividing by the span length turns the projection into a fraction t; poles
                // projecting within 5% of either end are ignored, so on a 40 span anything within
                // 2 of an end does not block.
                var t = Planar.ProjectOnSegment(poles[k], from, to) / Planar.Distance(from, to);
                if (t <= 0.05 || t >= 0.95) continue;
                if (Planar.DistanceToSegment(poles[k], from, to) <= Between) return true;
            }
            return false;
        }
    }
}
