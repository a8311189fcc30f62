/*
 * Assembles the DS export model from drawing data without writing any file. FAT blocks are grouped
 * under FDT blocks by the FDT number parsed from their IDs, then split into lines by the line
 * letter in each FAT ID. Cables then go to lines by FAT proximity, slings by cable proximity, and
 * poles by ID, FAT proximity, route proximity and sequence neighbours. Homepass polygons and texts
 * are tied to FATs through arrows and polygon containment. Run sets the order, since each stage
 * reads the lists filled by the one before, and every step reports problems into one shared
 * warning list that ends up in the model summary and the optional log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using Polyfills;

namespace JalteRo.Core.Export;

/// <summary>
/// DS (ODP) export assembly.
/// Resolves hierarchy: FDT → LINE → FAT → POLE; CABLE, SLING (→LINE),
/// HOMEPASS polygons/texts (by containment). Emits warnings; no file output here.
/// </summary>
public sealed class DsAssembler
{
    /// <summary>
    /// Upper limit on homepass texts per FAT, used by FillSummary with a strict greater-than: a FAT
    /// with 16 texts passes and one with 17 gets a HighHp warning.
    /// </summary>
    public const double MaxHpPerFat = 16;

    /// <summary>
    /// Set once per Assemble call. Every ID parse goes through it, and it switches on the MTI-only
    /// steps: the feeder-pole skip, the FDT ID format check, ID-driven pole lines and the
    /// cluster-wide gap check.
    /// </summary>
    private readonly IdScheme _scheme;
    /// <summary>
    /// Shared sink for every step's warnings. Run logs them, and FillSummary appends them to the
    /// summary after any HighHp warnings.
    /// </summary>
    private readonly List<ExportWarning> _warnings = new();

    /// <summary>
    /// Only Assemble constructs this, so each export starts with a fresh, empty warning list.
    /// </summary>
    private DsAssembler(IdScheme scheme) { _scheme = scheme; }

    /// <summary>
    /// Entry point. The optional log callback receives one line per collected warning; HighHp
    /// warnings go only into the summary and are not logged.
    /// </summary>
    public static ExportModel Assemble(DrawingData data, IdScheme scheme, string drawingName, Action<string>? log = null)
    {
        return new DsAssembler(scheme).Run(data, drawingName, log);
    }

    /// <summary>
    /// Every warning raised through here is Generic. The location and handles are optional, and the
    /// handles are cleaned by Handles.
    /// </summary>
    private void Warn(string message, XY? at = null, params string[] handles)
        => _warnings.Add(new ExportWarning(WarningKind.Generic, message, at, null, null, Handles(handles)));

    private static List<string>? Handles(IEnumerable<string?> handles)
    {
        // Drops null or empty handles and repeats. When nothing remains it returns null instead of
        // an empty list, so a warning without a usable handle carries no handle list.
        var list = handles.Where(h => !string.IsNullOrEmpty(h)).Cast<string>().Distinct().ToList();
        return list.Count > 0 ? list : null;
    }

    private ExportModel Run(DrawingData data, string drawingName, Action<string>? log)
    {
        var copies = DesignCopies.Detect(data.Fats);
        if (copies.HasValue)
        {
            // The copy warning is placed at the FAT with the smallest X.
            Warn(DesignCopies.Message(copies.Value, "FAT IDs"),
                data.Fats.MinBy(f => f.Point.X)?.Point);
        }

        // Both duplicate checks see the full input lists, so they also cover FATs without a
        // matching FDT and, under MTI, the feeder poles removed below.
        CheckDuplicateFatIds(data.Fats);
        CheckDuplicatePoleIds(data.Poles);

        // MTI: skip feeder poles (they're exported by the SF export).
        var poles = data.Poles;
        // From here on, poles is the list used for line assignment and the lonely-pole check; the
        // loose-cable-end check further down still receives data.Poles, feeder poles included.
        if (_scheme == IdScheme.Mti)
        {
            var feeder = poles.Where(p => IdParser.GetMtiPoleKind(p.Text) == MtiPoleKind.Feeder).ToList();
            if (feeder.Count > 0)
            {
                Warn($"Skipped {feeder.Count} feeder pole(s) (MTI ...-Fnn-...) - feeder poles are exported by the SF export");
                poles = poles.Except(feeder).ToList();
            }
        }

        // Returns groups sorted by FDT number with their flat FAT lists filled. Their Lines stay
        // empty until AssignCablesToLines builds them.
        var groups = AssignFatsToFdts(data.Fdts, data.Fats);

        // Order matters. This call also creates each FDT's LineGroups from the FAT IDs, sling
        // owners are found through the cables it assigns, and pole assignment uses both cable and
        // sling segments.
        AssignCablesToLines(groups, data.Cables);
        AssignSlingsToLines(groups, data.Slings);
        AssignPolesToLines(groups, poles);

        // Runs over all FATs, not just grouped ones, and keys results by FAT ID string, so blocks
        // sharing an ID share one entry.
        var fatHp = AssignHomepass(data.Fats, data.FatAreas, data.HomepassTexts, data.Arrows, Warn);

        CheckBoundaryAndHpCover(groups, fatHp);

        foreach (var g in groups)
            foreach (var l in g.Lines)
            {
                // Each line's FATs are passed in the order they were met in the input.
                var w = ExportChecks.FatStart(g.Key, l.Letter, l.Fats, _scheme);
                if (w is not null) _warnings.Add(w);
            }

        // Cable endpoints are checked against every FAT and FDT point and the unfiltered pole
        // list.
        _warnings.AddRange(ExportChecks.LooseCableEnds(
            data.Cables, data.Fats.Select(f => f.Point).Concat(data.Fdts.Select(f => f.Point)), data.Poles));
        _warnings.AddRange(ExportChecks.LonelyPoles(poles, data.Cables.Concat(data.Slings)));

        // Entities are emitted per FDT in group order: the FDT itself, then for each line its
        // FATs, poles, cables and slings. FATs dropped for lacking an FDT produce no FAT entity.
        var model = new ExportModel { Mode = ExportMode.DS };
        foreach (var g in groups)
        {
            model.Entities.Add(new ExportEntity { Type = "FDT", FdtNum = IdParser.ParseFdtNumber(g.Fdt.Id, _scheme),
                Layer = "FDT", Text = g.Fdt.ShownId, Point = g.Fdt.Point });
            foreach (var line in g.Lines)
            {
                var fdtNum = IdParser.ParseFdtNumber(g.Fdt.Id, _scheme);
                foreach (var fat in line.Fats)
                    model.Entities.Add(new ExportEntity { Type = "FAT", FdtNum = fdtNum, LineLetter = line.Letter,
                        FatId = fat.Id, Layer = "FAT", Text = fat.Id, Point = fat.Point, Handle = fat.Handle });
                foreach (var p in line.Poles)
                    model.Entities.Add(new ExportEntity { Type = "POLE", FdtNum = fdtNum, LineLetter = line.Letter,
                        Classification = p.Class ?? "", Layer = p.Layer, Text = p.Text, Point = p.Point, Handle = p.Handle });
                foreach (var c in line.Cables)
                    model.Entities.Add(new ExportEntity { Type = "CABLE", FdtNum = fdtNum, LineLetter = line.Letter,
                        Layer = c.Layer, Point = c.Vertices[0], GeometryType = "LINESTRING", Vertices = c.Vertices, Handle = c.Handle });
                foreach (var s in line.Slings)
                    model.Entities.Add(new ExportEntity { Type = "SLING", FdtNum = fdtNum, LineLetter = line.Letter,
                        Layer = s.Layer, Point = s.Vertices[0], GeometryType = "LINESTRING", Vertices = s.Vertices, Handle = s.Handle });
            }
        }
        // Homepass entities take their FDT number and line letter from re-parsing the FAT ID, not
        // from group membership. They are therefore emitted for every FAT ID that reached a FAT
        // AREA, including IDs whose FDT is absent.
        foreach (var (fatId, hpPolys, hpTexts) in fatHp)
        {
            var p = IdParser.ParseFatId(fatId, _scheme);
            int fdtNum = IdParser.ParseFdtNumber(p.Prefix, _scheme);
            // One entity per FAT AREA polygon.
            foreach (var hp in hpPolys)
                model.Entities.Add(new ExportEntity { Type = "HOMEPASS_POLYGON", FdtNum = fdtNum, LineLetter = p.Line, FatId = fatId,
                    Layer = "FAT AREA", Point = hp.Vertices[0], GeometryType = "POLYGON", Vertices = hp.Vertices });
            foreach (var t in hpTexts)
                model.Entities.Add(new ExportEntity { Type = "HOMEPASS_TEXT", FdtNum = fdtNum, LineLetter = p.Line, FatId = fatId,
                    Layer = "HOMEPASS", Text = t.Text, Point = t.Point });
        }

        // FillSummary reads the finished groups, so it must run after every assignment step.
        FillSummary(model.Summary, groups, fatHp, drawingName);
        foreach (var w in _warnings) log?.Invoke($"WARNING: {w.Message}");
        return model;
    }

    /// <summary>
    /// Everything one line letter of one FDT owns. Letter comes from the FAT IDs, and Poles is
    /// filled only at the end of AssignPolesToLines.
    /// </summary>
    private sealed class LineGroup
    {
        public string Letter = "";
        public readonly List<FatBlock> Fats = new();
        public readonly List<PolylineData> Cables = new();
        public readonly List<PoleText> Poles = new();
        public readonly List<PolylineData> Slings = new();
    }

    /// <summary>
    /// One FDT block with the FATs whose IDs parse to its number. Key is "FDT" plus Number (FDT 7
    /// gives "FDT7") and is what FdtNumber parses back. Line returns null for a letter not yet
    /// created.
    /// </summary>
    private sealed class FdtGroup
    {
        public int Number;
        public string Key = "";
        public FdtBlock Fdt = null!;
        public readonly List<FatBlock> Fats = new();
        public readonly List<LineGroup> Lines = new();
        public LineGroup? Line(string letter) => Lines.FirstOrDefault(l => l.Letter == letter);
    }

    /// <summary>
    /// Builds one group per FDT block, even when two blocks share a number. FATs are then looked up
    /// by key with FirstOrDefault, so with duplicates all of them go to the first block of that
    /// number; the later group stays empty but is still exported.
    /// </summary>
    private List<FdtGroup> AssignFatsToFdts(List<FdtBlock> fdts, List<FatBlock> fats)
    {
        var groups = new List<FdtGroup>();
        foreach (var fdt in fdts)
        {
            if (_scheme == IdScheme.Mti && !IdParser.IsMtiFdtId(fdt.Id))
                Warn($"FDT ID \"{fdt.ShownId}\" is not in the MTI format (like \"SIT-KAP-D02\") - fix the FDT block's ID; until then its FATs and poles can't be matched to it by ID", fdt.Point);
            int n = IdParser.ParseFdtNumber(fdt.Id, _scheme);
            // Invariant culture keeps the key as plain digits, which FdtNumber relies on.
            string key = "FDT" + n.ToString(CultureInfo.InvariantCulture);
            var g = groups.FirstOrDefault(g => g.Key == key);
            if (g is not null)
            {
                if (g.Fdt.Id == fdt.Id)
                    Warn($"Duplicate FDT ID \"{fdt.ShownId}\" on two FDT blocks - copied block or two copies of the design selected?",
                        fdt.Point, g.Fdt.Handle, fdt.Handle);
                else
                    Warn($"FDT IDs \"{g.Fdt.ShownId}\" and \"{fdt.ShownId}\" both read as {key} under the {SchemeName} ID convention - wrong convention chosen? Their FATs are all put under the first one",
                        fdt.Point, g.Fdt.Handle, fdt.Handle);
            }
            groups.Add(new FdtGroup { Key = key, Number = n, Fdt = fdt });
        }
        foreach (var fat in fats)
        {
            var p = IdParser.ParseFatId(fat.Id, _scheme);
            // The FDT number comes from the prefix of the FAT ID, not from any position. A FAT
            // whose number matches no block is warned about and left out of all groups.
            string key = "FDT" + IdParser.ParseFdtNumber(p.Prefix, _scheme).ToString(CultureInfo.InvariantCulture);
            var g = groups.FirstOrDefault(x => x.Key == key);
            if (g is not null)
                g.Fats.Add(fat);
            else
                Warn($"FAT {fat.Id} belongs to {key}, but there is no such FDT in the selection - not exported", fat.Point, fat.Handle);
        }
        // OrderBy is stable, so groups with the same number keep input order and the one holding
        // the FATs stays first.
        return groups.OrderBy(g => g.Number).ToList();
    }

    private string SchemeName => _scheme == IdScheme.Mti ? "MTI" : "STD";

    /// <summary>
    /// Does two jobs. First it splits each FDT's FATs into LineGroups by the line letter in their
    /// ID, creating lines in first-seen order. Then it gives each cable to exactly one line, or
    /// drops it with a warning.
    /// </summary>
    private void AssignCablesToLines(List<FdtGroup> groups, List<PolylineData> cables)
    {
        foreach (var g in groups)
            foreach (var fat in g.Fats)
            {
                var p = IdParser.ParseFatId(fat.Id, _scheme);
                var line = g.Line(p.Line);
                if (line is null)
                {
                    line = new LineGroup { Letter = p.Line };
                    g.Lines.Add(line);
                }
                line.Fats.Add(fat);
            }

        // Cables: best match = most FATs within 5 of a vertex; tie-break by closest.
        const double Tolerance = 5;
        // Example: a cable has vertices within 5 of two line A FATs (closest 1.0) and of two line
        // B FATs (closest 0.5). Both lines count 2, so the smaller distance wins and the cable
        // goes to line B. A full tie keeps the line met first in group order.
        foreach (var cable in cables)
        {
            LineGroup? best = null;
            int bestMatch = 0; double bestDist = 1e10;
            foreach (var g in groups)
                foreach (var line in g.Lines)
                {
                    int matchCount = 0; double minDist = 1e10;
                    foreach (var fat in line.Fats)
                    {
                        // Only vertices count, not segment interiors: a cable passing a FAT
                        // mid-segment with no vertex within 5 does not match it. A FAT counts once
                        // however many vertices are near it.
                        bool matched = cable.Vertices.Any(v => Planar.Distance(fat.Point, v) < Tolerance);
                        if (matched)
                        {
                            matchCount++;
                            foreach (var v in cable.Vertices)
                            {
                                double d = Planar.Distance(fat.Point, v);
                                if (d < Tolerance && d < minDist) minDist = d;
                            }
                        }
                    }
                    // Requiring at least one match keeps a line with no nearby FAT from winning
                    // through the 1e10 start values.
                    if (matchCount > 0 && (matchCount > bestMatch || (matchCount == bestMatch && minDist < bestDist)))
                    {
                        best = line; bestMatch = matchCount; bestDist = minDist;
                    }
                }
            if (best is not null) best.Cables.Add(cable);
            else Warn($"Cable on layer {cable.Layer} doesn't pass within {Tolerance} of any FAT - not exported",
                cable.Vertices[0], cable.Handle);
        }
    }

    /// <summary>
    /// The first pass accepts only a cable within 5 of a sling vertex; slings left over then take
    /// the nearest cable at any distance. Owners are searched among cables only, so the order in
    /// which slings are attached does not change the result.
    /// </summary>
    private void AssignSlingsToLines(List<FdtGroup> groups, List<PolylineData> slings)
    {
        var assigned = new List<(PolylineData Sling, LineGroup Owner)>();
        var need = new List<PolylineData>();
        foreach (var sling in slings)
        {
            var owner = SlingOwnerByCable(sling, groups, 5);
            if (owner is not null) assigned.Add((sling, owner));
            else need.Add(sling);
        }
        foreach (var sling in need)
        {
            var owner = SlingOwnerByCable(sling, groups, 1e10);
            if (owner is not null) assigned.Add((sling, owner));
            else Warn("Sling not assigned - no cables in drawing", sling.Vertices[0], sling.Handle);
        }
        foreach (var (sling, owner) in assigned)
            owner.Slings.Add(sling);
    }

    /// <summary>
    /// Measures each sling vertex against each segment of each assigned cable and keeps the single
    /// smallest distance strictly below tolerance; ties keep the first line found. A cable with
    /// fewer than two vertices contributes no segment.
    /// </summary>
    private static LineGroup? SlingOwnerByCable(PolylineData sling, List<FdtGroup> groups, double tolerance)
    {
        double minDist = 1e10;
        LineGroup? owner = null;
        foreach (var g in groups)
            foreach (var line in g.Lines)
                foreach (var cable in line.Cables)
                    for (int i = 0; i + 1 < cable.Vertices.Count; i++)
                        foreach (var v in sling.Vertices)
                        {
                            double d = Planar.DistanceToSegment(v, cable.Vertices[i], cable.Vertices[i + 1]);
                            if (d < tolerance && d < minDist) { minDist = d; owner = line; }
                        }
        return owner;
    }

    /// <summary>
    /// Case-insensitive layer test. Existing poles skip sequence correction, MTI ID overrides and
    /// the unknown-prefix check, and an existing P001 pole is placed as such only near an FDT.
    /// </summary>
    private static bool IsExisting(PoleText p) => p.Layer.ToUpperInvariant().Contains("EXISTING");
    /// <summary>
    /// Case-insensitive suffix test on the pole text, so text ending in "p001" also matches.
    /// </summary>
    private static bool IsP001(PoleText p) => p.Text.ToUpperInvariant().EndsWith("P001", StringComparison.Ordinal);

    /// <summary>
    /// Mutable so that SequenceCorrection and ApplyMtiIds can move a pole by rewriting Fdt and Line
    /// in place.
    /// </summary>
    private sealed class Assigned
    {
        public PoleText Pole = null!;
        public string Fdt = "";
        public string Line = "";
    }

    /// <summary>
    /// Stages run in order, and a pole placed by one is skipped by the later geometric ones: P001
    /// poles go to LINE A, then poles within 0.5 of a FAT, then poles within 3 of a cable or else a
    /// sling, then the rest to the nearest route anywhere. Sequence correction and, under MTI, ID
    /// overrides then move poles. Only at the end are poles copied into LineGroups.
    /// </summary>
    private void AssignPolesToLines(List<FdtGroup> groups, List<PoleText> poles)
    {
        var assigned = new List<Assigned>();
        // Reference identity, so two poles with equal values are still tracked separately.
        var done = new HashSet<PoleText>(ReferenceEqualityComparer.Instance);
        void Map(PoleText p, string fdt, string line) { assigned.Add(new Assigned { Pole = p, Fdt = fdt, Line = line }); done.Add(p); }

        // An existing P001 pole is placed here only when it lies within 3 of some FDT, and then it
        // goes to the nearest FDT; otherwise it is left for the geometric stages. A non-existing
        // one takes its FDT from its ID prefix.
        foreach (var p in poles.Where(IsP001))
        {
            string? fdtKey = null;
            if (IsExisting(p))
            {
                if (!groups.Any(g => Planar.Distance(p.Point, g.Fdt.Point) < 3)) continue;
                double bestDist = 1e10;
                foreach (var g in groups)
                {
                    double dist = Planar.Distance(p.Point, g.Fdt.Point);
                    if (dist < bestDist) { bestDist = dist; fdtKey = g.Key; }
                }
            }
            else
            {
                int n = IdParser.ParseFdtNumber(IdParser.ParsePoleFdtPrefix(p.Text, _scheme), _scheme);
                // The last FDT with the ID's number; a prefix that names no FDT
                // falls through to the first one.
                fdtKey = groups.LastOrDefault(g => g.Number == n)?.Key
                    ?? groups.FirstOrDefault()?.Key;
            }
            var fdt = groups.FirstOrDefault(g => g.Key == fdtKey);
            // Mapped only if that FDT has a LINE A; otherwise the pole also falls through to the
            // later stages.
            if (fdt?.Line("A") is not null) Map(p, fdt.Key, "A");
        }

        // Poles not yet assigned -> LINE of a FAT within 0.5.
        var tagged = groups.SelectMany(g => g.Lines.SelectMany(l => l.Fats.Select(f => (Pt: f.Point, Fdt: g.Key, Line: l.Letter)))).ToList();
        foreach (var p in poles.Where(p => !done.Contains(p)))
        {
            // Starting at 0.5 means only FATs strictly closer than 0.5 count; the closest wins,
            // and the first wins on ties.
            double best = 0.5;
            (XY Pt, string Fdt, string Line)? tight = null;
            foreach (var t in tagged)
            {
                double d = Planar.Distance(p.Point, t.Pt);
                if (d < best) { best = d; tight = t; }
            }
            if (tight is { } tg) Map(p, tg.Fdt, tg.Line);
        }

        // Poles carrying an FDT prefix that names no FDT.
        CheckUnknownPoleIds(groups, poles);

        // Route segments with their owning FDT key and line letter. Cables and slings are kept
        // apart so that cables can take priority.
        var segs = new List<(XY A, XY B, string Fdt, string Line)>();
        var slingSegs = new List<(XY A, XY B, string Fdt, string Line)>();
        foreach (var g in groups)
            foreach (var l in g.Lines)
            {
                foreach (var cb in l.Cables)
                    for (int i = 0; i + 1 < cb.Vertices.Count; i++)
                        segs.Add((cb.Vertices[i], cb.Vertices[i + 1], g.Key, l.Letter));
                foreach (var sg in l.Slings)
                    for (int i = 0; i + 1 < sg.Vertices.Count; i++)
                        slingSegs.Add((sg.Vertices[i], sg.Vertices[i + 1], g.Key, l.Letter));
            }
        var unassigned = new List<PoleText>();
        foreach (var p in poles.Where(p => !done.Contains(p)))
        {
            // Cables win over slings: a pole 2.9 from a cable and 0.1 from a sling goes to the
            // cable's line, because sling segments are tried only when no cable segment is within
            // 3.
            var h = Nearest(p.Point, segs, 3) ?? Nearest(p.Point, slingSegs, 3);
            if (h is not null) Map(p, h.Value.Fdt, h.Value.Line);
            else unassigned.Add(p);
        }
        foreach (var p in unassigned)
        {
            // Same priority with no distance limit: any cable segment in the drawing beats every
            // sling segment, so slings decide only when no assigned cable has a segment.
            var h = Nearest(p.Point, segs, 1e10) ?? Nearest(p.Point, slingSegs, 1e10);
            if (h is not null) Map(p, h.Value.Fdt, h.Value.Line);
            else Warn($"Pole not assigned - no cable/sling geometry in drawing: {p.Text}", p.Point, p.Handle);
        }

        // May move placed poles and may also place poles the geometry left out. Its returned list
        // feeds only the gap check.
        var sequenced = SequenceCorrection(groups, poles, assigned, done);
        CheckSequenceGaps(sequenced);

        // Runs after sequence correction, so for MTI distribution poles the line taken from the ID
        // overrides a corrected one.
        if (_scheme == IdScheme.Mti)
            ApplyMtiIds(groups, assigned, segs.Concat(slingSegs).ToList(), 3);

        // Poles land in their line in the order of the assigned list.
        foreach (var g in groups)
            foreach (var l in g.Lines)
                l.Poles.AddRange(assigned.Where(a => a.Fdt == g.Key && a.Line == l.Letter).Select(a => a.Pole));
    }

    /// <summary>
    /// Line is null for a pole that no stage placed; Fdt then comes from its ID.
    /// </summary>
    private sealed class SequencedPole
    {
        public int Seq;
        public string? Line;
        public string Fdt = "";
        public PoleText Pole = null!;
    }

    /// <summary>
    /// Orders non-P001, non-existing poles with a positive sequence by FDT, then sequence, and
    /// gives each the line its neighbours agree on. Example in FDT1: P5 A, P6 A, P7 B, P8 A, P9 A.
    /// For P7, P6 is backed by P5 and P8 by P9, both on A, so P7 moves to A. For P6, the after-side
    /// skips P7 because P8 differs from it, takes P8, and P6 stays on A.
    /// </summary>
    private List<SequencedPole> SequenceCorrection(List<FdtGroup> groups, List<PoleText> poles, List<Assigned> assigned, HashSet<PoleText> done)
    {
        var sequenced = new List<SequencedPole>();
        foreach (var a in assigned)
        {
            if (IsExisting(a.Pole) || IsP001(a.Pole)) continue;
            int seq = IdParser.ParsePoleSequence(a.Pole.Text, _scheme);
            if (seq > 0) sequenced.Add(new SequencedPole { Seq = seq, Line = a.Line, Fdt = a.Fdt, Pole = a.Pole });
        }
        // Unplaced poles join only when their prefix names a grouped FDT; the last group with that
        // number is used.
        foreach (var p in poles.Where(p => !IsExisting(p) && !IsP001(p) && !done.Contains(p)))
        {
            int seq = IdParser.ParsePoleSequence(p.Text, _scheme);
            int num = IdParser.ParseFdtNumber(IdParser.ParsePoleFdtPrefix(p.Text, _scheme), _scheme);
            var fdtKey = groups.LastOrDefault(g => g.Number == num)?.Key;
            if (fdtKey is not null && seq > 0)
                sequenced.Add(new SequencedPole { Seq = seq, Line = null, Fdt = fdtKey, Pole = p });
        }
        // The sort key decodes the FDT number from the group key; the sort is stable for equal
        // sequences.
        sequenced = sequenced.OrderBy(i => FdtNumber(i.Fdt)).ThenBy(i => i.Seq).ToList();

        var corrections = new List<(SequencedPole Item, string Label)>();
        for (int k = 0; k < sequenced.Count; k++)
        {
            var item = sequenced[k];
            string? lineBefore = null, lineAfter = null;
            for (int i = k - 1; i >= 0 && lineBefore is null; i--)
            {
                var o = sequenced[i];
                // sequenced is sorted by FDT number, then by sequence. A change of FDT ends the search,
                // so neighbours never come from another FDT.
                if (o.Fdt != item.Fdt) break;
                if (o.Line is not null)
                {
                    var prev = i - 1 >= 0 ? sequenced[i - 1] : null;
                    // A candidate neighbour is trusted only when the pole beyond it has the same
                    // line or it is first in the FDT run, so one stray pole can't vouch for
                    // another.
                    if (prev is null || prev.Fdt != item.Fdt || prev.Line == o.Line)
                        lineBefore = o.Line;
                }
            }
            for (int i = k + 1; i < sequenced.Count && lineAfter is null; i++)
            {
                var o = sequenced[i];
                if (o.Fdt != item.Fdt) break;
                if (o.Line is not null)
                {
                    var nxt = i + 1 < sequenced.Count ? sequenced[i + 1] : null;
                    if (nxt is null || nxt.Fdt != item.Fdt || nxt.Line == o.Line)
                        lineAfter = o.Line;
                }
            }
            // Both neighbours known: only when they agree; otherwise whichever one is known.
            string? correct = lineBefore is not null && lineAfter is not null
                ? (lineBefore == lineAfter ? lineBefore : null)
                : (lineBefore ?? lineAfter);
            // A pole with no line is compared against the empty string, so any agreed line places
            // it.
            if (correct is not null && correct != (item.Line ?? ""))
                corrections.Add((item, correct));
        }
        // Corrections are applied after the whole scan, so every decision rests on the lines
        // before correction rather than on earlier corrections.
        foreach (var (item, line) in corrections)
        {
            var existing = assigned.FirstOrDefault(a => ReferenceEquals(a.Pole, item.Pole));
            // Only the line changes. The FDT of a placed pole stays its assigned one, which the
            // neighbour search already required to match.
            if (existing is not null) existing.Line = line;
            else { assigned.Add(new Assigned { Pole = item.Pole, Fdt = item.Fdt, Line = line }); done.Add(item.Pole); }
        }
        // Items keep their pre-correction Line; the gap check reads only FDT and sequence.
        return sequenced;
    }

    /// <summary>
    /// Strips the three-letter "FDT" prefix of a group key: "FDT12" gives 12.
    /// </summary>
    private static int FdtNumber(string key) => int.Parse(key[3..], CultureInfo.InvariantCulture);

    /// <summary>
    /// Under STD, walks the list in FDT-then-sequence order and warns only between neighbours in
    /// the same FDT. Under MTI, re-sorts by sequence alone and checks across all FDTs as one
    /// cluster. Each missing number gets its own warning: P3 followed by P6 warns for P4 and P5,
    /// and a repeated sequence warns for nothing.
    /// </summary>
    private void CheckSequenceGaps(List<SequencedPole> sequenced)
    {
        bool mti = _scheme == IdScheme.Mti;
        var listing = mti ? sequenced.OrderBy(i => i.Seq).ToList() : sequenced;

        static string Label(PoleText p)
        {
            // A layer starting with "POLE " adds its remainder in brackets: layer "POLE X" turns
            // text T into "T(X)".
            string layerSuffix = p.Layer.ToUpperInvariant().StartsWith("POLE ", StringComparison.Ordinal) ? p.Layer[5..] : "";
            return layerSuffix.Length > 0 ? $"{p.Text}({layerSuffix})" : p.Text;
        }

        SequencedPole? prev = null;
        foreach (var item in listing)
        {
            if (prev is not null && (mti || item.Fdt == prev.Fdt) && item.Seq > prev.Seq + 1)
                for (int s = prev.Seq + 1; s < item.Seq; s++)
                    Warn($"{(mti ? "Cluster" : item.Fdt)} - Missing P{s} (gap between {Label(prev.Pole)} and {Label(item.Pole)})",
                        item.Pole.Point, prev.Pole.Handle, item.Pole.Handle);
            prev = item;
        }
    }

    /// <summary>
    /// For each placed, non-existing MTI distribution pole, reads the FDT number and line from the
    /// pole text. Unknown FDTs are ignored. A line letter missing from the ID, or absent from that
    /// FDT, is collected, and the pole keeps its position's line. Otherwise the pole moves to the
    /// ID's line, with a warning when it lies no closer than tol to any segment of that line.
    /// </summary>
    private void ApplyMtiIds(List<FdtGroup> groups, List<Assigned> assigned, List<(XY A, XY B, string Fdt, string Line)> segs, double tol)
    {
        var missingLines = new List<(string Key, PoleText Pole)>();
        foreach (var a in assigned)
        {
            if (IsExisting(a.Pole)) continue;
            if (IdParser.GetMtiPoleKind(a.Pole.Text) != MtiPoleKind.Distribution) continue;
            // The FDT number is parsed from the whole pole text here, not from its extracted
            // prefix.
            var idFdt = "FDT" + IdParser.ParseFdtNumber(a.Pole.Text, _scheme).ToString(CultureInfo.InvariantCulture);
            var idLine = IdParser.MtiPoleLine(a.Pole.Text);
            var g = groups.FirstOrDefault(g => g.Key == idFdt);
            if (g is null) continue;
            if (idLine is null || g.Line(idLine) is null) { missingLines.Add(($"{idFdt} LINE {idLine ?? "?"}", a.Pole)); continue; }
            if (a.Fdt == idFdt && a.Line == idLine) continue;
            if (!segs.Any(s => s.Fdt == idFdt && s.Line == idLine && Planar.DistanceToSegment(a.Pole.Point, s.A, s.B) < tol))
                Warn($"Pole {a.Pole.Text} - ID says {idFdt} LINE {idLine} but it sits on {a.Fdt} LINE {a.Line}'s route; exported under {idFdt} LINE {idLine} (per ID) - check the pole ID or the cable", a.Pole.Point, a.Pole.Handle);
            // The move happens whether or not the warning above fired.
            a.Fdt = idFdt; a.Line = idLine;
        }
        // Poles whose ID points to an FDT line with no FATs in this drawing keep their position's LINE -> warn.
        foreach (var grp in missingLines.GroupBy(x => x.Key))
        {
            // One warning per missing FDT line, anchored at the first pole and listing every
            // pole's handle.
            var first = grp.First().Pole;
            Warn(grp.Count() == 1
                ? $"Pole {first.Text} - ID points to {grp.Key}, which has no FATs in this drawing; kept the LINE from its position"
                : $"{grp.Count()} poles (e.g. {first.Text}) - their ID points to {grp.Key}, which has no FATs in this drawing; " +
                  "kept their LINE from their position",
                first.Point, grp.Select(x => x.Pole.Handle).ToArray());
        }
    }

    /// <summary>
    /// Returns the closest segment strictly nearer than maxDist; ties keep the first. Returns null
    /// when segs is empty or nothing is in range.
    /// </summary>
    private static (string Fdt, string Line, double Dist)? Nearest(XY pt, List<(XY A, XY B, string Fdt, string Line)> segs, double maxDist)
    {
        double best = maxDist;
        (string Fdt, string Line, double Dist)? bestHit = null;
        foreach (var s in segs)
        {
            double d = Planar.DistanceToSegment(pt, s.A, s.B);
            if (d < best) { best = d; bestHit = (s.Fdt, s.Line, d); }
        }
        return bestHit;
    }

    /// <summary>
    /// Known values are each FDT's extracted prefix and that prefix with its suffix stripped. A
    /// non-existing pole whose parsed prefix matches neither is flagged, P001 poles included. Flags
    /// are grouped so that each unknown prefix yields one warning listing all its poles.
    /// </summary>
    private void CheckUnknownPoleIds(List<FdtGroup> groups, List<PoleText> poles)
    {
        var prefixes = new List<string>();
        var bases = new HashSet<string>(StringComparer.Ordinal);
        foreach (var g in groups)
        {
            string pfx = IdParser.ExtractFdtPrefix(g.Fdt.Id);
            if (pfx.Length > 0 && !prefixes.Contains(pfx)) prefixes.Add(pfx);
            string b = IdParser.StripFdtSuffix(pfx);
            if (b.Length > 0) bases.Add(b);
        }
        string known = prefixes.Count > 0 ? $" (known: {string.Join(", ", prefixes)})" : "";

        var flagged = poles
            .Where(p => !IsExisting(p))
            .Select(p => (Pole: p, Prefix: IdParser.ParsePoleFdtPrefix(p.Text, _scheme)))
            .Where(x => !prefixes.Contains(x.Prefix) && !bases.Contains(x.Prefix))
            .GroupBy(x => x.Prefix)
            .ToList();
        foreach (var g in flagged)
        {
            var first = g.First().Pole;
            Warn(g.Count() == 1
                    ? $"Unknown pole ID \"{first.Text}\" - prefix \"{g.Key}\" does not match any FDT{known}"
                    : $"Unknown pole ID prefix \"{g.Key}\" on {g.Count()} poles (e.g. \"{first.Text}\") - it does not match any FDT{known}",
                first.Point, g.Select(x => x.Pole.Handle).ToArray());
        }
    }

    /// <summary>Homepass assignment independent of the DS group assembly. Keyed by FAT block here.</summary>
    public static List<(FatBlock Fat, List<PointText> Texts)> HomepassByFat(DrawingData data)
        => AssignHomepass(data.Fats, data.FatAreas, data.HomepassTexts, data.Arrows, (_, _, _) => { }, f => f)
            .Select(x => (x.Item1, x.Item3)).ToList();

    /// <summary>
    /// Homepass assignment (by containment rather than nearest, so a point in several
    /// polygons ends up in the last).
    /// </summary>
    private static List<(string FatId, List<PolylineData> Polys, List<PointText> Texts)> AssignHomepass(
        List<FatBlock> fats, List<PolylineData> areas, List<PointText> texts, List<Segment> arrows,
        Action<string, XY?, string[]> Warn)
        => AssignHomepass(fats, areas, texts, arrows, Warn, f => f.Id)
            .Select(x => (x.Fat.Id, x.Polys, x.Texts)).ToList();

    /// <summary>
    /// Follows each FAT AREA arrow. The end within 1 of a FAT is the source, the other end must be
    /// within 1 of a HOMEPASS text, and the last polygon containing that text becomes the FAT's
    /// area. If both ends touch FATs, the last matching FAT in the list is the source and the start
    /// counts as the FAT end. The text only selects the polygon; all texts inside a FAT's polygons
    /// are counted afterwards.
    /// </summary>
    private static List<(FatBlock Fat, List<PolylineData> Polys, List<PointText> Texts)> AssignHomepass(
        List<FatBlock> fats, List<PolylineData> areas, List<PointText> texts, List<Segment> arrows,
        Action<string, XY?, string[]> Warn, Func<FatBlock, object> key)
    {
        var map = new List<(FatBlock Fat, List<PolylineData> Polys)>();
        foreach (var l in arrows)
        {
            FatBlock? source = null;
            bool atStart = false;
            foreach (var f in fats)
            {
                if (Planar.Distance(l.Start, f.Point) < 1) { source = f; atStart = true; }
                if (Planar.Distance(l.End, f.Point) < 1) source = f;
            }
            if (source is null)
            {
                Warn("FAT AREA line doesn't connect to any FAT block (tolerance 1) - check the arrow's endpoint placement", l.Start, new[] { l.Handle });
                continue;
            }
            XY textEnd = atStart ? l.End : l.Start;
            var target = texts.LastOrDefault(t => Planar.Distance(textEnd, t.Point) < 1);
            if (target is null)
            {
                Warn($"FAT AREA line from FAT \"{source.Id}\" doesn't reach any HOMEPASS text (tolerance 1) - this FAT will export with no BOUNDARY/HP COVER",
                    textEnd, new[] { l.Handle, source.Handle });
                continue;
            }
            var area = areas.LastOrDefault(a => Planar.PointInPolygon(target.Point, a.Vertices));
            if (area is null)
            {
                Warn($"FAT AREA line from FAT \"{source.Id}\" reaches HOMEPASS text \"{target.Text}\" but that point isn't inside any FAT AREA boundary polygon - check the polygon is closed and actually encloses it",
                    target.Point, new[] { target.Handle });
                continue;
            }
            // Sources are merged by key, which is the FAT ID in the DS path, so two blocks with
            // one ID share polygons and the first block seen is the one stored. A polygon reached
            // by several arrows of the same key is stored once.
            int i = map.FindIndex(m => Equals(key(m.Fat), key(source)));
            if (i < 0) map.Add((source, new List<PolylineData> { area }));
            else if (!map[i].Polys.Contains(area)) map[i].Polys.Add(area);
        }

        var result = new List<(FatBlock Fat, List<PolylineData> Polys, List<PointText> Texts)>();
        foreach (var (f, polys) in map)
        {
            // A text inside two of one FAT's polygons is counted once; a text inside polygons of
            // two different FATs counts for both.
            var fatTexts = new List<PointText>();
            foreach (var p in polys)
                foreach (var t in texts)
                    if (Planar.PointInPolygon(t.Point, p.Vertices) && !fatTexts.Contains(t)) fatTexts.Add(t);
            result.Add((f, polys, fatTexts));
        }
        return result;
    }

    /// <summary>
    /// Groups by exact, case-sensitive ID with no trimming.
    /// </summary>
    private void CheckDuplicateFatIds(List<FatBlock> fats)
    {
        foreach (var g in fats.GroupBy(f => f.Id).Where(g => g.Count() > 1))
            Warn($"Duplicate FAT ID \"{g.Key}\" found on {g.Count()} different FAT blocks - likely a copy-pasted block with an un-updated attribute; check each block's FAT attribute",
                g.First().Point, g.Select(f => f.Handle).ToArray());
    }

    private void CheckDuplicatePoleIds(List<PoleText> poles)
    {
        // Pole text is trimmed before grouping and blank texts are ignored, unlike in the FAT
        // check.
        foreach (var g in poles.Where(p => p.Text.Trim().Length > 0).GroupBy(p => p.Text.Trim()).Where(g => g.Count() > 1))
            Warn($"Duplicate POLE ID \"{g.Key}\" used {g.Count()} times",
                g.First().Point, g.Select(p => p.Handle).ToArray());
    }

    /// <summary>
    /// Looks up each FAT's first homepass entry by ID. A FAT with no entry gets the default tuple
    /// with null lists and counts as missing both; a FAT whose polygons hold no texts is missing
    /// only HP COVER. Example: a line with 4 FATs, one without an entry, reports "4 FATs but only 3
    /// BOUNDARY found".
    /// </summary>
    private void CheckBoundaryAndHpCover(List<FdtGroup> groups, List<(string FatId, List<PolylineData> Polys, List<PointText> Texts)> fatHp)
    {
        foreach (var g in groups)
            foreach (var line in g.Lines)
            {
                if (line.Fats.Count == 0) continue;
                var missingBoundary = new List<string>();
                var missingHp = new List<string>();
                foreach (var fat in line.Fats)
                {
                    var entry = fatHp.FirstOrDefault(e => e.FatId == fat.Id);
                    if (entry.Polys is null || entry.Polys.Count == 0) missingBoundary.Add(fat.Id);
                    if (entry.Texts is null || entry.Texts.Count == 0) missingHp.Add(fat.Id);
                }
                int total = line.Fats.Count;
                if (missingBoundary.Count > 0)
                    Warn($"{g.Key} LINE {line.Letter} - {total} FATs but only {total - missingBoundary.Count} BOUNDARY found (missing: {string.Join(", ", missingBoundary)})");
                if (missingHp.Count > 0)
                    Warn($"{g.Key} LINE {line.Letter} - {total} FATs but only {total - missingHp.Count} HP COVER found (missing: {string.Join(", ", missingHp)})");
            }
    }

    /// <summary>
    /// Counts come from the grouped data, so FATs without an FDT are not counted, while every FDT
    /// block is, including blocks sharing a number.
    /// </summary>
    private void FillSummary(ExportSummary s, List<FdtGroup> groups, List<(string FatId, List<PolylineData> Polys, List<PointText> Texts)> fatHp, string drawingName)
    {
        s.Mode = ExportMode.DS;
        s.Scheme = _scheme;
        s.DrawingName = drawingName;
        // Matches a drawing name starting with "PRE ABD" in any case, after leading whitespace.
        s.IsPreAbd = drawingName.TrimStart().StartsWith("PRE ABD", StringComparison.OrdinalIgnoreCase);
        s.Counts["FDT"]   = groups.Count;
        s.Counts["FAT"]   = groups.Sum(g => g.Lines.Sum(l => l.Fats.Count));
        s.Counts["POLE"]  = groups.Sum(g => g.Lines.Sum(l => l.Poles.Count));
        s.Counts["CABLE"] = groups.Sum(g => g.Lines.Sum(l => l.Cables.Count));
        s.Counts["SLING"] = groups.Sum(g => g.Lines.Sum(l => l.Slings.Count));
        // HighHp warnings go in before the collected ones and list every FAT block with that ID
        // plus all of its text handles.
        foreach (var (fatId, _, texts) in fatHp)
            if (texts.Count > MaxHpPerFat)
                s.Warnings.Add(new ExportWarning(WarningKind.HighHp, $"FAT {fatId} - {texts.Count} HP in its FAT AREA (max {MaxHpPerFat})",
                    texts[0].Point, fatId, texts.Count,
                    Handles(groups.SelectMany(g => g.Lines).SelectMany(l => l.Fats).Where(f => f.Id == fatId).Select(f => f.Handle)
                        .Concat(texts.Select(t => t.Handle)))));
        s.Warnings.AddRange(_warnings);
        foreach (var g in groups)
        {
            // Keyed by group key, so blocks sharing an FDT number write the same entry.
            s.FdtFatCounts[g.Key] = g.Lines.Sum(l => l.Fats.Count);
            s.FdtIds[g.Key] = g.Fdt.ShownId;
            string display = "FDT " + g.Number.ToString(CultureInfo.InvariantCulture);
            // Display keys such as "FDT 3" are added once even when several groups share a number.
            // Cable lines are then listed per line in ordinal letter order.
            if (!s.FdtDisplayKeys.Contains(display)) s.FdtDisplayKeys.Add(display);
            foreach (var l in g.Lines.OrderBy(l => l.Letter, StringComparer.Ordinal))
                s.CableLines.Add(new CableLine(display, $"LINE {l.Letter}"));
        }
        // One count per distinct FAT ID, in the order arrows first reached them; FATs reached by
        // no arrow get no entry.
        foreach (var (fatId, _, texts) in fatHp)
            s.FatHpCounts.Add(new KeyValuePair<string, int>(fatId, texts.Count));
    }
}
