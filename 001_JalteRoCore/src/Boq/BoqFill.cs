using System.Globalization;
using System.IO.Compression;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Kml;
using JalteRo.Core.Summary;

namespace JalteRo.Core.Boq;

/// <summary>One cell to write into the BOQ workbook: a number, a text, or a formula.</summary>
public sealed record BoqCell(string Sheet, string Address, double? Number = null, string? Text = null, string? Formula = null);

/// <summary>One fill call: template BOQ, output path, the cells, the cells to round up, the
/// extra FDT column counts for the Ds / Sf sheets, and the text substitutions.</summary>
public sealed class BoqFillRequest
{
    public string Template { get; set; } = "";
    public string Output { get; set; } = "";
    public List<BoqCell> Cells { get; set; } = new();
    /// <summary>Cells to round up to a whole number.</summary>
    public List<string> RoundUp { get; set; } = new();
    /// <summary>Extra FDT column counts for the Ds / Sf sheets.</summary>
    public int FdtColumns { get; set; }
    public int SfFdtColumns { get; set; }
    public Dictionary<string, string> Replace { get; set; } = new();
}

// ---------------- Ds BOQ bundle ----------------

/// <summary>One segment row in an FDT block.</summary>
public sealed class BoqLine
{
    public string Letter { get; init; } = "";
    public string Type { get; init; } = "";
    public int Fats { get; init; }
    public double Route { get; init; }
    /// <summary>the rounded cable length</summary>
    public double Length { get; init; }
}

/// <summary>One FDT block: the FDT with its segment rows beneath it.</summary>
public sealed class BoqFdt
{
    public int Num { get; init; }
    public string Id { get; init; } = "";
    /// <summary>rounded sling length</summary>
    public double Sling { get; init; }
    /// <summary>"24F-T" / "24F-BL" …: the FDT type for the FAT total</summary>
    public string Capacity { get; init; } = "";
    public int Homepass { get; init; }
    public List<BoqLine> Lines { get; } = new();

    /// <summary>the child FAT total: the sum of the segment FAT counts</summary>
    public int Fats => Lines.Sum(l => l.Fats);

    /// <summary>pole key -> count</summary>
    public Dictionary<string, int> Poles { get; } = new();
}

/// <summary>The complete Ds BOQ bundle: one block per FDT with its lines.</summary>
public sealed class DsBoq
{
    public double SlackPerUnit { get; init; } = 20;
    public double TolerancePercent { get; init; } = 5;
    public string OltName { get; init; } = "";
    public string Cluster { get; init; } = "";
    public List<BoqFdt> Fdts { get; } = new();
}

// ---------------- Sf BOQ bundle ----------------

/// <summary>One cable group: a core count with its summed route, slacks and length.</summary>
public sealed class SfCable
{
    public int Cores { get; init; }
    public double Route { get; set; }
    public int Slacks { get; set; }
    public double Length { get; set; }
}

/// <summary>The Ds Dataline row for one FDT: its FAT and Homepass counts.</summary>
public sealed record DsFdtCount(string FdtId, int Fats, int Homepass);

/// <summary>The slice of an Sf BOQ that belongs to one FDT.</summary>
public sealed class SfFdtPart
{
    public string FdtId { get; init; } = "";
    public List<SfCable> Cables { get; } = new();
    /// <summary>closure capacity (48, 24...) -> count</summary>
    public Dictionary<int, int> Closures { get; } = new();
    /// <summary>pole key -> count</summary>
    public Dictionary<string, int> Poles { get; } = new();
}

/// <summary>The Sf BOQ bundle: cable groups, closures and poles for the whole cluster, the
/// Ds Dataline rows, and the per-FDT slices.</summary>
public sealed class SfBoq
{
    public double SlackPerUnit { get; init; } = 20;
    public double TolerancePercent { get; init; } = 5;
    public string OltName { get; init; } = "";
    public string Cluster { get; init; } = "";
    public List<SfCable> Cables { get; } = new();
    public Dictionary<int, int> Closures { get; } = new();
    public Dictionary<string, int> Poles { get; } = new();
    /// <summary>the Ds Dataline rows: FDT id / FAT count / Homepass count</summary>
    public List<DsFdtCount> Ds { get; } = new();
    /// <summary>the slice for every FDT when the cluster has two or more FDTs</summary>
    public List<SfFdtPart> Parts { get; } = new();
}

