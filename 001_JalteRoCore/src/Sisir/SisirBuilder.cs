using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Geo;
using JalteRo.Core.Kml;
using JalteRo.Core.Summary;
using Polyfills;

namespace JalteRo.Core.Sisir
{
    /// <summary>
    /// Builds the FDT &#8594; cable &#8594; FAT tree from edited drawing data, and does the network
    /// arithmetic.
    ///
    /// Two things need care with the real files:
    ///  - the cables are spread over several polylines per FDT, so "distances" are
    ///    measured along the chained run, not straight lines;
    ///  - FDT IDs and FAT IDs aren't always consistent. The FDT block is what you edit, so its
    ///    shown ID is the owner; a mismatch is warned about, not hidden.
    /// </summary>
    public static class SisirBuilder
    {
        const double CableTolerance = 5;    // map units: how far a cable polyline may be from a FAT point
        const double JoinTolerance  = 10;   //   ... and how far two cable polylines' ends may be for a join

        public static SisirResult Build(DrawingData data, SisirRules rules,
                                        Func<XY, LonLat?> toLonLat = null,
                                        IReadOnlyDictionary<string, double> feederMeters = null)
        {
            var result = new SisirResult();
            void warn(string m, XY? at = null) => result.Warnings.Add(new SisirWarning(m, at));
            var copies = DesignCopies.Detect(data.Fats);
            if (copies.HasValue)
                warn(DesignCopies.Message(copies.Value, "FAT IDs"), data.Fats.MinBy(f => f.Point.X)?.Point);

            // One SISIR FDT record per FDT block. The id scheme is decided per block below,
            // as drawings mix MTI (SiLTM) and standard FDT IDs.
            var fdts = new List<(FdtBlock block, IdScheme scheme, SisirFdt fdt)>();
            foreach (var b in data.Fdts)
            {
                var scheme = IdParser.IsMtiFdtId(b.Id) ? IdScheme.Mti : IdScheme.Std;
                // Duplicate FDT IDs are compared ignoring case, and the first block kept; its
                // shown ID, not its ID, names the record.
                if (fdts.Any(f => f.block.Id.Equals(b.Id, StringComparison.OrdinalIgnoreCase)))
                    warn($"FDT {b.Id} is in the selection twice (design copy?) - the first one is used", b.Point);
                else
                    fdts.Add((b, scheme,
                              new SisirFdt { Id = b.ShownId, Point = b.Point,
                                             Number = IdParser.ParseFdtNumber(b.Id, scheme),
                                             LonLat = toLonLat?.Invoke(b.Point) }));
            }
            var cables = new Dictionary<(SisirFdt fdt, int), SisirCable>();

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mismatched = new HashSet<string>();
            foreach (var fat in data.Fats)
            {
                if (!seen.Add(fat.Id)) { warn($"FAT {fat.Id} is in the selection twice - the first one is used", fat.Point); continue; }

                // Owner is resolved by prefix first; the match by number is a fallback that only
                // applies to MTI FDTs and only when exactly one of them matches.
                var owner = Owner(fat, fdts, out var parts, out var byNumber);
                if (owner is null || parts.Line.Length == 0) { warn($"FAT {fat.Id}: no FDT with this ID prefix in the selection - left out of the diagram", fat.Point); continue; }
                // The mismatch warning is issued once per FDT, however many of its FATs were
                // matched by number.
                if (byNumber && mismatched.Add(owner.Id))
                    warn($"FDT {owner.Id}: its FATs are named {parts.Prefix}-... - FDT ID and FAT IDs differ, check the FDT block", owner.Point);

                // The line letter becomes the cable number: A is 1, B is 2. Only the first
                // character of the line is used.
                int number = parts.Line[0] - 'A' + 1;
                var key = (owner, number);
                if (!cables.TryGetValue(key, out var cable))
                    cables[key] = cable = new SisirCable { Number = number, Letter = parts.Line };

                cable.Fats.Add(new SisirFat { Id = fat.Id, Seq = IdParser.Atoi(parts.Sequence), Point = fat.Point,
                                              LonLat = toLonLat?.Invoke(fat.Point) });
            }

            // Attach each cable polyline to the one cable whose FATs it passes. A drawn design may
            // keep design copies of a network, so assigning every polyline to every cable of the
            // same letter would double-count it. A polyline goes to the cable with the most FATs
            // within tolerance of it; on a tie, to the one it passes closest.
            var route = cables.Values.ToDictionary(c => c, _ => new List<PolylineData>());
            foreach (var poly in data.Cables)
            {
                SisirCable best = null; int hits = 0; double gap = double.MaxValue;
                foreach (var c in cables.Values)
                {
                    int n = 0; double g = double.MaxValue;
                    foreach (var f in c.Fats)
                    {
                        // Distance is taken to the nearest vertex, not to the segment, so a FAT
                        // beside a long straight segment between distant vertices does not count
                        // as a hit.
                        var d = poly.Vertices.Min(v => Planar.Distance(v, f.Point));
                        if (d < CableTolerance) { n++; g = Math.Min(g, d); }
                    }
                    // A polyline only counts for a cable with at least one FAT within tolerance;
                    // more hits wins, and equal hits go to the smaller closest distance. A
                    // polyline near no FAT is dropped.
                    if (n > 0 && (n > hits || (n == hits && g < gap))) { best = c; hits = n; gap = g; }
                }
                if (best != null) route[best].Add(poly);
            }

            foreach (var (block, scheme, fdt) in fdts)
            {
                var mine = cables.Where(kv => kv.Key.fdt == fdt).Select(kv => kv.Value);
                foreach (var cable in mine.OrderBy(c => c.Number))
                {
                    fdt.Cables.Add(cable);
                    // FATs are ordered by sequence, with duplicate sequences ordered by ID, so
                    // port and core allocation is deterministic.
                    cable.Fats.Sort((a, b) => a.Seq == b.Seq ? string.CompareOrdinal(a.Id, b.Id) : a.Seq.CompareTo(b.Seq));
                    CheckNumbers(fdt, cable, warn);
                    Measure(fdt, cable, route[cable], rules, toLonLat, warn);
                }

                Allocate(fdt, rules, warn);
                // An FDT without a feeder entry uses 0 m, so its power depends on chainage alone.
                ApplyFeeder(fdt, feederMeters != null && feederMeters.TryGetValue(fdt.Id, out var fm) ? fm : 0, rules);
                if (fdt.Cables.Count == 0) warn($"FDT {fdt.Id}: no FATs found for it", fdt.Point);
            }

            // FDTs with no FATs are warned about above but left out of the result.
            result.Fdts.AddRange(fdts.Select(f => f.fdt).Where(f => f.Cables.Count > 0));
            return result;
        }

