using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Simplify;
using NetTopologySuite.Triangulate;
using NetTopologySuite.Operation.Union;

namespace JalteRo.Core.Geo
{
    /// <summary>
    /// Boundary polygon around a set of <see cref="LonLat"/>: an alpha shape (Delaunay triangles with a side longer
    /// than α∙(median triangle edge) are dropped, the kept ones unioned and closed), or the convex hull when no alpha
    /// shape results; then buffered by <paramref name="marginMeters"/> and simplified. Several pieces are dissolved
    /// into the convex hull of their union.
    /// Returns the exterior ring as longitude/latitude degrees, or an empty list when no polygon results.
    /// </summary>
    public static class BoundaryGeometry
    {
        private const double MetersPerDegree = 111_000.0;          // fixed degree↔metre factor, not latitude-corrected

        private static readonly GeometryFactory Factory = new GeometryFactory();
        /// <summary>Round caps and joins, 12 segments per quadrant.</summary>
        private static readonly BufferParameters Round = new BufferParameters(12, EndCapStyle.Round, JoinStyle.Round, 5d);

        public static List<LonLat> ComputeRing(IEnumerable<LonLat> points, double marginMeters = 7.5)
        {
            // Repeated points are removed first, because copies would shrink the median edge and
            // add triangles of zero size.
            var pts = points.Distinct().ToList();
            if (pts.Count < 3) return new List<LonLat>();
            // The margin in metres becomes degrees with a fixed factor: 7.5 m / 111000 is about
            // 6.76e-5°. East–west, this is larger on the ground away from the equator.
            var margin = marginMeters / MetersPerDegree;

            // α-shape: triangles longer than α∙(median triangle edge) are dropped,
            // the kept ones union to the polygon.
            var (alphaShapePolygon, actualAlpha) = AlphaShape(pts);
            Geometry core;
            double simplifyTolerance;
            if (alphaShapePolygon == null)           // fallback: no alpha shape → convex hull
            {
                var hull = Factory.CreateMultiPointFromCoords(
                    pts.Select(p => new Coordinate(p.Lon, p.Lat)).ToArray()).ConvexHull();
                if (!(hull is Polygon))              // collinear/empty — nothing to draw
                    return new List<LonLat>();
                core = hull;
                // The simplify tolerance is half the buffer margin, so simplifying cannot cut into
                // the buffered edge by more than that.
                simplifyTolerance = margin * 0.5;
            }
            else
            {
                core = alphaShapePolygon;
                // The tolerance is the larger of half the margin and 0.3 of the median edge. For
                // example, a median edge of 1e-4° gives 3e-5°.
                simplifyTolerance = Math.Max(margin * 0.5, actualAlpha * 0.3);
            }

            // The buffer runs on the core in degrees, so the margin is in degrees too.
            var buf = BufferOp.Buffer(core, margin, Round);
            if (buf.IsEmpty) return new List<LonLat>();
            // Simplify with tolerance simplifyTolerance.
            buf = TopologyPreservingSimplifier.Simplify(buf, simplifyTolerance);
            if (buf.IsEmpty) return new List<LonLat>();

            var polys = Polygons(buf).Where(p => !p.IsEmpty).ToList();
            if (polys.Count == 0) return new List<LonLat>();
            Geometry merged = polys[0];
            if (polys.Count > 1)                       // several pieces → convex hull of their union
            {
                // Separate pieces are joined by their convex hull, so the result is always a
                // single polygon, even when it covers the gaps between clusters.
                merged = CascadedPolygonUnion.Union(polys.Cast<Geometry>().ToList()).ConvexHull();
                if (merged.IsEmpty) return new List<LonLat>();
            }
            if (!(merged is Polygon final)) return new List<LonLat>();

            var ring = final.ExteriorRing.Coordinates;
            // The ring is closed: its last point repeats its first, so callers that need open
            // rings must drop that last point.
            return ring.Select(c => new LonLat(c.X, c.Y)).ToList();   // ring starts = ends at ring[0]
        }

