using JalteRo.Core.Geo;

namespace JalteRo.Core.Kml;

public enum KmlGeometryType { Point, LineString, Polygon }

/// <summary>
/// A KML document being written: shared styles, then the features under Root. The root folder
/// itself is not written, only its children.
/// </summary>
public sealed class KmlDocument
{
    public string Name { get; set; } = "";
    public List<KmlStyle> Styles { get; } = new();
    public KmlFolder Root { get; } = new();
    /// <summary>The FDT number of a DS export's plain "LINE x" folders, when there is one FDT.</summary>
    public int? LineFdtNum { get; set; }
}

public abstract class KmlFeature
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
}

/// <summary>A folder; Children keeps folders and placemarks in written order.</summary>
public sealed class KmlFolder : KmlFeature
{
    public List<KmlFeature> Children { get; } = new();
    public IEnumerable<KmlFolder> Folders => Children.OfType<KmlFolder>();
    public IEnumerable<KmlPlacemark> Placemarks => Children.OfType<KmlPlacemark>();

    public KmlFolder AddFolder(string name)
    {
        var f = new KmlFolder { Name = name };
        Children.Add(f);
        return f;
    }

    public KmlPlacemark AddPlacemark(string name, KmlGeometryType type, IEnumerable<LonLat> coordinates, string? styleUrl)
    {
        var p = new KmlPlacemark { Name = name, GeometryType = type, Coordinates = coordinates.ToList(), StyleUrl = styleUrl };
        Children.Add(p);
        return p;
    }

    /// <summary>Every folder below this one, at any depth.</summary>
    public IEnumerable<KmlFolder> AllFolders() => Folders.SelectMany(f => f.AllFolders().Prepend(f));

    /// <summary>Every placemark in this folder and below it.</summary>
    public IEnumerable<KmlPlacemark> AllPlacemarks() => Placemarks.Concat(Folders.SelectMany(f => f.AllPlacemarks()));

    /// <summary>The first direct child folder with exactly this name, or null.</summary>
    public KmlFolder? Folder(string name) => Folders.FirstOrDefault(f => f.Name == name);
}

public sealed class KmlPlacemark : KmlFeature
{
    /// <summary>The name of a shared style in <see cref="KmlDocument.Styles"/>.</summary>
    public string? StyleUrl { get; set; }
    public KmlInlineStyle? InlineStyle { get; set; }
    public KmlGeometryType GeometryType { get; set; }
    public List<LonLat> Coordinates { get; set; } = new();
}

/// <summary>A shared style; colours are KML aabbggrr.</summary>
public sealed class KmlStyle
{
    public string Name { get; set; } = "";
    public string? IconHref { get; set; }
    public double IconScale { get; set; } = 1.0;
    public string? IconColor { get; set; }
    public double? LabelScale { get; set; }
    public string? LabelColor { get; set; }
    public string? LineColor { get; set; }
    public double LineWidth { get; set; } = 1.0;
    public string? PolyColor { get; set; }
}

/// <summary>A style written inside one placemark; only the fields that are set are written.</summary>
public sealed class KmlInlineStyle
{
    public string? IconColor { get; set; }
    public double? IconScale { get; set; }
    public string? IconHref { get; set; }
    public string? LabelColor { get; set; }
    public double? LabelScale { get; set; }
    public string? LineColor { get; set; }
}
