using JalteRo.Core.Geo;

namespace JalteRo.Core.KmzImport;

/// <summary>
/// A placemark of a KML file.
/// </summary>
public sealed class KmlPlacemark
{
    /// <summary>Name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Description.</summary>
    public string Description { get; set; } = "";

    /// <summary>Geometry.</summary>
    public PlacemarkGeometry Geometry { get; set; }
    /// <summary>Coordinates.</summary>
    public List<LonLat> Coordinates { get; set; } = [];
}
/// <summary>
/// A folder of a KML file, with its folders and placemarks.
/// </summary>
public sealed class KmlFolder
{
    /// <summary>Name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Folders.</summary>
    public List<KmlFolder> Folders { get; } = [];
    /// <summary>Placemarks.</summary>
    public List<KmlPlacemark> Placemarks { get; } = [];

    /// <summary>This folder and all the folders below it.</summary>
    public IEnumerable<KmlFolder> All() => new[] { this }.Concat(Folders.SelectMany(static f => f.All()));
}