        /// <summary>Alpha-shape boundary polygon — Delaunay median edge × <paramref name="alphaMultiplier"/> as the
        /// longest side a kept triangle may have. Returns the shape and the median edge, or (null, 0) when no shape
        /// results — the caller then uses the convex hull.</summary>
        private static (NetTopologySuite.Geometries.Geometry Polygon, double MedianEdge) AlphaShape(List<LonLat> pts, double alphaMultiplier = 2.5)
        {
            // Fewer than four points gives only one triangle, too few for a median. The caller
            // then falls back to the convex hull.
            if (pts.Count < 4) return (null, 0.0);

            // Delaunay triangulation; a failing triangulation gives no shape.
            var builder = new DelaunayTriangulationBuilder { Tolerance = 1e-7 };
            builder.SetSites(pts.Select(p => new Coordinate(p.Lon, p.Lat)).ToArray());
            GeometryCollection tris;
            try { tris = builder.GetTriangles(Factory); }
            catch (Exception) { return (null, 0.0); }
            var trianglePolygons = tris.Geometries.OfType<Polygon>().ToList();
            if (trianglePolygons.Count == 0) return (null, 0.0);

            // Median triangle edge
            var allEdgeLengths = new List<double>();
            foreach (var t in trianglePolygons)
            {
                var c = t.ExteriorRing.Coordinates;
                // The triangle rings are closed, so c[3] equals c[0]. Each triangle therefore adds
                // its three sides, and shared edges are counted twice.
                for (var i = 0; i < 3; i++) allEdgeLengths.Add(c[i].Distance(c[i + 1]));
            }
            allEdgeLengths.Sort();
            // The upper median, where the count is even. The result is in degrees, the same unit
            // as the coordinates.
            var alpha = allEdgeLengths[allEdgeLengths.Count / 2];       // median edge
            if (alpha <= 0) return (null, 0.0);
            var threshold = alpha * alphaMultiplier; // α filter threshold = α × multiplier (2.5)

            // Keep the triangles whose longest side ≤ threshold
            var kept = trianglePolygons
                .Where(t =>
                {
                    var c = t.ExteriorRing.Coordinates;
                    var longest = Math.Max(c[0].Distance(c[1]),
                        Math.Max(c[1].Distance(c[2]), c[2].Distance(c[0])));
                    // The test is on the longest side, so a long thin triangle is dropped even
                    // when its other two sides are short.
                    return longest <= threshold;
                })
                .Cast<Geometry>().ToList();
            if (kept.Count == 0) return (null, 0.0);

            var rawUnion = CascadedPolygonUnion.Union(kept);
            if (rawUnion == null || rawUnion.IsEmpty) return (null, 0.0);
            // The closing step, growing by 3α and then shrinking by the same amount, fills gaps
            // and notches narrower than about 6α between the kept triangles.
            var fillMargin = alpha * 3.0;
            // Closing: buffer out by 3α, then back in.
            var filled = BufferOp.Buffer(rawUnion, fillMargin, Round);
            filled = BufferOp.Buffer(filled, -fillMargin, Round);
            return filled.IsEmpty ? (null, 0.0) : (filled, alpha);
        }

        private static IEnumerable<Polygon> Polygons(Geometry g) => g switch
        {
            Polygon p => new[] { p },
            MultiPolygon m => m.Geometries.OfType<Polygon>(),
            GeometryCollection c => c.Geometries.SelectMany(Polygons),
            _ => Array.Empty<Polygon>()
        };
    }

    /// <summary>A position in decimal degrees.</summary>
    public readonly record struct LonLat(double Lon, double Lat);

