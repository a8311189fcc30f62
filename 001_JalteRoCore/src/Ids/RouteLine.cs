using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using Polyfills;

namespace JalteRo.Core.Ids;

/// <summary>Hasil deteksi line rute trunk per FDT.</summary>
public sealed record RouteLineResult(string Letter, int Segment, int FatCount,
    IReadOnlyDictionary<string, int> HitsPerLine);

/// <summary>
/// Deteksi line TRUNK per FDT dari POSISI FAT-nya (beda dari <see cref="RouteCounter"/>
/// yang berbasis ID). Titik FAT dicocokkan dengan vertex route; line yang paling
/// banyak kena menang.
/// </summary>
public static class RouteLine
{
    /// <summary>Jarak maksimum FAT ke vertex route agar dihitung mengenai line tersebut
    /// (satuan planar).</summary>
    public const double FatTolerance = 5.0;

    /// <summary>Deteksi line untuk SATU skema ID: tiap FAT yang berada dalam toleransi
    /// dari vertex route menambah hit line hurufnya. Line terbanyak menang; seri →
    /// yang jaraknya paling dekat. Line yang bukan satu huruf (mis. "AA") dilewati.
    /// Tanpa hit sama sekali → null.</summary>
    public static RouteLineResult? FromFats(IReadOnlyList<XY> vertices,
        IEnumerable<(string fatId, XY point)> fats, IdScheme scheme, double tolerance = FatTolerance)
    {
        // Hit count per single-letter line; the letter with the most hits wins.
        var hits = new Dictionary<string, int>();
        var nearest = new Dictionary<string, double>();   // jarak terdekat per line, tie-break
        foreach (var (fatId, point) in fats)
        {
            // IdParser.ParseFatId interprets the FAT id under the given scheme, so the same id can
            // yield a different line under the other scheme.
            string raw = IdParser.ParseFatId(fatId, scheme).Line.ToUpperInvariant();  // A/B/C/AA
            // Only A..Z after upper-casing counts, so "AA" or an empty line is skipped and adds no
            // hit.
            if (raw.Length != 1 || raw[0] < 'A' || raw[0] > 'Z') continue;  // AA punya linenya sendiri
            // With no route vertices the distance is MaxValue, so no FAT can hit and the result is
            // null.
            double d = vertices.Count == 0 ? double.MaxValue
                : vertices.Min(v => Planar.Distance(point, v));
            // The tolerance is exclusive: a FAT at exactly 5.0 units does not count.
            if (d >= tolerance) continue;
            hits[raw] = hits.GetValueOrDefault(raw) + 1;
            // Keeps the closest FAT distance per line, used only to break ties in the hit count.
            nearest[raw] = Math.Min(nearest.GetValueOrDefault(raw, double.MaxValue), d);
        }
        if (hits.Count == 0) return null;
        // Line terbanyak menang; seri → yang jaraknya lebih dekat.
        string line = hits.Keys.OrderByDescending(l => hits[l])
            .ThenBy(l => nearest[l]).First();
        // The segment number is the letter's position in the alphabet, e.g. "C" gives 'C' - 'A' +
        // 1 = 3.
        return new RouteLineResult(line, line[0] - 'A' + 1, hits[line], hits);
    }

    /// <summary>Deteksi dengan skema yang diberikan; bila tidak ada hit, dicoba
    /// dengan skema lainnya.</summary>
    public static RouteLineResult? FromFatsAnyScheme(IReadOnlyList<XY> vertices,
        IReadOnlyList<(string fatId, XY point)> fats, IdScheme scheme,
        double tolerance = FatTolerance)
    {
        // The fallback runs only when the first scheme gives no hit; a weak result is never
        // compared with the other scheme.
        return FromFats(vertices, fats, scheme, tolerance) ?? FromFats(vertices, fats,
            scheme == IdScheme.Mti ? IdScheme.Std : IdScheme.Mti, tolerance);
    }
}
