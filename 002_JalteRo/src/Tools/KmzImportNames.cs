/*
 * Turns KMZ-import enum values and folder kind codes into display labels, picking the English or
 * Indonesian wording through L.T with the English text passed first.
 */
using JalteRo.Core.Drawing;
using JalteRo.Core.KmzImport;

namespace JalteRo.Tools;

/// <summary>Display names (EN/ID) for KMZ-import enums and folder kinds.</summary>
public static class KmzImportNames
{
    /// <summary>
    /// Any geometry other than Point or Line falls to the default arm and is labelled as polygons.
    /// </summary>
    public static string Geometry(PlacemarkGeometry g) => g switch
    {
        PlacemarkGeometry.Point => Core.Text.L.T("points", "titik"),
        PlacemarkGeometry.Line => Core.Text.L.T("lines", "garis"),
        _ => Core.Text.L.T("polygons", "poligon"),
    };

    /// <summary>
    /// "Polyline" reads the same in both languages, so it skips L.T; any unlisted value gets the
    /// closed-polyline label.
    /// </summary>
    public static string Draw(DrawAs d) => d switch
    {
        DrawAs.Text => Core.Text.L.T("text", "teks"),
        DrawAs.Block => Core.Text.L.T("block", "blok"),
        DrawAs.BlockText => Core.Text.L.T("block + text", "blok + teks"),
        DrawAs.Point => Core.Text.L.T("point", "titik"),
        DrawAs.Polyline => "polyline",
        _ => Core.Text.L.T("closed polyline", "polyline tertutup"),
    };

    public static string DrawTitle(DrawAs d)
    {
        var s = Draw(d);
        // Every label from Draw is non-empty, so s[0] exists; only the first letter is raised,
        // e.g. "block + text" becomes "Block + text".
        return char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>Map a folder's known ZALMEREL kind code to a display label, falling
    /// back to the folder's own name.</summary>
    public static string Kind(string kind, string folder) => kind switch
    {
        "HP" => "Homepass",
        "POLES" => Core.Text.L.T("Poles", "Tiang"),
        "CABLE" => Core.Text.L.T("Cables", "Kabel"),
        "SLING" => "Sling wire",
        "FATAREA" => "FAT AREA (boundary FAT)",
        "FAT" => "FAT",
        "FDT" => "FDT",
        "SLACK" => "Slack hanger",
        "CLUSTER" => "Boundary cluster",
        _ => folder,
    };
}