/// <summary>The pure quantity engine shared by the Ds and Sf BOQs: every number the BOQ
/// sheets need, aggregated straight from the model's entities.
/// </summary>
public static class BoqQuantities
{
    // Ds BOQ: the FDT info block plus the segment list.
    // The Route column is the pre-assigned cable length minus slack:
    // round(cable / (1 + tolerance%) - (1 + fats) x slack-length).

    /// <summary>Pure BOQ quantities: every number the Ds BOQ sheet needs, aggregated
    /// straight from the model.</summary>
    public static DsBoq Ds(ExportModel model, Preset preset, Func<ExportEntity, double> lengthOf,
        PreAbdValues pre, string oltName, string cluster)
    {
        var qty = JalteRo.Core.Summary.Quantities.From(model, preset, lengthOf);
        var boq = new DsBoq
        {
            OltName = oltName, Cluster = cluster,
            SlackPerUnit = preset.SlackLengthPerUnit, TolerancePercent = preset.TolerancePercentage,
        };
        foreach (var f in qty.Fdts)
        {
            var blk = new BoqFdt
            {
                Num = f.Num, Id = f.Id,
                Sling = Math.Round(pre.Sling(f)),
                Capacity = pre.FdtType(f.Num, preset.CapacityFor(f.Lines.Sum(l => l.Fats))),
                Homepass = model.Entities.Count(e => e.Type == "HOMEPASS_TEXT"
                            && e.FdtNum == f.Num && e.FatId.Length > 0),
            };
            foreach (var line in f.Lines)
            {
                blk.Lines.Add(new BoqLine
                {
                    Letter = line.Letter,
                    Type = pre.Type(line),
                    Fats = line.Fats,
                    Route = Route(line, preset, pre),
                    Length = Math.Round(pre.Length(line)),
                });
            }
            // The pole counts are copied so the block keeps its own dictionary.
            foreach (var (k, v) in f.Poles)
                blk.Poles[k] = v;
            boq.Fdts.Add(blk);
        }
        return boq;
    }

    /// <summary>The ROUTE of a line: its length minus its slack. The pre-assigned cable is
    /// divided by (1 + tolerance) and (1 + fats) slack lengths come off.</summary>
    public static double Route(LineQuantity line, Preset preset, PreAbdValues pre)
    {
        // Falls back to the measured route when pre-assigned values are off or the line has no
        // cable length keyed to it.
        if (!pre.On || !pre.CableLengths.TryGetValue(line.Key, out var cable))
            return Math.Round(line.Route);    // no pre-assigned length: the plain rounded route
        // Strips the tolerance and then the slack loops. Example: cable 1050 with 5% tolerance
        // gives 1000; with 3 FATs and 20 m slack, 1000 - 4 x 20 = 920. The extra one slack beyond
        // the FAT count is part of the rule.
        var route = cable / (1 + preset.TolerancePercentage / 100.0)
                    - (1 + line.Fats) * preset.SlackLengthPerUnit;
        // A short pre-assigned cable can give a negative route after the slacks come off, so the
        // result is floored at zero.
        return Math.Max(0, Math.Round(route));
    }

    // Sf BOQ: the cluster totals plus the per-FDT slices, one pass over the model. Cable
    // routes come through a delegate; the lengths add the slacks lying on each cable.

