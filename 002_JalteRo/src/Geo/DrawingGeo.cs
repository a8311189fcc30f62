using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace JalteRo.Geo;

/// <summary>
/// GEOGRAPHICLOCATION access. Built-in coordinate-system codes: "LL84" (WGS84 geographic),
/// "WGS84.PseudoMercator" (metres), "UTM84-nX" (zones 1-60, north/south).
/// </summary>
public static class DrawingGeo
{
    public const string LonLatCs = "LL84";
    public const string MercatorCs = "WGS84.PseudoMercator";

    private static GeoCoordinateTransformer? _toMercator;
    private static GeoCoordinateTransformer? _fromMercator;

    /// <summary>
    /// A throw from GeoDataObject becomes ObjectId.Null, which callers read as "no geolocation".
    /// </summary>
    public static ObjectId GetGeoId(Database db)
    {
        try { return db.GeoDataObject; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return ObjectId.Null; }
    }

    public static GeoLocationData? Open(Transaction tr, Database db)
    {
        var id = GetGeoId(db);
        return id.IsNull ? null : (GeoLocationData)tr.GetObject(id, OpenMode.ForRead);
    }

    /// <summary>Current CS id, or null when the drawing has none.</summary>
    public static string? GetCoordinateSystemCode(Database db)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var geo = Open(tr, db);
        return geo is null ? null : ToCode(geo.CoordinateSystem);
    }

    /// <summary>The id AutoCAD reports (a built-in id or a [DEFN-n] definition).</summary>
    public static string ToCode(string? csIdOrDefinition)
    {
        // Null or blank input gives "", never null.
        if (string.IsNullOrWhiteSpace(csIdOrDefinition)) return "";
        // Text without '[' or '<' counts as a plain id. It is only trimmed, not validated.
        if (!csIdOrDefinition.Contains('[') && !csIdOrDefinition.Contains('<'))
            return csIdOrDefinition.Trim();
        // A definition that GeoCoordinateSystem cannot parse is reported as "(custom)" rather than
        // thrown.
        try
        {
            using var cs = GeoCoordinateSystem.Create(csIdOrDefinition);
            return cs.ID;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return "(custom)"; }
    }

    /// <summary>"47S" / "ll84" -> canonical id, or null when unknown.</summary>
    public static string? NormalizeCode(string input)
    {
        var token = input.Trim();
        // One or two digits plus a hemisphere letter, with an optional space. "47 s" becomes
        // "UTM84-47S". Zones 0 and 61 and above give null.
        var m = Regex.Match(token, @"^(\d{1,2})\s*([NnSs])$");
        if (m.Success)
        {
            var zone = int.Parse(m.Groups[1].Value);
            if (zone is < 1 or > 60) return null;
            token = $"UTM84-{zone}{m.Groups[2].Value.ToUpperInvariant()}";
        }
        // Every token, rewritten or not, must be accepted by Create. The library's ID is returned,
        // not the input text.
        try
        {
            using var cs = GeoCoordinateSystem.Create(token);
            return cs.ID;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }

    /// <summary>
    /// Set (or create) GEOGRAPHICLOCATION. <paramref name="anchor"/> is the design point in
    /// grid coordinates; the reference point is the same point (no map rotation).
    /// </summary>
    public static void SetCoordinateSystem(Database db, string code, Point3d anchor)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var id = GetGeoId(db);
        GeoLocationData geo;
        // A new object is posted to the database here and registered with the transaction at the
        // end, so it commits or aborts with the property changes.
        var isNew = id.IsNull;
        if (isNew)
        {
            geo = new GeoLocationData
            {
                BlockTableRecordId = SymbolUtilityServices.GetBlockModelSpaceId(db),
            };
            geo.PostToDb();
        }
        else geo = (GeoLocationData)tr.GetObject(id, OpenMode.ForWrite);

        geo.CoordinateSystem = code;
        // Grid type, equal design and reference points, and north along +Y map drawing units onto
        // the CS metres with no rotation or offset.
        geo.TypeOfCoordinates = TypeOfCoordinates.CoordinateTypeGrid;
        geo.HorizontalUnits = UnitsValue.Meters;
        geo.VerticalUnits = UnitsValue.Meters;
        geo.DesignPoint = anchor;
        geo.ReferencePoint = anchor;
        geo.NorthDirectionVector = Vector2d.YAxis;
        geo.ScaleEstimationMethod = ScaleEstimationMethod.Unity;
        // Must come after every property above, or the matrix reflects stale values.
        geo.UpdateTransformationMatrix();
        if (isNew) tr.AddNewlyCreatedDBObject(geo, true);
        tr.Commit();
    }

    /// <summary>
    /// Sensible anchor when the drawing has none: the extents centre if it converts to a valid
    /// lon/lat, otherwise the UTM zone origin.
    /// </summary>
    public static Point3d DefaultAnchor(Database db, string code)
    {
        Point3d c;
        // Requires min < max on both axes. Extents with min ≥ max on either axis skip to the
        // fallback.
        if (db.Extmin.X < db.Extmax.X && db.Extmin.Y < db.Extmax.Y)
        {
            c = new Point3d((db.Extmin.X + db.Extmax.X) / 2,
                (db.Extmin.Y + db.Extmax.Y) / 2, 0);
            // The centre is used only if it converts to an in-range lon/lat in this CS.
            if (TryToLonLat(code, c, out _)) return c;
        }
        // UTM zone origin: false easting, and false northing in the south.
        return code.StartsWith("UTM", StringComparison.OrdinalIgnoreCase)
            ? new Point3d(500000, code.EndsWith("S", StringComparison.OrdinalIgnoreCase) ? 10000000 : 0, 0)
            : Point3d.Origin;
    }

    /// <summary>Grid point in the given CS -> lon/lat degrees.</summary>
    public static bool TryToLonLat(string code, Point3d gridPoint, out Point3d lonLat)
    {
        try
        {
            lonLat = GeoCoordinateTransformer.TransformPoint(code, LonLatCs, gridPoint);
            // NaN in either axis also fails, because comparisons with NaN are false.
            return !double.IsNaN(lonLat.X) && Math.Abs(lonLat.Y) <= 90 && Math.Abs(lonLat.X) <= 180;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { lonLat = Point3d.Origin; return false; }
    }

    /// <summary>
    /// lon/lat -> Web Mercator metres. The transformer is cached.
    /// </summary>
    public static Point2d LonLatToMercator(Point3d lonLat)
    {
        // Each direction is created once and reused for later calls.
        _toMercator ??= GeoCoordinateTransformer.Create(LonLatCs, MercatorCs);
        var m = _toMercator.TransformPoint(new Point3d(lonLat.X, lonLat.Y, 0));
        return new Point2d(m.X, m.Y);
    }

    public static Point3d MercatorToLonLat(Point2d merc)
    {
        _fromMercator ??= GeoCoordinateTransformer.Create(MercatorCs, LonLatCs);
        return _fromMercator.TransformPoint(new Point3d(merc.X, merc.Y, 0));
    }

    /// <summary>Drawing latitude reference for ground resolution: the design
    /// point converted to lon/lat. Null when unavailable.</summary>
    public static double? GetReferenceLatitude(Database db)
    {
        try
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var geo = Open(tr, db);
            // Null when the drawing has no geolocation. A conversion exception also yields null.
            return geo?.TransformToLonLatAlt(geo.DesignPoint).Y;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }
}
