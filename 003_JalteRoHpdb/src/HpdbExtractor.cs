/*
 * Reads a KML or KMZ document and builds an HpdbData report of FDT groups, each with its LINE
 * folders, poles, FATs and homepasses. Extract finds the Document element, derives project,
 * cluster and RW names, groups LINE folders by FDT id with GroupLinesByFdt, then runs ExtractGroup
 * on each group. ExtractGroup resolves the group's FDT placemark, pools pole points, and for every
 * FAT records its parsed id, nearest pole, closest homepass and the numbered homepasses of its HP
 * COVER folder. ReadLines runs Extract and flattens the result into line keys. Each regex is built
 * once in a static field and read through a small accessor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using JalteRo.Core.Geo;
using JalteRo.Core.Hpdb;

namespace JalteRo.Hpdb;

/// <summary>
/// KML/KMZ extraction + the HPDB report.
/// </summary>
public static class HpdbExtractor
{
    /// <summary>
    /// Captures everything up to "-Dn" as fdt and the trailing "Sn-An" as short, e.g. "L1-D2-S3-A4"
    /// gives fdt "L1-D2" and short "S3-A4".
    /// </summary>
    private static readonly Regex MtiFatRx = new(@"^(?<fdt>.+-D\d+)-(?<short>S\d+-A\d+)$", RegexOptions.IgnoreCase);
    private static Regex MtiFat() => MtiFatRx;
    private static readonly Regex MtiFdtRx = new(@"-D(\d+)$", RegexOptions.IgnoreCase);
    private static Regex MtiFdt() => MtiFdtRx;
    /// <summary>
    /// Captures "FDT" plus digits and hyphens, e.g. "LINE A FDT 3" yields "FDT 3", which
    /// GroupLinesByFdt upper-cases and strips of spaces to "FDT3".
    /// </summary>
    private static readonly Regex FdtInLineRx = new(@"(FDT\s*[\d-]+)", RegexOptions.IgnoreCase);
    private static Regex FdtInLine() => FdtInLineRx;
    private static readonly Regex FdtFolderRx = new(@"^FDT\s*\d+", RegexOptions.IgnoreCase);
    private static Regex FdtFolder() => FdtFolderRx;
    /// <summary>
    /// Trailing letter run followed by digits, e.g. "A206081" at the end of "FAT.A206081".
    /// </summary>
    private static readonly Regex IdTailRx = new(@"([A-Za-z]+\d+)$");
    private static Regex IdTail() => IdTailRx;
    private static readonly Regex IdWholeRx = new(@"^[A-Za-z]+\d+$");
    private static Regex IdWhole() => IdWholeRx;
    private static readonly Regex KmlExtRx = new(@"\.(kmz|kml)$", RegexOptions.IgnoreCase);
    private static Regex KmlExt() => KmlExtRx;
    /// <summary>
    /// Only the digits after "RW" are captured, so leading zeros such as "05" are kept.
    /// </summary>
    private static readonly Regex RwNumRx = new(@"RW\s*(\d+)", RegexOptions.IgnoreCase);
    private static Regex RwNum() => RwNumRx;

    /// <summary>
    /// Exact, case-sensitive folder names searched directly under each LINE folder for pole
    /// placemarks; a folder named differently contributes no poles.
    /// </summary>
    private static readonly string[] PoleFolders =
    {
        "EXISTING POLE EMR 7-4", "EXISTING POLE EMR 9-4", "EXISTING POLE PARTNER 7-4", "EXISTING POLE PARTNER 9-4",
        "NEW POLE 7-3", "NEW POLE 7-4", "NEW POLE 9-4"
    };

    // ---------- public API ----------

    /// <summary>KML from <c>.kml</c>, or the <c>doc.kml</c> entry (else the first <c>.kml</c> entry) inside a <c>.kmz</c> zip.</summary>
    public static XDocument LoadKmlOrKmz(string path)
    {
        // The extension test ignores case; any path not ending in ".kmz" is read as plain KML.
        if (path.EndsWith(".kmz", StringComparison.OrdinalIgnoreCase))
        {
            using var z = System.IO.Compression.ZipFile.OpenRead(path);
            var kmls = z.Entries.Where(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase)).ToList();
            if (kmls.Count == 0) throw new InvalidDataException("No KML file found in KMZ archive: " + path);
            // Prefers an entry named exactly "doc.kml" at the archive root, else the first ".kml"
            // entry in archive order.
            using var s = (kmls.FirstOrDefault(e => e.FullName == "doc.kml") ?? kmls[0]).Open();
            return Parse(s);
        }
        using var fs = File.OpenRead(path);
        return Parse(fs);
    }

    /// <summary>
    /// DTDs are ignored rather than rejected, so a document with a DOCTYPE still loads;
    /// XDocument.Load reads the whole document before the reader and stream are disposed.
    /// </summary>
    private static XDocument Parse(System.IO.Stream s) { using var r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }); return XDocument.Load(r); }

    /// <summary>The full HPDB (FDT groups, poles, FATs, homepasses).</summary>
    public static HpdbData Extract(XDocument kml, string sourceFileName)
    {
        // Elements are matched by local name throughout, so the KML namespace version does not
        // matter.
        var root = kml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Document")
                   ?? throw new InvalidDataException("No <Document> element found in KML");
        var docName = kml.Descendants().FirstOrDefault(e => e.Name.LocalName == "Document")?.Elements().FirstOrDefault(e => e.Name.LocalName == "name")?.Value;
        // Strips a trailing ".kml" or ".kmz" from the document name; a missing name becomes
        // "Unknown Project".
        var projectName = KmlExt().Replace(docName ?? "Unknown Project", "").Trim();
        var (clusterName, rw) = ParseFileName(sourceFileName);

        var data = new HpdbData { ProjectName = projectName, ClusterName = clusterName, Rw = rw };
        // Groups arrive in the order their first LINE folder appears in the document.
        foreach (var (groupId, lines) in GroupLinesByFdt(root))
        {
            var g = ExtractGroup(groupId, lines, root);
            // Type thresholds: up to 22 FATs is 48C, 23 to 32 is 72C, more is 96C; e.g. 25 FATs
            // gives "72C".
            g.FdtType = g.TotalFats <= 22 ? "48C" : g.TotalFats <= 32 ? "72C" : "96C";
            // E.g. 120 homepasses gives "120HP /Aerial".
            g.HpConstructionType = $"{g.TotalHps}HP /Aerial";
            data.FdtGroups.Add(g);
        }
        return data;
    }

    /// <summary>(ClusterName, RW?) from a KMZ file name: text after the first "-" (or the whole stem) and an<br />
    /// "RW&lt;num&gt;" matched anywhere in the file stem.</summary>
    public static (string? ClusterName, string? Rw) ParseFileName(string path)
    {
        // E.g. "PRJ-Cluster RW05.kmz" gives stem "PRJ-Cluster RW05", cluster "Cluster RW05" (the
        // RW text is not removed) and RW "05"; an empty path gives cluster "" and RW null.
        var stem = System.IO.Path.GetFileNameWithoutExtension(path);
        var dash = stem.IndexOf('-');
        var cluster = (dash >= 0 ? stem.Substring(dash + 1) : stem).Trim();
        var m = RwNum().Match(stem);
        return (cluster, m.Success ? m.Groups[1].Value : null);
    }

    private static IEnumerable<XElement> ChildFolders(XElement e) => e.Elements().Where(c => c.Name.LocalName == "Folder");
    private static string Name(XElement e) => e.Elements().FirstOrDefault(c => c.Name.LocalName == "name")?.Value ?? "";
    /// <summary>
    /// Whitespace-only names count as present here, while Name returns "" for a missing name
    /// element.
    /// </summary>
    private static bool HasName(XElement e) => e.Elements().Any(c => c.Name.LocalName == "name" && c.Value.Length > 0);

    /// <summary>FDT id → its LINE folders, in document order. The FDT comes from the line's own name ("FDT n" or<br />
    /// a " - Dn" suffix), an "FDT n" parent folder or an "FDT n" child folder; the fallback is FDT1.</summary>
    private static List<(string FdtId, List<XElement> Lines)> GroupLinesByFdt(XElement doc)
    {
        // LINE folders are found at any depth, nested ones included, by trimmed upper-cased name
        // prefix.
        var lines = doc.Descendants().Where(e => e.Name.LocalName == "Folder" && HasName(e) && Name(e).Trim().ToUpperInvariant().StartsWith("LINE", StringComparison.Ordinal)).ToList();
        // If no LINE folder exists but the Document itself is named LINE..., the whole document
        // becomes a single line.
        if (lines.Count == 0 && Name(doc).Trim().ToUpperInvariant().StartsWith("LINE", StringComparison.Ordinal)) lines.Add(doc);

        var groups = new List<(string, List<XElement>)>();
        foreach (var line in lines)
        {
            var lineName = HasName(line) ? Name(line).Trim() : "Unnamed_LINE";
            // First source: an "FDT n" inside the line name, normalised, e.g. "FDT 1-2" to
            // "FDT1-2".
            var fdt = FdtInLine().Match(lineName) is { Success: true } m ? m.Groups[1].Value.ToUpperInvariant().Replace(" ", "") : null;
            var dm = Regex.Match(lineName, @" - D(\d+)$", RegexOptions.IgnoreCase);
            // Second source: a " - Dn" suffix; int.Parse drops leading zeros, so " - D07" gives
            // "FDT7".
            if (fdt == null && dm.Success) fdt = "FDT" + int.Parse(dm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Third source: only the immediate parent folder, when its name starts with "FDT" and
            // digits.
            if (fdt == null) { var p = line.Parent; if (p is { Name.LocalName: "Folder" } && HasName(p) && FdtFolder().IsMatch(Name(p).Trim())) fdt = Name(p).Trim().ToUpperInvariant().Replace(" ", ""); }
            // Fourth source: the first direct child folder named "FDT n".
            if (fdt == null) { foreach (var child in ChildFolders(line)) if (HasName(child) && FdtFolder().IsMatch(Name(child).Trim())) { fdt = Name(child).Trim().ToUpperInvariant().Replace(" ", ""); break; } }
            fdt ??= "FDT1";
            // Linear search keeps groups in first-seen order and appends later lines with the same
            // id.
            var idx = groups.FindIndex(g => g.Item1 == fdt);
            if (idx < 0) groups.Add((fdt, new List<XElement> { line })); else groups[idx].Item2.Add(line);
        }
        return groups;
    }

    private static Coord? PointOf(XElement placemark)
    {
        // Takes the first coordinates element directly under a Point anywhere in the placemark.
        var coords = placemark.Descendants().FirstOrDefault(e => e.Name.LocalName == "coordinates" && e.Parent?.Name.LocalName == "Point");
        if (coords == null || coords.Value.Trim().Length == 0) return null;
        var p = coords.Value.Trim().Split(',');
        // KML writes longitude first, so "106.8,-6.2,0" gives x 106.8 and y -6.2, passed to Coord
        // second value first; fewer than two or unparseable values give null.
        return p.Length >= 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? new Coord(y, x) : null;
    }

    private static IEnumerable<XElement> Placemarks(XElement e) => e.Descendants().Where(d => d.Name.LocalName == "Placemark");

    private static FdtGroupInfo ExtractGroup(string groupId, List<XElement> lines, XElement doc)
    {
        var info = new FdtGroupInfo { GroupId = groupId };
        (info.FdtId, info.FdtLocation, info.FdtDescription) = FdtPlacemark(doc, groupId);

        // Poles are pooled across all lines of the group, so a FAT's nearest pole can sit on
        // another line of the same FDT.
        var poles = new List<PoleInfo>();
        foreach (var line in lines)
        foreach (var name in PoleFolders)
        {
            var pf = ChildFolders(line).FirstOrDefault(f => Name(f) == name);
            if (pf == null) continue;
            foreach (var pm in Placemarks(pf))
            {
                var loc = PointOf(pm);
                // Placemarks without a point are skipped; unnamed ones get the id "UPole".
                if (loc != null) poles.Add(new PoleInfo { Id = HasName(pm) ? Name(pm).Trim() : "UPole", Location = loc });
            }
        }

        foreach (var line in lines)
        {
            var fatFolder = ChildFolders(line).FirstOrDefault(f => Name(f) == "FAT");
            var hpCover = ChildFolders(line).FirstOrDefault(f => Name(f) == "HP COVER");
            // A line without a FAT folder is left out of the group entirely; HP COVER is optional.
            if (fatFolder == null) continue;
            // Counts every FAT placemark, including ones skipped below for lacking an id or point,
            // so TotalFats can exceed Fats.Count.
            var fatCount = Placemarks(fatFolder).Count();
            var dist = ChildFolders(line).FirstOrDefault(f => Name(f) == "DISTRIBUTION CABLE");
            // Capacity bands: 1–10 FATs is "24C/2T", 11–15 "36C/3T", 16–20 "48C/4T"; any other
            // count, e.g. 23 or 0, gives "23F-Cap?" or "0F-Cap?".
            var li = new LineInfo
            {
                LineName = HasName(line) ? Name(line).Trim() : "Unnamed_LINE",
                CableName = dist != null ? Placemarks(dist).Select(pm => HasName(pm) ? Name(pm).Trim() : "").FirstOrDefault(n => n.Length > 0) ?? "" : "",
                LineCapacity = fatCount is >= 1 and <= 10 ? "24C/2T" : fatCount is >= 11 and <= 15 ? "36C/3T" : fatCount is >= 16 and <= 20 ? "48C/4T" : $"{fatCount}F-Cap?",
                TotalFats = fatCount
            };
            // Only homepasses with a point are kept, which ClosestHomepass relies on when it
            // dereferences Location.
            var hps = hpCover == null ? new List<HpPoint>() : Placemarks(hpCover).Select(pm => new HpPoint { Name = HasName(pm) ? Name(pm).Trim() : "N/A", Location = PointOf(pm) }).Where(h => h.Location != null).ToList();
            foreach (var fat in Placemarks(fatFolder))
            {
                var fatName = HasName(fat) ? Name(fat).Trim() : "Unnamed_FAT";
                var id = ParseFatId(fatName);
                // FATs whose name yields no id or that lack a point are not recorded.
                if (id == null || PointOf(fat) is not { } loc) continue;
                var fi = new FatInfo { FatId = id, FatName = fatName, Location = loc, NearestPole = NearestPole(loc, poles), ClosestHomepass = ClosestHomepass(loc, hps) };
                ConnectedHomepasses(hpCover, id, fi.ConnectedHps);
                li.Fats.Add(fi);
            }
            info.Lines.Add(li);
        }
        return info;
    }

    // ---------- HP-IT (ReadLines from a parsed KML) ----------

    /// <summary>The (FDT, line) keys an HP-IT read produces, from a KML that has already been loaded.</summary>
    public static List<HpdbLineKey> ReadLines(XDocument kml) =>
        Extract(kml, "").FdtGroups.SelectMany(g => g.Lines.Select(l => new HpdbLineKey(g.FdtId, HpdbItFormat.LineKey(l.LineName), l.Fats.Count, l.Fats.Count > 0 && l.Fats.All(f => MtiFat().IsMatch(f.FatName))))).ToList();

    // ---------- MTI FAT name format (<line>-Dn-Sn-An) ----------

    /// <summary>True if this FAT name is in the MTI <c>-Dn-Sn-An</c> format.</summary>
    public static bool IsMtiFat(string fatName) => MtiFat().IsMatch(fatName);

    /// <summary>FAT id: the whole name when it is already in the MTI format; otherwise the portion after the<br />
    /// last '.' — or the whole name if it has no dot — when that is e.g. "A206081", or an id at the end of that<br />
    /// portion or of the whole name.</summary>
    public static string? ParseFatId(string? fatName)
    {
        // Null or empty names have no id.
        if (string.IsNullOrEmpty(fatName)) return null;
        // MTI names are returned whole, upper-cased.
        if (MtiFat().IsMatch(fatName)) return fatName.ToUpperInvariant();
        // Non-MTI names use the text after the last dot, e.g. "FAT.a206081" gives "A206081"; a
        // trailing dot leaves an empty tail.
        var parts = fatName.Split('.');
        var tail = parts[parts.Length - 1];
        var m = IdTail().Match(tail);
        if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
        if (IdWhole().IsMatch(tail)) return tail.ToUpperInvariant();
        m = IdTail().Match(fatName);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>Fill <paramref name="into"/> with the placemarks of the first folder under this Line's HP COVER whose<br />
    /// upper-cased name starts with the FAT id (or, for an MTI id, its short "Sn-An" part), numbered from 1 in<br />
    /// document order.</summary>
    private static void ConnectedHomepasses(XElement? hpCover, string fatId, SortedDictionary<int, HpPoint> into)
    {
        // Without an HP COVER folder the dictionary is left unchanged.
        if (hpCover == null) return;
        var m = MtiFat().Match(fatId);
        // An MTI id such as "L1-D2-S3-A4" is tried both whole and as "S3-A4"; ids are already
        // upper-case from ParseFatId.
        var keys = m.Success ? new[] { fatId, m.Groups["short"].Value.ToUpperInvariant() } : new[] { fatId };
        // The first direct child folder in document order whose trimmed, upper-cased name starts
        // with any key is used.
        var folder = ChildFolders(hpCover).FirstOrDefault(f => HasName(f) && keys.Any(k => Name(f).Trim().ToUpperInvariant().StartsWith(k, StringComparison.Ordinal)));
        if (folder == null) return;
        var i = 1;
        // Keys run 1, 2, 3 in placemark order; unlike the closest-homepass list, placemarks
        // without a point are kept with a null Location.
        foreach (var pm in Placemarks(folder)) into[i++] = new HpPoint { Name = HasName(pm) ? Name(pm).Trim() : "N/A", Location = PointOf(pm) };
    }

    private static PoleInfo NearestPole(Coord fat, List<PoleInfo> poles)
    {
        // Strict less-than keeps the earliest pole on ties; with no poles the result is
        // PoleInfo.None.
        var best = double.PositiveInfinity; var bestP = PoleInfo.None;
        foreach (var p in poles) { var d = Geodesy.Haversine(fat.Latitude, fat.Longitude, p.Location.Latitude, p.Location.Longitude); if (d < best) { best = d; bestP = p; } }
        return bestP;
    }

    private static HpPoint? ClosestHomepass(Coord fat, List<HpPoint> hps)
    {
        // Returns null when the line has no located homepasses.
        var best = double.PositiveInfinity; HpPoint? bestP = null;
        foreach (var h in hps) { var d = Geodesy.Haversine(fat.Latitude, fat.Longitude, h.Location!.Latitude, h.Location.Longitude); if (d < best) { best = d; bestP = h; } }
        return bestP;
    }

    private static string Description(XElement pm) => pm.Elements().FirstOrDefault(c => c.Name.LocalName == "description")?.Value.Trim() ?? "";

    /// <summary>The FDT placemark of a group, from the "FDT" folder: first a placemark whose name carries the group's<br />
    /// number ("-n.", "-n" at the end or "FDT n"), then one in the MTI "-Dn" form with that number, then the n-th<br />
    /// placemark; each only when it has coordinates, else (id, null, "").</summary>
    private static (string Id, Coord? Location, string Description) FdtPlacemark(XElement doc, string groupId)
    {
        // The first digit run of the group id is the number sought, e.g. "FDT1-2" gives "1"; with
        // no digits no lookup is made.
        var num = Regex.Match(groupId, @"(\d+)");
        if (!num.Success) return (groupId, null, "");
        var n = num.Groups[1].Value;
        // Only the first folder named exactly "FDT", found at any depth, is searched.
        var folder = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Folder" && Name(e) == "FDT");
        if (folder != null)
        {
            var fdts = Placemarks(folder).ToList();
            foreach (var pm in fdts)
            {
                if (!HasName(pm)) continue;
                var pmName = Name(pm).Trim();
                // Patterns are tried in order; a number match without coordinates stops this
                // placemark's pattern loop and moves to the next placemark.
                foreach (var pat in new[] { @"-(\d+)\.", @"-(\d+)$", @"FDT[\s-]*(\d+)" })
                {
                    var m = Regex.Match(pmName, pat, RegexOptions.IgnoreCase);
                    // Numbers are compared as strings here, so "-03." does not match group 3; the
                    // MTI pass below compares integers.
                    if (m.Success && m.Groups[1].Value == n) { if (PointOf(pm) is { } loc) return (pmName, loc, Description(pm)); break; }
                }
            }
            foreach (var pm in fdts) // fall back to the MTI form
            {
                if (!HasName(pm)) continue;
                var pmName = Name(pm).Trim();
                var fm = MtiFdt().Match(pmName);
                // E.g. "X-D03" matches group "FDT3" because both sides parse to 3.
                if (fm.Success && int.Parse(fm.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) == int.Parse(n, System.Globalization.CultureInfo.InvariantCulture) && PointOf(pm) is { } loc) return (pmName, loc, Description(pm));
            }
            // Positional fallback: group 3 takes the third placemark; group 0 gives index -1 and
            // is skipped.
            var i = int.TryParse(n, out var gn) ? gn - 1 : 0;
            if (i >= 0 && i < fdts.Count) { var pm = fdts[i]; var nm = HasName(pm) ? Name(pm).Trim() : groupId; if (PointOf(pm) is { } loc) return (nm, loc, Description(pm)); }
        }
        // No folder, no match or no coordinates leaves the FDT with the group id, no location and
        // no description.
        return (groupId, null, "");
    }
}
