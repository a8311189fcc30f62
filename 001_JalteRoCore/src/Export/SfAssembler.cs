/*
 * Builds the SF-mode export model from drawing data. It names new and existing junction closures
 * and slacks, and emits FDT, JC, pole, cable and slack entities. It also fills the summary with
 * warnings, counts and naming maps. New JCs are ordered by their distance along the nearest cable.
 * Under Mti they are numbered per feeder pole; otherwise they get an A-prefixed sequence.
 * RoutePosition, JcCapacity and CableCapacityFromLayer are shared by the naming, the warnings and
 * the entity capacities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Annotation;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using JalteRo.Core.Polyfills;

namespace JalteRo.Core.Export
{
    /// <summary>Assembles SF export model.</summary>
    public static class SfAssembler
    {
        /// <summary>
        /// A new slack within this planar distance of its nearest FDT is named as an external slack
        /// at that FDT instead of getting a route-based name.
        /// </summary>
        public const double SlackAtFdtRadius = 6.0;

        public static ExportModel Assemble(DrawingData data, IdScheme scheme, string drawingName)
        {
            var m = new ExportModel { Mode = ExportMode.SF };
            var s = m.Summary;
            s.Mode = ExportMode.SF;
            s.Scheme = scheme;
            s.DrawingName = drawingName;
            // The check ignores case and leading spaces, so "  pre abd 3" sets IsPreAbd.
            s.IsPreAbd = drawingName.TrimStart().StartsWith("PRE ABD", StringComparison.OrdinalIgnoreCase);

            var dup = DesignCopies.Detect(data.Poles.Select(p => (p.Text, p.Point)));
            // The duplicate warning is anchored at the pole with the smallest X.
            if (dup.HasValue) s.Warnings.Add(new ExportWarning(WarningKind.Issue, DesignCopies.Message(dup.Value, "pole labels"), data.Poles.MinBy(p => p.Point.X)?.Point));

            // When there are no FDTs, fdt stays empty and the JC and slack names below fall back
            // to the plain "NEW JC" and "SLACK 20M" forms.
            var fdt = data.Fdts.Count > 0 ? data.Fdts[0].Id : "";
            // Under the Std scheme only the first FDT's cluster code forms the name prefix.
            if (scheme == IdScheme.Std && fdt.Length > 0) fdt = IdParser.ClusterCode(fdt);

            // Any layer containing EXISTING, in any case, marks a JC as existing. Existing JCs get
            // only a counter name, added after all new JCs.
            var jcs = data.Jcs.Where(j => !j.Layer.ToUpperInvariant().Contains("EXISTING")).ToList();
            var existingJcs = data.Jcs.Where(j => j.Layer.ToUpperInvariant().Contains("EXISTING")).ToList();
            var jrows = new List<(string Name, JcBlock Jc)>();
            var feeders = scheme == IdScheme.Mti ? SfCableIds.FeederPoles(data) : new List<(string, int, XY)>();
            var loops = new Dictionary<string, int>();
            int seq = 1;
            // Orders by distance along the nearest cable. JCs with no cable vertex within 5 get
            // the 1e10 sentinel and sort last.
            foreach (var j in jcs.Select(j => (Jc: j, Pos: RoutePosition(j.Point, data))).OrderBy(t => t.Pos.Item1))
            {
                string cap = JcCapacity(j.Jc.Value);
                // Drops the trailing C, so "48C" becomes "48"; "OTHER" is kept whole.
                if (cap != "OTHER") cap = cap.Substring(0, cap.Length - 1);
                if (feeders.Count > 0)
                {
                    // The feeder is the nearest feeder pole, and its loop count gives JB1, JB2 and
                    // so on. For example, the second 48C JC at feeder P5 becomes "P5-JB2-048"; a
                    // non-numeric cap such as OTHER is left unpadded.
                    var feeder = feeders.MinBy(fp => Planar.Distance(fp.Item3, j.Jc.Point)).Item1;
                    loops[feeder] = loops.GetValueOrDefault(feeder) + 1;
                    int loop = loops[feeder];
                    string num = int.TryParse(cap, out int n) ? n.ToString("000", CultureInfo.InvariantCulture) : cap;
                    jrows.Add(($"{feeder}-JB{loop.ToString(CultureInfo.InvariantCulture)}-{num}", j.Jc));
                }
                else
                {
                    // Without feeders, the non-Std form looks like "SF.F12.48.A03". seq advances
                    // for every new JC on either branch.
                    jrows.Add((fdt.Length > 0 ? (scheme == IdScheme.Std ? SlackNames.SfJc(fdt, cap, Seq(seq)) : $"SF.{fdt}.{cap}.{Seq(seq)}") : $"NEW JC {JcCapacity(j.Jc.Value)}", j.Jc));
                }
                seq++;
            }
            // Existing JCs are numbered in drawing order: "EXISTING JC 01", "EXISTING JC 02".
            for (int i = 0; i < existingJcs.Count; i++) { var name = $"EXISTING JC {(i + 1).ToString("00", CultureInfo.InvariantCulture)}"; jrows.Add((name, existingJcs[i])); s.ExistingJcNames.Add(name); }

            // The 1e10 position from RoutePosition means no cable vertex lies within 5 of the JC.
            foreach (var j in jcs) if (RoutePosition(j.Point, data).Item1 >= 1e10) s.Warnings.Add(new ExportWarning(WarningKind.Issue, $"JC {j.Value} not near any cable", j.Point, null, null, new[] { j.Handle }));

            var newSlacks = data.Slacks.Where(x => !x.Layer.ToUpperInvariant().Contains("EXISTING")).ToList();
            // SfRoute.Order yields one optional spot per entry of newSlacks, in the same order.
            // The index lookup slacks[i] below relies on that alignment.
            var slacks = SfRoute.Order(data.Cables, data.Fdts.Select(f => (f.Point, IdParser.ParseFdtNumber(f.Id, scheme))).ToList(), newSlacks.Select(x => x.Point).ToList(), data.Jcs.Select(j => (j.Point, JalteRo.Core.Annotation.SfAnnotation.Cores(JcCapacity(j.Value)))).ToList()).ToList();
            var existingSlacks = data.Slacks.Where(x => x.Layer.ToUpperInvariant().Contains("EXISTING")).ToList();
            var srows = new List<(string Name, SlackBlock Slack, bool Existing)>();
            var fseen = new Dictionary<string, int>();
            seq = 1;
            // Slacks with a route spot come first, ordered by FDT number, then network, then
            // distance. Slacks without a spot follow in their original order, because OrderBy is
            // stable.
            foreach (var slack in newSlacks.Select((x, i) => (Slack: x, Pos: RoutePosition(x.Point, data), Spot: slacks[i])).OrderBy(t => !t.Spot.HasValue).ThenBy(t => t.Spot?.FdtNumber).ThenBy(t => t.Spot?.Network).ThenBy(t => t.Spot?.Distance))
            {
                var nearest = data.Fdts.MinBy(f => Planar.Distance(f.Point, slack.Slack.Point));
                // nearest is null when the drawing has no FDTs, so every slack then takes the
                // route-naming branch.
                if (nearest != null && Planar.Distance(nearest.Point, slack.Slack.Point) <= SlackAtFdtRadius)
                {
                    fseen[nearest.Id] = fseen.GetValueOrDefault(nearest.Id) + 1;
                    int n = fseen[nearest.Id];
                    // Repeats at the same FDT get a counter suffix: "EXT.SLACK.F1", then
                    // "EXT.SLACK.F1-2".
                    var label = $"EXT.SLACK.{nearest.ShownId}{(n > 1 ? "-" + n.ToString(CultureInfo.InvariantCulture) : "")}";
                    s.SlackDefaultNames[slack.Slack.Handle] = label;
                    // Named prefers the block's own non-blank name for the row, while
                    // SlackDefaultNames keeps the generated label.
                    srows.Add((Named(slack.Slack, label), slack.Slack, true));
                    s.ExistingSlackNames.Add(Named(slack.Slack, label));
                }
                else
                {
                    // A route name needs both a cable capacity and an FDT prefix; otherwise the
                    // slack is named like "SLACK 20M 03". seq only counts slacks that are not at
                    // an FDT.
                    srows.Add((slack.Pos.Item2.Length > 0 && fdt.Length > 0 ? (scheme == IdScheme.Std ? SlackNames.SfSlack(fdt, slack.Pos.Item2, Seq(seq)) : $"SF.{fdt}.{slack.Pos.Item2}.SLACK-{Seq(seq)}") : "SLACK 20M " + seq.ToString("00", CultureInfo.InvariantCulture), slack.Slack, false));
                    if (slack.Pos.Item1 >= 1e10) s.Warnings.Add(new ExportWarning(WarningKind.Issue, "SLACK not near any cable", slack.Slack.Point, null, null, new[] { slack.Slack.Handle }));
                    seq++;
                }
            }
            // Existing slacks are appended after new ones with counter names and marked Existing.
            for (int i = 0; i < existingSlacks.Count; i++) { var name = $"EXISTING SLACK {(i + 1).ToString("00", CultureInfo.InvariantCulture)}"; s.SlackDefaultNames[existingSlacks[i].Handle] = name; srows.Add((Named(existingSlacks[i], name), existingSlacks[i], true)); s.ExistingSlackNames.Add(Named(existingSlacks[i], name)); }

            foreach (var f in data.Fdts) m.Entities.Add(new ExportEntity { Mode = ExportMode.SF, Type = "FDT", Layer = "FDT", Text = f.ShownId, FdtId = f.ShownId, OltId = f.OltId ?? "", Point = f.Point });
            // Grouping by capacity emits the JC entities clustered by capacity, with groups in
            // order of first appearance.
            foreach (var jc in jrows.GroupBy(j => JcCapacity(j.Jc.Value))) foreach (var (name, j) in jc) m.Entities.Add(new ExportEntity { Mode = ExportMode.SF, Type = "JC", Capacity = jc.Key, Layer = j.Layer.Length > 0 ? j.Layer : "JC", Text = name, Point = j.Point, Handle = j.Handle });
            foreach (var p in data.Poles.GroupBy(p => p.Layer)) foreach (var pole in p) m.Entities.Add(new ExportEntity { Mode = ExportMode.SF, Type = "POLE", Layer = pole.Layer, Text = pole.Text, Point = pole.Point, Handle = pole.Handle });

            var migratedIds = scheme == IdScheme.Mti ? SfCableIds.Generate(data) : new Dictionary<string, string>();
            var subFeeder = scheme == IdScheme.Mti ? SfCableIds.SubFeederCables(data.Fdts.Select(f => (f.Id, f.Point)), data.Cables) : new Dictionary<string, string>();
            foreach (var (key, value) in subFeeder) s.SfCableFdts[key] = value;

            foreach (var f in data.Fdts)
            {
                // An FDT is flagged when no segment of any cable with at least two vertices passes
                // within 10 of it.
                if (!data.Cables.Any(c => c.Vertices.Count > 1 && c.Vertices.Zip(c.Vertices.Skip(1), (a, b) => Planar.DistanceToSegment(f.Point, a, b)).Min() <= 10)) s.Warnings.Add(new ExportWarning(WarningKind.Issue, $"FDT {f.ShownId} - no SF cable reaches it (none within {10:0} m)", f.Point, null, null, new[] { f.Handle }));
            }
            s.Warnings.AddRange(ExportChecks.LonelyPoles(data.Poles, data.Cables.Concat(data.Slings)));
            foreach (var c in data.Cables.GroupBy(c => c.Layer)) foreach (var cable in c)
            {
                // A sub-feeder mapping overrides the geometric choice. Otherwise the FDT with the
                // smallest vertex distance is used, which is null when there are no FDTs.
                var endFdt = subFeeder.TryGetValue(cable.Handle, out var fid) ? data.Fdts.First(f => f.Id == fid) : ClosestFdt(cable.Vertices, data.Fdts);
                var cableId = migratedIds.GetValueOrDefault(cable.Handle, "");
                // A cable is listed when it has a migrated id or a sub-feeder FDT; in the latter
                // case its id may be empty.
                if (cableId.Length > 0 || s.SfCableFdts.ContainsKey(cable.Handle)) s.SfCableIds.Add(new KeyValuePair<string, string>(cable.Handle, cableId));
                // Point uses the first vertex, so each cable needs at least one vertex.
                m.Entities.Add(new ExportEntity { Mode = ExportMode.SF, Type = "CABLE", Capacity = CableCapacityFromLayer(cable.Layer), Layer = cable.Layer, FdtId = endFdt?.ShownId ?? "", OltId = endFdt?.OltId ?? "", Point = cable.Vertices[0], GeometryType = "LINESTRING", Vertices = cable.Vertices, Handle = cable.Handle, CableId = cableId });
            }
            foreach (var (name, slack, existing) in srows) m.Entities.Add(new ExportEntity { Mode = ExportMode.SF, Type = "SLACK", Layer = slack.Layer.Length > 0 ? slack.Layer : "SLACK", Text = name, Point = slack.Point, Existing = existing, Handle = slack.Handle });

            // The SLACK count comes from srows, so it includes both new and existing slacks.
            s.Counts["FDT"] = data.Fdts.Count; s.Counts["POLE"] = data.Poles.Count; s.Counts["CABLE"] = data.Cables.Count; s.Counts["SLACK"] = srows.Count;
            foreach (var f in data.Fdts) { s.FdtDisplayKeys.Add(f.ShownId); s.CableLines.Add(new CableLine(f.ShownId, "")); }
            return m;
        }

        private static string Named(SlackBlock slack, string numbered) => slack.Name.Trim().Length > 0 ? slack.Name.Trim() : numbered;
        /// <summary>
        /// Seq(3) gives "A03" and Seq(12) gives "A12".
        /// </summary>
        private static string Seq(int n) => n >= 10 ? "A" + n.ToString(CultureInfo.InvariantCulture) : "A0" + n.ToString();
        /// <summary>
        /// Finds the cable with the vertex nearest to pt and measures pt's position along that
        /// cable. Nearness is by vertex distance, not by segment, and anything at 5 or farther
        /// returns (1e10, ""). The capacity returned comes from the cable's layer.
        /// </summary>
        private static (double, string) RoutePosition(XY pt, DrawingData data)
        {
            double best = 1e10; PolylineData? bestCable = null;
            foreach (var c in data.Cables) foreach (var v in c.Vertices) { var d = Planar.Distance(pt, v); if (d < best) { best = d; bestCable = c; } }
            if (bestCable == null || best >= 5) return (1e10, "");
            var pos = Planar.PositionAlong(pt, bestCable.Vertices);
            // The position is measured from whichever end of the cable is nearer to some JC. On a
            // cable of length 100 whose last vertex is nearer a JC, a position of 30 becomes 70.
            if (IsReversed(bestCable.Vertices, data.Jcs)) pos = Planar.Length(bestCable.Vertices) - pos;
            return (pos, CableCapacityFromLayer(bestCable.Layer));
        }
        /// <summary>
        /// With no JCs both distances stay at 1e10, so the cable is not reversed.
        /// </summary>
        private static bool IsReversed(List<XY> v, List<JcBlock> jcs) { double a = 1e10, b = 1e10; foreach (var j in jcs) { a = Math.Min(a, Planar.Distance(v[0], j.Point)); b = Math.Min(b, Planar.Distance(v[v.Count - 1], j.Point)); } return b < a; }
        /// <summary>
        /// Returns the FDT with the smallest distance to any vertex, or null when fdts is empty.
        /// </summary>
        private static FdtBlock? ClosestFdt(List<XY> vertices, List<FdtBlock> fdts) { double? best = null; FdtBlock? fdt = null; foreach (var f in fdts) foreach (var v in vertices) { var d = Planar.Distance(v, f.Point); if (best == null || d < best.Value) { best = d; fdt = f; } } return fdt; }
        /// <summary>
        /// Returns the first listed token found in the upper-cased value, for example "JC 96C NEW"
        /// gives "96C"; no match gives "OTHER".
        /// </summary>
        public static string JcCapacity(string value) { var u = value.ToUpperInvariant(); foreach (var cap in new[] { "24C", "36C", "48C", "72C", "96C", "144C", "288C" }) if (u.Contains(cap)) return cap; return "OTHER"; }
        public static string CableCapacityFromLayer(string layer)
        {
            var u = layer.ToUpperInvariant();
            // Matches a capacity number followed later by CORE, so "FO 48 CORE" gives "48C". Only
            // the first occurrence of each number is tried, and 12 is checked last.
            foreach (var cap in new[] { "24", "36", "48", "72", "96", "144", "288", "12" }) { var i = u.IndexOf(cap, StringComparison.Ordinal); if (i >= 0 && u.IndexOf("CORE", i + cap.Length, StringComparison.Ordinal) >= 0) return cap + "C"; }
            // The fallback accepts only an exact layer such as "FO 24C". Anything else yields an
            // empty capacity.
            foreach (var cap in new[] { "12", "24", "36", "48", "72", "96", "144", "288" }) if (u == "FO " + cap + "C") return cap + "C";
            return "";
        }
    }
}