        // Which FDT owns a FAT: the one whose ID is the prefix; or, when FDT IDs and FAT prefixes
        // don't line up, the only MTI FDT whose number matches the number in the FAT's prefix.
        static SisirFdt Owner(FatBlock fat, List<(FdtBlock block, IdScheme scheme, SisirFdt fdt)> fdts, out FatIdParts parts, out bool byNumber)
        {
            byNumber = false;
            foreach (var (b, s, f) in fdts)
            {
                var p = IdParser.ParseFatId(fat.Id, s);
                if (p.Line.Length > 0 && p.Prefix.Equals(b.Id, StringComparison.OrdinalIgnoreCase)) { parts = p; return f; }
            }

            parts = IdParser.ParseFatId(fat.Id, IdScheme.Mti);
            if (parts.Line.Length > 0)
            {
                int no = IdParser.ParseFdtNumber(parts.Prefix, IdScheme.Mti);
                var mti = fdts.Where(f => f.scheme == IdScheme.Mti && IdParser.ParseFdtNumber(f.block.Id, IdScheme.Mti) == no).ToList();
                if (mti.Count == 1) { byNumber = true; return mti[0].fdt; }
            }
            parts = new FatIdParts("", "", "");
            return null;
        }

        static void CheckNumbers(SisirFdt fdt, SisirCable cable, Action<string, XY?> warn)
        {
            var dupes = cable.Fats.GroupBy(f => f.Seq).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (dupes.Count > 0)
                warn($"{fdt.Id} {cable.Name}: FAT number(s) {string.Join(", ", dupes.Select(d => $"A{d:00}"))} used twice", cable.Fats[0].Point);
            // Gaps are checked from 1 up to the highest sequence; numbers above the highest are
            // not reported.
            var missing = Enumerable.Range(1, cable.Fats.Count == 0 ? 0 : cable.Fats.Max(f => f.Seq)).Where(i => cable.Fats.All(f => f.Seq != i)).ToList();
            if (missing.Count > 0)
                warn($"{fdt.Id} {cable.Name}: FAT number(s) {string.Join(", ", missing.Select(d => $"A{d:00}"))} missing", cable.Fats[0].Point);
        }

