/*
 * Assigns cable IDs from drawing geometry. Generate gives each drop cable an ID made from the
 * nearest feeder pole's key (taken from FeederPoles), the capacity read from the cable's layer,
 * and the pending mark, which IsPending later recognises. SubFeederCables maps sub-feeder cable
 * handles to FDT names by how close the cable ends are.
 */
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
namespace JalteRo.Core.Export;

/// <summary>SF Drop Cable / SF Sub Feeder Cable の管ID</summary>
public static class SfCableIds
{
    /// <summary>未定の印。この接尾辞で未確定のものを判定する</summary>
    public const string Unknown = "C??";

    /// <summary>ケーブルの端をFDTに当てる最大距離 [m]</summary>
    public const double EndAtFdt = 10;

    /// <summary>
    /// Every ID built by Generate ends in "-C??", so this returns true for all of them until the
    /// mark is replaced.
    /// </summary>
    public static bool IsPending(string id) => id.EndsWith(Unknown, System.StringComparison.Ordinal);

    /// <summary>SF Sub Feeder Cable管IDをFDTへ：端が<see cref="EndAtFdt"/>以内にあるケーブルを近い順に一本ずつFDTに当てる。当たらなかったFDTには、残りのケーブルのうち一番近いものを当てる</summary>
    public static Dictionary<string, string> SubFeederCables(IEnumerable<(string Fdt, XY Point)> fdts, IReadOnlyCollection<PolylineData> cables)
    {
        var fdtList = fdts.ToList();
        // Cables with fewer than two vertices are ignored here and in the fallback below.
        var usable = cables.Where(c => c.Vertices.Count > 1).ToList();
        var result = new Dictionary<string, string>();
        var done = new HashSet<int>();
        // Pairs every FDT with every cable, scored by the nearer cable end, and drops pairs beyond
        // EndAtFdt. Nearest pairs are taken first, so each FDT and each cable is used at most
        // once.
        foreach (var (f, c) in fdtList.SelectMany((_, f) => usable.Select(c => (f, c)))
            .Select(a => (a.f, a.c, d: Math.Min(Planar.Distance(a.c.Vertices[0], fdtList[a.f].Point), Planar.Distance(a.c.Vertices[^1], fdtList[a.f].Point))))
            .Where(a => a.d <= EndAtFdt).OrderBy(a => a.d).Select(a => (a.f, a.c)).ToList())
            if (!done.Contains(f) && !result.ContainsKey(c.Handle)) { result[c.Handle] = fdtList[f].Fdt; done.Add(f); }
        // An unmatched FDT takes the free cable with the nearest vertex, with no distance limit.
        // Input order decides conflicts, and the FDT gets nothing once no cables are left.
        for (var f = 0; f < fdtList.Count; f++)
            if (!done.Contains(f) && usable.Where(c => !result.ContainsKey(c.Handle)).MinBy(c => c.Vertices.Min(v => Planar.Distance(v, fdtList[f].Point))) is { } ch)
                result[ch.Handle] = fdtList[f].Fdt;
        return result;
    }

    /// <summary>フィーダの電柱：キー（先頭3要素を大文字で）、番号、座標</summary>
    public static List<(string FeederKey, int PoleNo, XY Point)> FeederPoles(DrawingData data)
        => data.Poles.Where(p => IdParser.GetMtiPoleKind(p.Text) == MtiPoleKind.Feeder)
            .Select(p => { var parts = IdParser.MtiSplit(p.Text); return (string.Join("-", parts.Take(3)).ToUpperInvariant(), IdParser.ParsePoleSequence(p.Text, IdScheme.Mti), p.Point); }).ToList();

    /// <summary>SF Drop Cableの管ID：一番近いフィーダのキーと層の芯数から作り、末尾は未定の印</summary>
    public static Dictionary<string, string> Generate(DrawingData data)
    {
        var feeders = FeederPoles(data);
        var result = new Dictionary<string, string>();
        // With no feeder poles, no IDs are produced even when cables exist.
        if (feeders.Count == 0) return result;
        foreach (var c in data.Cables)
        {
            var num = SfAssembler.CableCapacityFromLayer(c.Layer);
            if (num.Length == 0 || c.Vertices.Count == 0) continue;
            // Distance is measured to the nearest vertex, not to a segment. On ties, the earlier
            // pole in the list wins.
            var f = feeders.OrderBy(f => c.Vertices.Min(v => Planar.Distance(v, f.Point))).First();
            // For example, key AB-1-2 and capacity 24C give AB-1-2-24-C??; TrimEnd strips every
            // trailing C.
            result[c.Handle] = f.FeederKey + "-" + num.TrimEnd('C') + "-C??";
        }
        return result;
    }
}
