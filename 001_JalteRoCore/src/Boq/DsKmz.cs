using System.Globalization;
using JalteRo.Core.KmzImport;
using JalteRo.Core.Polyfills;

namespace JalteRo.Core.Boq;

/// <summary>
/// Reads a map export's folder tree into per-FDT access point and home-pass cover counts, and picks
/// the export that best covers a route.
/// </summary>
public static class DsKmz
{
    static readonly System.Text.RegularExpressions.Regex LineFolder = new(
        @"^LINE\s+([A-Z]+)\s*-\s*FDT\s*(\d+)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Counts are summed per FDT id, so several LINE folders resolving to the same FDT add
    /// together.
    /// </summary>
    public static List<DsFdtCount> Counts(KmlFolder root)
    {
        // FDT ids keep first-seen order with case-insensitive duplicates and blank names dropped;
        // that order drives the ordinal fallback and the output order.
        var fdtIds = root.All().Where(f => f.Name.Equals("FDT", StringComparison.OrdinalIgnoreCase))
            .SelectMany(f => f.Placemarks).Select(p => p.Name.Trim()).Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var fats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var hp = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in root.All())
        {
            // Only folders named like "LINE A - FDT 2" are counted; other folders are skipped even
            // when they hold FAT folders.
            var m = LineFolder.Match(c.Name.Trim());
            if (!m.Success) continue;
            var fatNames = c.Folders.Where(f => f.Name.Equals("FAT", StringComparison.OrdinalIgnoreCase))
                .SelectMany(f => f.Placemarks).Select(p => p.Name.Trim()).ToList();
            // The FDT number is only regex digits, so parsing it cannot fail on format, though a
            // very long digit run would overflow.
            int n = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // Derived id first: the FDT whose id prefixes one of the line's FAT names.
            var key = fdtIds.FirstOrDefault(i => fatNames.Any(n => n.StartsWith(i + ".", StringComparison.OrdinalIgnoreCase)))
                // Ordinal fallback: the n-th FDT, else "FDT {n}".
                ?? (n >= 1 && n <= fdtIds.Count ? fdtIds[n - 1] : $"FDT {n}");
            // A line with no FAT placemarks still gets a key here, with a zero count.
            fats[key] = fats.GetValueOrDefault(key) + fatNames.Count;
            // Home-pass covers count placemarks at every depth under each HP COVER folder, not
            // just its direct children.
            hp[key] = hp.GetValueOrDefault(key) + c.Folders.Where(f => f.Name.Equals("HP COVER", StringComparison.OrdinalIgnoreCase))
                .Sum(f => f.All().Sum(x => x.Placemarks.Count));
        }
        // Known FDT ids come first in their found order, then fallback keys such as "FDT 5"; ids
        // that no line resolved to are left out.
        return fdtIds.Concat(fats.Keys.Where(k => !fdtIds.Contains(k, StringComparer.OrdinalIgnoreCase)))
            .Where(fats.ContainsKey)
            .Select(i => new DsFdtCount(i, fats[i], hp.GetValueOrDefault(i))).ToList();
    }

    // Beside the drawing, one level up, then the other folders beside the drawing's own
    // (an ABD export next to the DWG folder).
    public static List<string> SearchFolders(string drawingPath)
    {
        var list = new List<string>();
        var own = Path.GetDirectoryName(Path.GetFullPath(drawingPath));
        if (own == null) return list;
        list.Add(own);
        var up = Path.GetDirectoryName(own);
        if (up == null) return list;
        list.Add(up);
        try
        {
            // The drawing's own folder is excluded here because it is already first in the list.
            list.AddRange(Directory.GetDirectories(up)
                .Where(d => !string.Equals(d, own, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return list;
    }

    // The export matching the most FDTs; a coverage tie prefers the more recent export, so the
    // ABD drop beats anything older still sitting beside the drawing.
    public static DsKmzMatch? Find(string drawingPath, IReadOnlyCollection<string> fdtIds, Action<string>? log = null)
    {
        // With no ids to match nothing can win, so no folder is scanned.
        if (fdtIds.Count == 0) return null;
        DsKmzMatch? best = null;
        foreach (var folder in SearchFolders(drawingPath))
        {
            string[] kmzs;
            try { kmzs = Directory.GetFiles(folder, "*.kmz"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var kmz in kmzs)
            {
                List<DsFdtCount> counts;
                try { counts = Counts(KmlReader.Load(kmz)); }
                catch (Exception e) when (e is IOException or InvalidDataException or System.Xml.XmlException or UnauthorizedAccessException)
                {
                    log?.Invoke("Skipped " + Path.GetFileName(kmz) + ": " + e.Message);
                    continue;
                }
                // Only FDTs with at least one FAT count toward coverage; an FDT present with zero
                // FATs does not.
                var matched = counts.Where(c => c.Fats > 0 && fdtIds.Contains(c.FdtId, StringComparer.OrdinalIgnoreCase)).ToList();
                if (matched.Count == 0) continue;
                var candidate = new DsKmzMatch(kmz, File.GetLastWriteTime(kmz), matched);
                // Example: an export matching 3 FDTs beats one matching 2 whatever their dates;
                // two exports matching 3 each go to the later write time.
                if (best == null || matched.Count > best.Fdts.Count
                    || (matched.Count == best.Fdts.Count) && candidate.Written > best.Written)
                    best = candidate;
            }
        }
        if (best != null)
        {
            var order = fdtIds.ToList();
            // Matched rows are put back into the caller's id order; the match list only holds ids
            // from that list, so every index is found.
            best.Fdts.Sort((a, b) => order.FindIndex(i => i.Equals(a.FdtId, StringComparison.OrdinalIgnoreCase))
                .CompareTo(order.FindIndex(i => i.Equals(b.FdtId, StringComparison.OrdinalIgnoreCase))));
        }
        return best;
    }
}

#if false
public sealed record DsFdtCount(string FdtId, int Fats, int HpCovers);

/// <summary>
/// The export that covers the most of a route's FDT ids; among equally covering exports the
/// more recent wins. <c>Fdts</c> select the route rows, in route order.
/// </summary>
public sealed record DsKmzMatch(string Path, DateTime Written, List<DsFdtCount> Fdts);
#endif
