/*
 * Runs export-time checks on drawing geometry and FAT numbering and turns each finding into an
 * ExportWarning. Each warning carries a message, a location and a list of entity handles that
 * point back to the drawing. LonelyPoles and LooseCableEnds measure distances with Planar in
 * drawing units and are lazy iterators, so they do no work until a caller enumerates them.
 * FatNumber reads the numeric sequence from a FAT id, and FatStart uses it to check where one
 * line's numbering starts.
 */
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;

namespace JalteRo.Core.Export;

public static class ExportChecks
{
    public const double PoleReach = 5;
    public const double EndReach = 5;
    const double JointReach = 1;

    // A pole with no cable or sling within PoleReach is reported, with the distance
    // to the nearest one.
    public static IEnumerable<ExportWarning> LonelyPoles(
        IEnumerable<PoleText> poles, IEnumerable<PolylineData> lines)
    {
        // Flattens every polyline with at least two vertices into consecutive vertex pairs, so a
        // three-vertex line gives two segments.
        List<(XY A, XY B)> segs = [.. lines
            .Where(l => l.Vertices.Count > 1)
            .SelectMany(l => Enumerable.Range(0, l.Vertices.Count - 1)
                .Select(i => (l.Vertices[i], l.Vertices[i + 1])))];
        // With no segments, no pole is reported at all, not even a pole standing far from
        // everything.
        if (segs.Count == 0)
            yield break;
        foreach (PoleText p in poles)
        {
            if (segs.Any(s => Planar.DistanceToSegment(p.Point, s.A, s.B) <= PoleReach))
                continue;
            // Runs only for a pole outside reach, so the nearest distance is always above
            // PoleReach.
            double nearest = segs.Min(s => Planar.DistanceToSegment(p.Point, s.A, s.B));
            yield return new ExportWarning(WarningKind.Warning,
                $"Pole {Label(p)} stands alone - no cable or sling within {Fmt(PoleReach)} m " +
                $"(nearest {Fmt(nearest)} m)", p.Point, Handles: Handles(p.Handle));
        }
    }

    // A cable end that touches neither a FAT block nor another cable is reported,
    // naming the nearest pole within EndReach when there is one.
    public static IEnumerable<ExportWarning> LooseCableEnds(
        IReadOnlyList<PolylineData> cables, IEnumerable<XY> blocks, IReadOnlyList<PoleText> poles)
    {
        List<XY> at = [.. blocks];
        foreach (PolylineData c in cables.Where(c => c.Vertices.Count > 1))
        {
            // Both ends are checked separately, so a cable loose at both ends gives two warnings.
            XY[] ends = [c.Vertices[0], c.Vertices[^1]];
            foreach (XY end in ends)
            {
                // An end is accepted if a block lies within EndReach or the end touches any other
                // cable within JointReach. ReferenceEquals keeps the cable from matching its own
                // vertices.
                if (at.Any(b => Planar.Distance(b, end) <= EndReach)
                    || cables.Any(o => !ReferenceEquals(o, c) && OnLine(end, o.Vertices, JointReach)))
                    continue;
                // Among the poles within EndReach, picks the closest to the end; it is null when
                // none is in range.
                PoleText? nearby = poles.Where(p => Planar.Distance(p.Point, end) <= EndReach)
                    .MinBy(p => Planar.Distance(p.Point, end));
                yield return new ExportWarning(WarningKind.Warning, nearby is not null
                    ? $"Cable end at pole {nearby.Text} - no FAT there (cable on layer {c.Layer}): " +
                      "end the cable at its last FAT or add the FAT"
                    : $"Cable end at no FAT or pole (cable on layer {c.Layer}): " +
                      "end the cable at its last FAT", end, Handles: Handles(c.Handle, nearby?.Handle));
            }
        }
    }

    // 0 when the id's sequence can't be parsed as a number.
    public static int FatNumber(string fatId, IdScheme scheme)
    {
        FatIdParts p = IdParser.ParseFatId(fatId, scheme);
        // NumberStyles.None accepts digits only, with no sign or spaces, so "07" gives 7. An
        // empty, signed or overflowing sequence gives 0.
        return int.TryParse(p.Sequence, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0;
    }

    // FATs are numbered from 01 per FDT line; a line whose lowest number isn't 1 is reported.
    public static ExportWarning? FatStart(string fdtKey, string line, IReadOnlyList<FatBlock> fats, IdScheme scheme)
    {
        // FATs whose number comes out as 0 are left out, so a line with no parsable ids gives no
        // warning.
        List<(FatBlock F, int N)> numbered = [.. fats.Select(f => (F: f, N: FatNumber(f.Id, scheme))).Where(x => x.N > 0)];
        if (numbered.Count == 0)
            return null;
        // Example: numbers 3, 4 and 5 give min 3, and the warning names that FAT. On a tie, MinBy
        // keeps the first.
        var min = numbered.MinBy(x => x.N);
        if (min.N == 1) return null;
        return new ExportWarning(WarningKind.Warning,
            $"{fdtKey} LINE {line} - FAT numbering starts at {min.F.Id}, should start at 01",
            min.F.Point, Handles: Handles(min.F.Handle));
    }

    /// <summary>
    /// A polyline with fewer than two vertices has no segment, so it never counts as touched.
    /// </summary>
    static bool OnLine(XY p, List<XY> v, double reach)
    {
        for (int i = 0; i + 1 < v.Count; i++)
            if (Planar.DistanceToSegment(p, v[i], v[i + 1]) <= reach)
                return true;
        return false;
    }

    // The pole's ID, or "(no ID)" when untagged.
    static string Label(PoleText p) => p.Text.Trim() is { Length: > 0 } t ? t : "(no ID)";

    /// <summary>
    /// Rounds to one decimal place and drops a trailing ".0": 5 becomes "5" and 12.34 becomes
    /// "12.3".
    /// </summary>
    static string Fmt(double d) => d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    static List<string>? Handles(params string?[] handles)
    {
        // Drops null and empty handles and duplicates, and returns null instead of an empty list.
        List<string> clean = [.. handles.Where(h => !string.IsNullOrEmpty(h)).Distinct()];
        return clean.Count > 0 ? clean : null;
    }
}
