/*
 * Reads a KML document, from a plain file or from a KML entry inside a KMZ zip, into a tree of
 * KmlFolder objects holding flattened placemarks. Load picks the source by extension and Parse
 * finds the top container. Folder then recurses through nested Folder and Document elements and
 * hands each Placemark to Placemarks. Placemarks walks its geometries through Geometries, which
 * flattens nested MultiGeometry, and turns the coordinate text into LonLat lists via Coordinates.
 * Elements are matched by local name only, so any KML namespace is accepted, and geometries with
 * too few valid points are dropped silently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using JalteRo.Core.Geo;

namespace JalteRo.Core.KmzImport;

/// <summary>Reads a KML/KMZ mapping file into folders and placemarks.</summary>
public static class KmlReader
{
    /// <summary>Loads a .kml (plain) or .kmz (zip; the `doc.kml` inside, else the first .kml). File / layer name: without extension.</summary>
    public static KmlFolder Load(string path)
    {
        // The extension test ignores case, and any path not ending in .kmz is parsed directly as
        // XML.
        var doc = path.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase)
            ? LoadFromKmz(path)
            : XDocument.Load(path);

        var root = Parse(doc);
        // The file name is used only when the container had no name element or its trimmed text
        // was empty.
        if (root.Name.Length == 0)
            root.Name = Path.GetFileNameWithoutExtension(path);
        return root;
    }

    private static XDocument LoadFromKmz(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var kmlEntries = zip.Entries.Where(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase)).ToList();
        if (kmlEntries.Count == 0)
            throw new InvalidDataException("No KML file in the KMZ: " + path);
        // FullName includes any folder path, so a doc.kml inside a subfolder does not match here;
        // the fallback is the first .kml entry in archive order.
        var entry = kmlEntries.FirstOrDefault(e => e.FullName.Equals("doc.kml", StringComparison.OrdinalIgnoreCase))
                    ?? kmlEntries[0];
        // XDocument.Load reads the whole stream before the entry and archive are disposed, so the
        // returned document needs no open zip.
        using var s = entry.Open();
        return XDocument.Load(s);
    }

    public static KmlFolder Parse(XDocument doc)
    {
        // Root is null only when the document has no root element.
        var rootEl = doc.Root ?? throw new InvalidDataException("Empty KML.");

        // Dig the Document / top-level Folder out of it (may be wrapped in a Folder).
        var container = rootEl.Name.LocalName == "Document"
            ? rootEl
            : rootEl.Elements().FirstOrDefault(e => e.Name.LocalName is "Document" or "Folder") ?? rootEl;

        // For example, a container named "routes.kml" yields a root folder named "routes".
        var result = Folder(container);
        result.Name = StripExtension(result.Name);
        return result;
    }

    private static KmlFolder Folder(XElement el)
    {
        // Only a direct name child counts, so names of nested folders or placemarks are never
        // taken.
        var f = new KmlFolder { Name = Child(el, "name")?.Value.Trim() ?? "" };
        foreach (var child in el.Elements())
        {
            switch (child.Name.LocalName)
            {
                case "Folder":
                case "Document":
                    // A nested Document also becomes a subfolder; all other children, such as
                    // styles, are ignored.
                    f.Folders.Add(Folder(child));
                    break;
                case "Placemark":
                    f.Placemarks.AddRange(Placemarks(child));
                    break;
            }
        }
        return f;
    }

    /// <summary>A single placemark can contain multiple parts (MultiGeometry) or mixed geometries — each part becomes its own placemark.</summary>
    private static IEnumerable<KmlPlacemark> Placemarks(XElement pm)
    {
        var name = Child(pm, "name")?.Value.Trim() ?? "";
        var description = Child(pm, "description")?.Value.Trim() ?? "";
        foreach (var g in Geometries(pm))
        {
            switch (g.Name.LocalName)
            {
                case "Point":
                    {
                        var coords = Coordinates(Child(g, "coordinates"));
                        // A Point keeps only its first valid coordinate, and a Point with no valid
                        // coordinate yields nothing.
                        if (coords.Count > 0)
                            yield return new KmlPlacemark { Name = name, Description = description, Geometry = PlacemarkGeometry.Point, Coordinates = { coords[0] } };
                        break;
                    }
                case "LineString":
                    {
                        var coords = Coordinates(Child(g, "coordinates"));
                        // A line needs at least two valid points after invalid tuples are skipped.
                        if (coords.Count >= 2)
                            yield return new KmlPlacemark { Name = name, Description = description, Geometry = PlacemarkGeometry.Line, Coordinates = coords };
                        break;
                    }
                case "LinearRing":
                case "Polygon":
                    {
                        // Only the first outerBoundaryIs ring is read, so inner boundaries are
                        // ignored.
                        var ring = g.Name.LocalName == "Polygon"
                            ? g.Elements().FirstOrDefault(e => e.Name.LocalName == "outerBoundaryIs")
                                ?.Elements().FirstOrDefault(e => e.Name.LocalName == "LinearRing")
                            : g;
                        var coords = Coordinates(ring != null ? Child(ring, "coordinates") : null);
                        // a closed ring repeats the first point at the end — drop the duplicate
                        if (coords.Count > 1 && coords[0] == coords[coords.Count - 1])
                            coords.RemoveAt(coords.Count - 1);
                        // For example, four tuples A,B,C,A become A,B,C and are kept, while a
                        // closed A,B,A leaves two points and is dropped.
                        if (coords.Count >= 3)
                            yield return new KmlPlacemark { Name = name, Description = description, Geometry = PlacemarkGeometry.Polygon, Coordinates = coords };
                        break;
                    }
            }
        }
    }

    /// <summary>MultiGeometry transparent search — nested MultiGeometry possible.</summary>
    private static IEnumerable<XElement> Geometries(XElement pm)
    {
        foreach (var child in pm.Elements())
        {
            // Recursion yields the inner geometries in document order, at any nesting depth.
            if (child.Name.LocalName == "MultiGeometry")
            {
                foreach (var inner in Geometries(child))
                    yield return inner;
                continue;
            }
            if (child.Name.LocalName is "Point" or "LineString" or "LinearRing" or "Polygon")
                yield return child;
        }
    }

    /// <summary>"lon,lat[,alt]" tuples separated by whitespace — XY is all we keep.</summary>
    private static List<LonLat> Coordinates(XElement? el)
    {
        var list = new List<LonLat>();
        if (el == null) return list;

        // Tuples are split on whitespace, so a tuple written with a space after a comma breaks
        // apart, and its pieces fail to parse and are skipped.
        foreach (var token in el.Value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = token.Split(',');
            if (parts.Length < 2)
                continue;
            // The invariant culture requires a dot as the decimal point; any altitude is ignored,
            // and out-of-range pairs such as "200,10" are skipped.
            if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) &&
                Math.Abs(x) <= 180 && Math.Abs(y) <= 90)
            {
                list.Add(new LonLat(x, y));
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the first direct child with that local name, or null if there is none.
    /// </summary>
    private static XElement? Child(XElement el, string name) =>
        el.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>
    /// The last four characters are removed and the rest trimmed, so "routes .KMZ" becomes
    /// "routes"; other names are returned unchanged.
    /// </summary>
    private static string StripExtension(string name) =>
        name.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".kml", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - 4).Trim()
            : name;
}