    /// <summary>Pure BOQ quantities: every number the Sf sheet needs plus the Ds FDT rows and
    /// the per-FDT slices.</summary>
    public static SfBoq Sf(ExportModel model, Preset preset, Func<ExportEntity, double> lengthOf,
        IEnumerable<DsFdtCount> ds, string oltName, string cluster)
    {
        var boq = new SfBoq
        {
            OltName = oltName, Cluster = cluster,
            SlackPerUnit = preset.SlackLengthPerUnit, TolerancePercent = preset.TolerancePercentage,
        };
        var slackPts = model.Entities.Where(e => e.Type == "SLACK" && e.LonLat.HasValue)
            .Select(e => e.LonLat!.Value).ToList();
        var fdts = FdtIds(model);
        // With fewer than two FDTs the parts map stays empty. Every later TryGetValue and PartOf
        // then finds nothing, and Parts ends up empty.
        var parts = fdts.Count < 2
            ? new Dictionary<string, SfFdtPart>(StringComparer.OrdinalIgnoreCase)
            : fdts.OrderBy(i => i, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(i => i, i => new SfFdtPart { FdtId = i }, StringComparer.OrdinalIgnoreCase);

        var cables = model.Entities.Where(e => e.Type == "CABLE").ToList();
        foreach (var e in cables)
        {
            var cores = JalteRo.Core.Summary.DesignSummary.CoresOf(e.Layer);
            // The route is rounded per cable before summing, so group totals are sums of whole
            // numbers.
            var route = Math.Round(lengthOf(e));
            // Slacks are matched by WGS84 position against every SLACK entity with a position, not
            // by FDT.
            var slacks = KmlPostProcessor.SlacksOnCable(e.VerticesWgs84, slackPts);
            var length = BoqLayout.KmzLength(route, slacks, boq.SlackPerUnit, boq.TolerancePercent);
            AddCable(boq.Cables, cores, route, slacks, length);
            // A cable whose FdtId names no labelled FDT still counts in the cluster totals but
            // goes into no slice. The lookup ignores case, matching FdtIds.
            if (parts.TryGetValue(e.FdtId, out var p))
                AddCable(p.Cables, cores, route, slacks, length);
        }

        foreach (var e in model.Entities.Where(e => e.Type == "JC"))
        {
            // A capacity with no leading digits lands under key 0.
            var code = CoresOf(e.Capacity);
            boq.Closures[code] = boq.Closures.GetValueOrDefault(code) + 1;
            // The closure goes to the slice of the nearest cable by planar distance. An entity
            // with no point, or with no cable that has vertices, counts only in the cluster total.
            if (PartOf(e, cables, parts) is { } p)
                p.Closures[code] = p.Closures.GetValueOrDefault(code) + 1;
        }

        foreach (var e in model.Entities.Where(e => e.Type == "POLE"))
        {
            // Poles are grouped by the summary's pole key, so the cluster and the slices use the
            // same keys as the Ds sheet.
            var key = DesignSummary.PoleKey(e);
            boq.Poles[key] = boq.Poles.GetValueOrDefault(key) + 1;
            if (PartOf(e, cables, parts) is { } p)
                p.Poles[key] = p.Poles.GetValueOrDefault(key) + 1;
        }

        boq.Ds.AddRange(ds);
        // The parts are added in the order they were built, which is id order ignoring case, not
        // model order.
        boq.Parts.AddRange(parts.Values);
        return boq;
    }

    private static void AddCable(List<SfCable> list, int cores, double route, int slacks, double length)
    {
        // There is at most one group per core count. The first cable of a count creates it, and
        // later cables of that count add to it.
        var c = list.FirstOrDefault(x => x.Cores == cores);
        if (c == null)
            list.Add(c = new SfCable { Cores = cores });
        c.Route += route;
        c.Slacks += slacks;
        c.Length += length;
    }

    /// <summary>Distance from a point to a polyline (planar).</summary>
    private static double DistanceTo(XY p, IReadOnlyList<XY> v)
    {
        // A single-vertex polyline is treated as a point. An empty list returns positive infinity,
        // so callers skip cables with no vertices.
        if (v.Count == 1)
            return Planar.Distance(p, v[0]);
        var best = double.PositiveInfinity;
        for (var k = 0; k + 1 < v.Count; k++)
            best = Math.Min(best, Planar.DistanceToSegment(p, v[k], v[k + 1]));
        return best;
    }

    /// <summary>the leading integer of a closure capacity</summary>
    private static int CoresOf(string capacity)
    {
        // Only the digits before the first non-digit count, so "48F" gives 48. NumberStyles.None
        // rejects signs and spaces, and overflow gives 0.
        var digits = new string(capacity.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>The FDT ids of the cluster, in the model's order: the unique FDT labels,
    /// trimmed.</summary>
    public static List<string> FdtIds(ExportModel model) => model.Entities
        .Where(e => e.Type == "FDT" && e.Text.Trim().Length > 0)
        .Select(e => e.Text.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>The FDT part a closure / pole belongs to: the part of the nearest cable.
    /// Null when there are no parts or the entity has no point.</summary>
    private static SfFdtPart? PartOf(ExportEntity e, List<ExportEntity> cables,
        Dictionary<string, SfFdtPart> parts)
    {
        if (parts.Count == 0)
            return null;
        if (e.Point is { } point)
        {
            // Cables with no vertices are excluded before MinBy, so MinBy returns null only when
            // no cable has vertices.
            var near = cables.Where(c => c.Vertices.Count > 0)
                .MinBy(c => DistanceTo(point, c.Vertices));
            if (near != null)
                return parts.GetValueOrDefault(near.FdtId);
        }
        return null;
    }
}

/// <summary>A Ds KMZ found for the cluster: its path, when it was written, and its FDT rows.</summary>
public sealed record DsKmzMatch(string Path, DateTime Written, List<DsFdtCount> Fdts);