    /// <summary>Distances in metres: on the WGS-84 ellipsoid (Vincenty) and on a sphere (Haversine).</summary>
    public static class Geodesy
    {
        /// <summary>WGS-84 geodesic (Vincenty inverse) in metres.</summary>
        public static double Vincenty(LonLat p1, LonLat p2)
        {
            const double a = 6378137.0, f = 1.0 / 298.257223563;
            var (lat1, lon1) = (ToRad(p1.Lat), ToRad(p1.Lon));
            var (lat2, lon2) = (ToRad(p2.Lat), ToRad(p2.Lon));
            var u1 = Math.Atan((1 - f) * Math.Tan(lat1));
            var u2 = Math.Atan((1 - f) * Math.Tan(lat2));
            var sinU1 = Math.Sin(u1); var cosU1 = Math.Cos(u1);
            var sinU2 = Math.Sin(u2); var cosU2 = Math.Cos(u2);
            var l = lon2 - lon1;
            var lambda = l;
            double sinSigma = 0, cosSigma = 0, sigma = 0, sin2Alpha = 0, cos2SigmaM = 0;
            // This iteration may not converge for points almost opposite on the globe. After 100
            // passes the last lambda is used as it stands.
            for (var i = 0; i < 100; i++)
            {
                double sinLambda = Math.Sin(lambda), cosLambda = Math.Cos(lambda);
                sinSigma = Math.Sqrt(Math.Pow(cosU2 * sinLambda, 2) + Math.Pow(cosU1 * sinU2 - sinU1 * cosU2 * cosLambda, 2));
                // Points that coincide give a distance of 0. This also avoids dividing by sinSigma
                // on the next line.
                if (sinSigma == 0) return 0;
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                var sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                sin2Alpha = 1 - sinAlpha * sinAlpha;
                // When sin2Alpha is 0 the line runs along the equator, and cos2SigmaM is set to 0
                // to avoid dividing by zero.
                cos2SigmaM = sin2Alpha != 0 ? cosSigma - 2 * sinU1 * sinU2 / sin2Alpha : 0;
                var c = f / 16 * sin2Alpha * (4 + f * (4 - 3 * sin2Alpha));
                var prevLambda = lambda;
                lambda = l + (1 - c) * f * sinAlpha * (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
                if (Math.Abs(lambda - prevLambda) < 1e-12) break;
            }
            // 6356752.314245 is the WGS-84 semi-minor axis b, so uSq = sin²α·(a² − b²)/b².
            var uSq = sin2Alpha * (a * a - 6356752.314245 * 6356752.314245) / (6356752.314245 * 6356752.314245);
            var bigA = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            var bigB = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
            var deltaSigma = bigB * sinSigma * (cos2SigmaM + bigB / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) - bigB / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
            return 6356752.314245 * bigA * (sigma - deltaSigma);
        }

        /// <summary>Path length, metres: sum of the Vincenty segment lengths, rounded half-even.</summary>
        public static long PathLength(IReadOnlyList<LonLat> coords)
        {
            if (coords.Count < 2) return 0;
            double total = 0;
            for (var i = 0; i < coords.Count - 1; i++) total += Vincenty(coords[i], coords[i + 1]);
            // Each segment is added at full precision, and rounding is done once at the end. An
            // exact .5 goes to the even number: 12.5 → 12.
            return (long)Math.Round(total, MidpointRounding.ToEven);
        }

        public static double Haversine(double lat1, double lon1, double lat2, double lon2)
        {
            var (f1, f2) = (ToRad(lat1), ToRad(lat2));
            var df = ToRad(lon2) - ToRad(lon1);
            var h = Math.Pow(Math.Sin((f2 - f1) / 2), 2) + Math.Cos(f1) * Math.Cos(f2) * Math.Pow(Math.Sin(df / 2), 2);
            // This gives a sphere distance. It can differ from Vincenty by up to a few tenths of a
            // percent.
            return 2 * 6371.0 * 1000 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1 - h));   // R = 6 371 km
        }

        private static double ToRad(double d) => d * Math.PI / 180.0;
    }
}