        /// <summary>One cable: chain its polylines, measure route length, derive chainage.</summary>
        static void Measure(SisirFdt fdt, SisirCable cable, List<PolylineData> polys, SisirRules rules,
                            Func<XY, LonLat?> toLonLat, Action<string, XY?> warn)
        {
            int fats = cable.Fats.Count;
            if (polys.Count == 0)
            {
                // No cable polyline follows this cable's FATs - fall back to straight lines
                // and say so.
                warn($"{fdt.Id} {cable.Name}: no cable polyline passes its FATs - distances are straight lines from the FDT", cable.Fats[0].Point);
                cable.Path.Add(fdt.Point);
                cable.Path.AddRange(cable.Fats.Select(f => f.Point));
            }
            else
            {
                cable.Path.AddRange(Chain(fdt.Point, polys, out bool gaps));
                if (gaps) warn($"{fdt.Id} {cable.Name}: its {polys.Count} cable polylines don't join end to end - distances may be off", cable.Fats[0].Point);
            }

            double straight = Planar.Length(cable.Path);
            double routed = polys.Count == 0 ? straight : polys.Sum(p => RouteLength(p.Vertices, toLonLat));
            cable.Route = routed;
            // Slack is applied per polyline, so each piece gets its own rounding, its own (1 +
            // FATs) allowance and its own rounded-up tolerance; the total is larger than slack on
            // the summed route.
            cable.Length = polys.Count == 0 ? Slack(routed, fats, rules) : polys.Sum(p => Slack(RouteLength(p.Vertices, toLonLat), fats, rules));
            cable.Layer = polys.FirstOrDefault()?.Layer ?? "";
            cable.Cores = DesignSummary.CoresOf(cable.Layer);
            // When the layer name gives no core count, the count comes from the configuration for
            // this many FATs, taking the text before the first 'C' as the number.
            if (cable.Cores <= 0) cable.Cores = int.Parse(KmlPostProcessor.FoConfigFor(fats).Item1.Split('C')[0]);

            // chainage: straight-line along the chain, scaled so the far FAT equals the routed length
            double scale = straight > 0 && polys.Count > 0 ? routed / straight : 1;
            double alongFdt = Planar.PositionAlong(fdt.Point, cable.Path);
            // Chainage is measured from the FDT's own projection onto the path, so a path starting
            // short of or past the FDT still gives distances from the FDT.
            foreach (var f in cable.Fats) f.Chainage = Math.Abs(Planar.PositionAlong(f.Point, cable.Path) - alongFdt) * scale;
        }

        static double RouteLength(List<XY> v, Func<XY, LonLat?> toLonLat)
        {
            if (toLonLat != null)
            {
                var geo = v.Select(toLonLat).ToList();
                // Geodesic length is used only when every vertex converts; one unconvertible
                // vertex drops the whole polyline back to planar map units.
                if (geo.All(x => x != null)) return Geodesy.PathLength(geo.Select(x => x.Value).ToList());
            }
            return Planar.Length(v);
        }

        // round to whole metres, then a slack allowance of (1 + FATs) units,
        // plus the tolerance % rounded up.
        static double Slack(double route, int fats, SisirRules r)
        {
            // Example: a 123.4 m route with 3 FATs and 2 m slack per unit gives 123 + 4 * 2 = 131;
            // with 5 % tolerance, 131 + ceil(6.55) = 138.
            double basic = Math.Round(route) + (1 + fats) * r.SlackPerUnit;
            return basic + Math.Ceiling(basic * r.TolerancePercent / 100.0);
        }

