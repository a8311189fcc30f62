/*
 * Finds the road-facing fronts of lot polygons and gives each house point the fronts of the lot
 * that covers it. Fronts builds the lots around the houses, puts road segments and house points
 * into STR trees, and passes LotFronts a nearest-road distance function for each lot. LotFronts
 * marks ring edges that lie on a road and joins them into runs, splitting at off-road edges or
 * sharp turns. It anchors one front at the middle of each long enough run, and Across casts a ray
 * outward from that anchor, testing each segment with Hit, to measure the road width.
 */
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Prepared;
using NetTopologySuite.Index.Strtree;
using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Core.FatArea
{
    /// <summary>
    /// Wajah jalan sesebuah rumah dikira terus daripada poligon bidang tempat ia berada: setiap sisi
    /// poligon yang berada di atas jalan iaitu wajahnya. Semua rumah dalam bidang yang sama berkongsi
    /// wajah yang sama.
    /// </summary>
    public static class HouseFacing
    {
        /// <summary>
        /// An edge counts as on the road only if its midpoint and both ends lie within this
        /// distance of a road segment; it is also the probe offset used to find which side of the
        /// edge lies outside the lot.
        /// </summary>
        const double OnRoad = 0.3;     // perihal jalan — sisi di atasnya sejauh ini dianggap wajah
        const double MinFront = 2.0;   // meter — sisi sependek ini bukan wajah
        const double FrontTurn = 45.0; // darjah — lenturan lebih daripadanya memulakan wajah baharu
        /// <summary>
        /// Length of the outward ray in Across; hit fractions are multiplied by it to give
        /// distances.
        /// </summary>
        const double MaxWidth = 25.0;  // mencari seberang berakhir di sini
        const double UnknownWidth = 8.0; // tiada seberang dalam pandangan

        static readonly GeometryFactory Gf = new GeometryFactory();

        public static Dictionary<PointText, List<HouseFront>> Fronts(
            IReadOnlyList<PointText> houses, IReadOnlyList<IReadOnlyList<XY>> denah,
            IReadOnlyList<IReadOnlyList<XY>> roads, double gapClose = 1.0)
        {
            var output = new Dictionary<PointText, List<HouseFront>>();
            // With no houses or no roads the map is empty, and a house with no road-facing lot is
            // simply absent from the result.
            if (houses.Count == 0 || roads.Count == 0) return output;

            var bounds = new Envelope();
            foreach (var house in houses) bounds.ExpandToInclude(house.Point.X, house.Point.Y);
            // The lot search area is the houses' bounding box grown by 60 on every side.
            bounds.ExpandBy(60.0);
            var lots = FatAreaBuilder.Lots(denah, bounds, gapClose);

            var road = new STRtree<(XY A, XY B)>();
            foreach (var line in roads)
                for (int i = 0; i + 1 < line.Count; i++)
                    if (Planar.Distance(line[i], line[i + 1]) > 1e-9)
                        road.Insert(new Envelope(line[i].X, line[i + 1].X, line[i].Y, line[i + 1].Y), (line[i], line[i + 1]));

            Envelope houseBox;
            var tree = new STRtree<PointText>();
            foreach (var house in houses)
            {
                houseBox = new Envelope(house.Point.X, house.Point.X, house.Point.Y, house.Point.Y);
                tree.Insert(houseBox, house);
            }

            foreach (var lot in lots)
            {
                var candidates = tree.Query(lot.EnvelopeInternal).ToList();
                if (candidates.Count == 0) continue;

                var prepared = NetTopologySuite.Geometries.Prepared.PreparedGeometryFactory.Prepare(lot);
                // The envelope query only narrows candidates; Covers keeps houses inside the lot
                // or on its boundary.
                var inside = candidates
                    .Where(h => prepared.Covers(Gf.CreatePoint(new Coordinate(h.Point.X, h.Point.Y))))
                    .ToList();
                if (inside.Count == 0) continue;

                var fronts = LotFronts(lot, p =>
                {
                    var d = double.PositiveInfinity;
                    // Only segments whose boxes meet a ±1 square around the point are checked,
                    // which is enough for the 0.3 threshold; a point with no segment nearby gets
                    // infinity and so counts as off the road.
                    foreach (var s in road.Query(new Envelope(p.X - 1, p.X + 1, p.Y - 1, p.Y + 1)))
                        d = System.Math.Min(d, Planar.DistanceToSegment(p, s.A, s.B));
                    return d;
                }, road);

                // A house covered by several lots keeps the fronts of the first lot that reached
                // it, and all houses in one lot share the same list instance.
                foreach (var house in inside) if (!output.ContainsKey(house)) output[house] = fronts;
            }
            return output;
        }

        /// <summary>
        /// Hanya sisi poligon yang berada di atas jalan iaitu wajah — daripada ciri poligon itu sendiri,
        /// bukan daripada koordinat huruf. Giliran lebih dari 45° antara sisi-sisi berturutan memotong
        /// kesinambungan wajah.
        /// </summary>
        static List<HouseFront> LotFronts(
            Polygon lot, System.Func<XY, double> toRoad, STRtree<(XY A, XY B)> road)
        {
            var ring = lot.ExteriorRing.Coordinates.Select(q => new XY(q.X, q.Y)).ToList();
            // The exterior ring repeats its first point at the end, so N coordinates give N-1
            // edges, with edge i running from ring[i] to ring[i+1].
            int count = ring.Count - 1;
            var onRoadSide = new bool[count];
            for (int i = 0; i < count; i++)
            {
                var a = ring[i]; var b = ring[i + 1];
                onRoadSide[i] = Planar.Distance(a, b) > 1e-6 && toRoad(new XY((a.X + b.X) / 2, (a.Y + b.Y) / 2)) <= OnRoad
                    && toRoad(a) <= OnRoad && toRoad(b) <= OnRoad;
            }

            var fronts = new List<HouseFront>();
            if (!onRoadSide.Any(x => x)) return fronts;

            // Rantai mestilah bermula daripada sisi di luar rantai, bukan daripada indeks pertama,
            // supaya rantai yang melintasi bucu permulaan poligon tidak terpecah dua.
            int start = System.Array.FindIndex(onRoadSide, x => !x);
            var runs = new List<List<int>>();
            List<int> r = null;
            for (int k = 1; k <= count; k++)
            {
                // With start = 2 and count = 5 this visits 3, 4, 0, 1, 2, so the off-road edge
                // closes the walk.
                int i = start < 0 ? k - 1 : (start + k) % count;
                if (!onRoadSide[i]) { r = null; continue; }
                // The turn is measured against the last edge added to the run, so a gradual bend
                // made of small turns stays in one run.
                if (r != null && Turn(ring[r[r.Count - 1]], ring[r[r.Count - 1] + 1], ring[i], ring[i + 1]) > FrontTurn) r = null;
                if (r == null) runs.Add(r = new List<int>());
                r.Add(i);
            }

            foreach (var run in runs)
            {
                double length = run.Sum(i => Planar.Distance(ring[i], ring[i + 1]));
                // Runs shorter than MinFront in total produce no front.
                if (length < MinFront) continue;

                // Walks to the point halfway along the run: for edges of 3 and 5 (length 8,
                // remaining 4), the first edge brings consumed to 3, and the second gives t = (4 -
                // 3) / 5 = 0.2.
                double remaining = length / 2.0;
                double consumed = 0;
                foreach (var i in run)
                {
                    double segment = Planar.Distance(ring[i], ring[i + 1]);
                    if (consumed + segment < remaining) { consumed += segment; continue; }

                    double t = (remaining - consumed) / segment;
                    var anchor = new XY(ring[i].X + (ring[i + 1].X - ring[i].X) * t, ring[i].Y + (ring[i + 1].Y - ring[i].Y) * t);
                    var along = Unit(ring[i], ring[i + 1]);
                    // Left-hand normal of the edge; the probe below tests whether it points into
                    // the lot.
                    var normal = new XY(-along.Y, along.X);
                    var probe = Gf.CreatePoint(new Coordinate(anchor.X + normal.X * OnRoad, anchor.Y + normal.Y * OnRoad));
                    if (lot.Contains(probe)) normal = new XY(-normal.X, -normal.Y); // wajah ternyata menghala ke dalam bidang — songsangkan

                    // Width is measured outward from the anchor, and the last argument is the
                    // point half that width out along the normal.
                    double width = Across(anchor, normal, road);
                    fronts.Add(new HouseFront(anchor, along, normal, width,
                        new XY(anchor.X + normal.X * width / 2.0, anchor.Y + normal.Y * width / 2.0)));
                    // Only one front is made per run.
                    break;
                }
            }
            return fronts;
        }

        /// <summary>
        /// Dari sisi hadapan, pandang SEBERANG jalan — persilangan paling hampir dengan mana-mana jalan
        /// dalam hujung pandang. Jika tiada jalan dilihat, kembalikan lebar lalai.
        /// </summary>
        static double Across(XY from, XY dir, STRtree<(XY A, XY B)> road)
        {
            var far = new XY(from.X + dir.X * MaxWidth, from.Y + dir.Y * MaxWidth);
            var best = double.PositiveInfinity;

            // The query box is the ray's bounding box, so only segments that might cross the ray
            // are tested.
            foreach (var s in road.Query(new Envelope(from.X, far.X, from.Y, far.Y)))
            {
                var hit = Hit(from, far, s.A, s.B);
                // The anchor sits within OnRoad of its own road, so hits closer than 1 are taken
                // to be that road and ignored; the nearest remaining hit is the far side.
                if (hit.HasValue && hit.Value * MaxWidth > 1.0)
                    best = System.Math.Min(best, hit.Value * MaxWidth);
            }
            return double.IsPositiveInfinity(best) ? UnknownWidth : best;
        }

        static double? Hit(XY p, XY q, XY a, XY b)
        {
            var rx = q.X - p.X; var ry = q.Y - p.Y;
            var sx = b.X - a.X; var sy = b.Y - a.Y;
            var denom = rx * sy - ry * sx;
            // Parallel and collinear segments give no hit.
            if (System.Math.Abs(denom) < 1e-12) return null;
            // t is the fraction along p→q and u the fraction along a→b; both must lie in [0, 1]
            // for the segments to cross, and t is returned so the caller can scale it by the ray
            // length.
            var t = ((a.X - p.X) * sy - (a.Y - p.Y) * sx) / denom;
            var u = ((a.X - p.X) * ry - (a.Y - p.Y) * rx) / denom;
            return t >= 0 && t <= 1.0 && u >= 0 && u <= 1 ? t : (double?)null;
        }

        static XY Unit(XY a, XY b) { var length = Planar.Distance(a, b); return new XY((b.X - a.X) / length, (b.Y - a.Y) / length); }

        /// <summary>
        /// Angle between the directions of a→b and c→d, folded into 0–180 degrees: directions of
        /// 170 and -170 differ by 340, which is reported as 20. Opposite directions give 180.
        /// </summary>
        static double Turn(XY a, XY b, XY c, XY d)
        {
            var one = System.Math.Atan2(b.Y - a.Y, b.X - a.X);
            var two = System.Math.Atan2(d.Y - c.Y, d.X - c.X);
            var degrees = System.Math.Abs(one - two) * 180.0 / System.Math.PI;
            return degrees > 180.0 ? 360.0 - degrees : degrees;
        }
    }
}
