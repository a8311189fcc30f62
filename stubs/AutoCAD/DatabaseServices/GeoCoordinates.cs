// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): coordinate systems and transformers, computed by ProjNET.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A coordinate system of the library. The library here holds LL84 (WGS84 longitude/latitude, degrees),
/// WGS84.PseudoMercator (web mercator metres) and UTM84-1N ... UTM84-60S (WGS84 UTM zones, metres).
/// </summary>
public sealed class GeoCoordinateSystem : IDisposable
{
    private GeoCoordinateSystem(string id, string description, int epsg, CoordinateSystem system) =>
        (ID, Description, EPSGcode, System) = (id, description, epsg, system);

    public string ID { get; }
    public string Description { get; }
    public int EPSGcode { get; }
    internal CoordinateSystem System { get; }

    /// <summary>The library's system of this id (any case); an unknown id throws.</summary>
    public static GeoCoordinateSystem Create(string coordinateSystemIdOrDefinition)
    {
        var id = coordinateSystemIdOrDefinition.Trim();
        if (id.Equals("LL84", StringComparison.OrdinalIgnoreCase))
            return new("LL84", "WGS84 datum, Latitude-Longitude; Degrees", 4326, GeographicCoordinateSystem.WGS84);
        if (id.Equals("WGS84.PseudoMercator", StringComparison.OrdinalIgnoreCase))
            return new("WGS84.PseudoMercator", "WGS84 based Popular Visualisation Pseudo Mercator", 3857, ProjectedCoordinateSystem.WebMercator);
        var m = Regex.Match(id, @"^UTM84-(\d{1,2})([NS])$", RegexOptions.IgnoreCase);
        if (m.Success && int.Parse(m.Groups[1].Value) is var zone and >= 1 and <= 60)
        {
            bool north = m.Groups[2].Value.Equals("N", StringComparison.OrdinalIgnoreCase);
            return new($"UTM84-{zone}{(north ? "N" : "S")}", $"UTM with WGS84, {(north ? "north" : "south")}ern hemisphere, zone {zone}, Meter",
                (north ? 32600 : 32700) + zone, ProjectedCoordinateSystem.WGS84_UTM(zone, north));
        }
        throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown coordinate system: " + coordinateSystemIdOrDefinition);
    }

    /// <summary>Every system of the library.</summary>
    public static GeoCoordinateSystem[] CreateAll() =>
        new[] { "LL84", "WGS84.PseudoMercator" }
            .Concat(Enumerable.Range(1, 60).SelectMany(z => new[] { $"UTM84-{z}N", $"UTM84-{z}S" }))
            .Select(Create).ToArray();

    public void Dispose() { }
}

/// <summary>Transforms points from one coordinate system of the library to another (x = longitude, y = latitude).</summary>
public sealed class GeoCoordinateTransformer : IDisposable
{
    private static readonly CoordinateTransformationFactory Factory = new();
    private readonly MathTransform _transform;

    private GeoCoordinateTransformer(MathTransform transform) => _transform = transform;

    public static GeoCoordinateTransformer Create(string sourceCoordSysId, string destCoordSysId)
    {
        using var source = GeoCoordinateSystem.Create(sourceCoordSysId);
        using var dest = GeoCoordinateSystem.Create(destCoordSysId);
        return new(Factory.CreateFromCoordinateSystems(source.System, dest.System).MathTransform);
    }

    // The transformers TransformPoint has built, by the source and destination text it was given: built once each.
    private static readonly ConcurrentDictionary<(string Source, string Dest), GeoCoordinateTransformer> Built = new();

    public static Point3d TransformPoint(string sourceCoordSysId, string destCoordSysId, Point3d pointIn) =>
        Built.GetOrAdd((sourceCoordSysId, destCoordSysId), k => Create(k.Source, k.Dest)).TransformPoint(pointIn);

    public Point3d TransformPoint(Point3d pointIn)
    {
        var xy = _transform.Transform(new[] { pointIn.X, pointIn.Y });
        return new Point3d(xy[0], xy[1], pointIn.Z);
    }

    public void Dispose() { }
}