        /// <summary>
        /// Join one cable's polylines in a continuous run, starting at the end nearest the
        /// FDT, each next piece the one whose end is nearest the run's end. Pieces drawn the
        /// opposite way are reversed; a join wider than the join tolerance is reported as a gap.
        /// </summary>
        static List<XY> Chain(XY fdt, List<PolylineData> polys, out bool gaps)
        {
            gaps = false;
            var left = polys.Select(p => p.Vertices).ToList();
            // The first piece is the one with an end nearest the FDT; it is reversed if its far
            // end is the nearer one, so the run always starts at the FDT side.
            var first = left.OrderBy(v => Math.Min(Planar.Distance(v[0], fdt), Planar.Distance(v[^1], fdt))).First();
            left.Remove(first);
            var chain = Planar.Distance(first[0], fdt) <= Planar.Distance(first[^1], fdt) ? first.ToList() : first.AsEnumerable().Reverse().ToList();

            while (left.Count > 0)
            {
                var end = chain[^1];
                var next = left.OrderBy(v => Math.Min(Planar.Distance(v[0], end), Planar.Distance(v[^1], end))).First();
                left.Remove(next);
                bool along = Planar.Distance(next[0], end) <= Planar.Distance(next[^1], end);
                // A gap is only flagged, never blocked; the piece is still appended, so the path
                // jumps across the gap.
                if (Math.Min(Planar.Distance(next[0], end), Planar.Distance(next[^1], end)) > JoinTolerance) gaps = true;
                chain.AddRange(along ? next : next.AsEnumerable().Reverse());
            }
            return chain;
        }

        /// <summary>Power at tap per FAT from the feeder length plus chainage along the cable.</summary>
        public static void ApplyFeeder(SisirFdt fdt, double feederMeters, SisirRules rules)
        {
            foreach (var f in fdt.Fats) f.Dbm = rules.Power.At(feederMeters + f.Chainage);
        }

        /// <summary>Tubes, cores, port / splitter / output positions; warns where a cable is full.</summary>
        public static void Allocate(SisirFdt fdt, SisirRules r, Action<string, XY?> warn = null)
        {
            // Ports run on across all cables of the FDT in cable-number order, so splitters are
            // shared between cables.
            int port = 0;
            foreach (var c in fdt.Cables)
            {
                int tubes = c.Tubes(r);
                // Extra FATs are still given ports and splitter outputs below; only tube and cores
                // are left unset.
                if (c.Fats.Count > c.Capacity(r) && warn != null)
                    warn($"{fdt.Id} {c.Name}: {c.Fats.Count} FATs, but a {c.Cores}-core cable holds {c.Capacity(r)} " +
                         $"({r.FatsPerTube} per tube) - FATs after {c.Capacity(r)} get no core", c.Fats[0].Point);
                for (int i = 1; i <= c.Fats.Count; i++)
                {
                    var f = c.Fats[i - 1];
                    int tube = (i - 1) / r.FatsPerTube + 1;
                    if (tube <= tubes)
                    {
                        f.Tube = tube;
                        // Example: with 12 FATs per tube and 2 cores per FAT, the 14th FAT is in
                        // tube 2, cores 3 to 4.
                        f.CoreA = (i - 1) % r.FatsPerTube * r.CoresPerFat + 1;
                        f.CoreB = f.CoreA + r.CoresPerFat - 1;
                        for (int k = f.CoreA; k <= f.CoreB; k++) c.ByNumber[(tube - 1) * r.CoresPerTube + k] = f;
                    }
                    port++;
                    f.Port = port;
                    // Example: with 8 FATs per splitter and 2 outputs per FAT, port 10 is on
                    // splitter 2, outputs 3 to 4.
                    f.Splitter = (port - 1) / r.FatsPerSplitter + 1;
                    f.OutA = (port - 1) % r.FatsPerSplitter * r.FatOutputs + 1;
                    f.OutB = f.OutA + r.FatOutputs - 1;
                }
            }
        }
    }
}
