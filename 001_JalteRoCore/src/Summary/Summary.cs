/*
 * Builds per-FDT counts and lengths from an export model and renders them as a fixed-width text
 * report with one column per FDT plus an ALL column. Quantities.From walks each distinct FDT
 * number, gathers its FATs, its cables grouped by line letter, and its slings, then tallies every
 * pole by key into an FDT bucket or the no-FDT bucket while keeping the pole handles. The reading
 * methods sum those buckets and lines for one FDT, or for all of them plus unowned poles when the
 * FDT argument is null, and PreAbdValues decides each line's type and length. Report calls these
 * readings column by column, and the static PoleRows, FlagRows and CableTypes tables fix the row
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using Polyfills;

namespace JalteRo.Core.Summary
{
    /// <summary>Counts and lengths per FDT, built from an export model.</summary>
    public sealed class Quantities
    {
        // --- FDTs and lines ------------------------------------------

        /// <summary>Every FDT in the model and everything served from it.</summary>
        public static Quantities From(ExportModel model, Preset preset, Func<ExportEntity, double> lengthOf)
        {
            Quantities q = new Quantities();
            // The preset's capacity options are copied here, so later summary work can offer FDT
            // types without the preset.
            q.FdtTypeOptions.AddRange(preset.CapacityOptions());

            // Every FDT, including ones with nothing downstream.
            foreach (ExportEntity f in model.Entities
                .Where(e => e.Type == "FDT" && e.FdtNum.HasValue)
                .GroupBy(e => e.FdtNum.Value).Select(g => g.First())
                .OrderBy(e => e.FdtNum)
                .ToList())
            {
                // Several FDT entities that share a number collapse into the first one seen, which
                // supplies Id, and FDTs are processed in ascending number order.
                int num = f.FdtNum.Value;
                // This includes every entity carrying this FDT number, the FDT itself among them,
                // so each use below filters by Type.
                List<ExportEntity> down = model.Entities
                    .Where(e => e.FdtNum == num).ToList();
                int fats = down.Count(e => e.Type == "FAT");

                // Fats counts all FATs of the FDT, including any whose line letter has no cable,
                // and the automatic FDT type is chosen from that count.
                FdtQuantity fq = new FdtQuantity
                {
                    Num = num, Id = f.Text, Fats = fats,
                    AutoFdtType = preset.CapacityFor(fats)
                };

                // Every line the FDT serves, by its own letter.
                foreach (IGrouping<string, ExportEntity> line in down
                    .Where(e => e.Type == "CABLE")
                    .GroupBy(e => e.LineLetter)          // Ordinal
                    .OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    // The line's FAT count pairs FATs with cables only by equal line letter,
                    // within this FDT.
                    int lineFats = down.Count(e => e.Type == "FAT"
                                                   && e.LineLetter == line.Key);
                    // Route is the plain sum of drawn lengths, while Calculated passes each
                    // cable's drawn length through CableLength with the line's FAT count. For
                    // example, cables of 100 and 50 give a Route of 150.
                    LineQuantity lq = new LineQuantity
                    {
                        Fdt = num, Letter = line.Key, Fats = lineFats,
                        Calculated = line.Sum(c => DesignSummary.CableLength(
                            lengthOf(c), lineFats, preset)),
                        Route = line.Sum(lengthOf),
                        AutoType = JalteRo.Core.Kml.KmlPostProcessor.FoConfigFor(lineFats).Item1
                    };
                    // Cables with an empty handle still add length but contribute no handle.
                    lq.Handles.AddRange(line.Select(c => c.Handle)
                                            .Where(h => h.Length > 0));
                    fq.Lines.Add(lq);
                }

                foreach (ExportEntity sl in down.Where(e => e.Type == "SLING"))
                {
                    // Each sling is rounded before it is summed, so two slings of 10.4 give 20
                    // rather than round(20.8) = 21.
                    fq.Sling += Math.Round(lengthOf(sl));
                    if (sl.Handle.Length > 0) fq.SlingHandles.Add(sl.Handle);
                }
                q.Fdts.Add(fq);
            }

            // Poles, each once in the model, and once per FDT.
            foreach (ExportEntity pole in model.Entities.Where(
                         e => e.Type == "POLE"))
            {
                string key = DesignSummary.PoleKey(pole);
                // A pole whose FDT number matches no collected FDT has no owner and lands in
                // PolesWithoutFdt, just like a pole with no number.
                FdtQuantity? owner = pole.FdtNum == null ? null
                    : q.Fdts.FirstOrDefault(f => f.Num == pole.FdtNum);
                Dictionary<string, int> bucket = owner?.Poles
                                                 ?? q.PolesWithoutFdt;
                // A missing key reads as 0, so the first pole of a key stores 1.
                bucket[key] = bucket.GetValueOrDefault(key) + 1;
                if (pole.Handle.Length > 0)
                {
                    // PoleHandles gathers handles regardless of owner. FdtPoleHandles is keyed on
                    // the pole's own FDT number even when no FDT with that number exists.
                    Add(q.PoleHandles, key, pole.Handle);
                    if (pole.FdtNum != null)
                        Add(
                            q.FdtPoleHandles,
                            (
                                pole.FdtNum!.Value, key
                            ),
                            pole.Handle
                        );
                }
            }
            return q;
        }

        /// <summary>
        /// Creates the list on the first handle for a key, then appends, so duplicates are kept.
        /// </summary>
        private static void Add<TKey>(Dictionary<TKey, List<string>> d,
                                      TKey key, string handle)
        {
            List<string>? list;
            if (!d.TryGetValue(key, out list)) d[key] = list = new List<string>();
            list.Add(handle);
        }

        // --- Readings -------------------------------------------------

        public int Poles(string key, int? fdt) => fdt is int n
            ? (Fdts.FirstOrDefault(f => f.Num == n)
                      ?.Poles.GetValueOrDefault(key) ?? 0)
            : Fdts.Sum(f => f.Poles.GetValueOrDefault(key))
              + PolesWithoutFdt.GetValueOrDefault(key);

        /// <summary>
        /// With a null FDT this also counts poles on no FDT, because Poles adds PolesWithoutFdt in
        /// that case.
        /// </summary>
        public int NewPoles(int? fdt)
        {
            int n = 0;
            foreach ((string key, string _, bool existing) in PoleRows)
                if (!existing) n += Poles(key, fdt);
            return n;
        }

        /// <summary>
        /// This is the same sum as NewPoles, taken over the rows marked existing.
        /// </summary>
        public int ExistingPoles(int? fdt)
        {
            int n = 0;
            foreach ((string key, string _, bool existing) in PoleRows)
                if (existing) n += Poles(key, fdt);
            return n;
        }

        /// <summary>
        /// Only the two FlagRows keys are counted here, so pole keys that appear in neither table
        /// are counted by no reading.
        /// </summary>
        public int FlaggedPoles(int? fdt) =>
            FlagRows.Sum(r => Poles(r.Key, fdt));

        public int PolesOnNoFdt => PolesWithoutFdt.Values.Sum();

        /// <summary>
        /// A null argument selects every FDT. A number that matches no FDT yields no lines.
        /// </summary>
        public IEnumerable<LineQuantity> Lines(int? fdt) =>
            Fdts.Where(f => fdt == null || f.Num == fdt.Value)
                .SelectMany(f => f.Lines);

        /// <summary>
        /// A line whose PRE ABD type is not one of CableTypes appears in no cable row of the report
        /// but still counts in CableTotal.
        /// </summary>
        public double Cable(string type, int? fdt, PreAbdValues pre) =>
            Lines(fdt).Where(l => pre.Type(l) == type).Sum(pre.Length);

        public int CableLines(string type, int? fdt, PreAbdValues pre) =>
            Lines(fdt).Count(l => pre.Type(l) == type);

        public double CableTotal(int? fdt, PreAbdValues pre) =>
            Lines(fdt).Sum(pre.Length);

        /// <summary>
        /// Sling and duct lengths are read per FDT through pre, not per line.
        /// </summary>
        public double Sling(int? fdt, PreAbdValues pre) =>
            Fdts.Where(f => fdt == null || f.Num == fdt.Value).Sum(pre.Sling);

        /// <summary>
        /// The aerial route is the cable total under the same PRE ABD values.
        /// </summary>
        public double AerialRoute(int? fdt, PreAbdValues pre) => CableTotal(fdt, pre);

        public double DuctRoute(int? fdt, PreAbdValues pre) =>
            Fdts.Where(f => fdt == null || f.Num == fdt.Value).Sum(pre.Duct);

        public double TotalRoute(int? fdt, PreAbdValues pre) =>
            AerialRoute(fdt, pre) + DuctRoute(fdt, pre);

        /// <summary>Per-FO length used for the summary rows, or null when
        /// no line of the FDT carries a PRE ABD type.</summary>
        public Dictionary<string, double>? SummaryCableRows(int fdt, PreAbdValues pre)
        {
            List<LineQuantity> lines = Lines(fdt).ToList();
            // Null is returned when no line of the FDT is typed, so callers can skip the row
            // entirely.
            if (!lines.Any(pre.Typed)) return null;
            // Every FO key starts at 0 so absent types still show. Untyped lines are added too,
            // under whatever key FoKey gives their type.
            Dictionary<string, double> row = DesignSummary.FoKeys.ToDictionary(k => k, _ => 0d);
            foreach (LineQuantity l in lines)
                row[DesignSummary.FoKey(pre.Type(l))] += pre.Length(l);
            return row;
        }

        /// <summary>
        /// This adds short lines and FDTs whose sling is short, each counted once.
        /// </summary>
        public int ShortPreAbd(int? fdt, PreAbdValues pre) =>
            Lines(fdt).Count(pre.Short)
            + Fdts.Where(f => fdt == null || f.Num == fdt.Value).Count(pre.SlingShort);

        // --- the report ------------------------------------------------

        public List<FdtQuantity> Fdts { get; } = new List<FdtQuantity>();

        /// <summary>Poles that are not on any FDT's cable: kept, never lost.</summary>
        public Dictionary<string, int> PolesWithoutFdt { get; } = new Dictionary<string, int>();

        /// <summary>Handles behind every pole count, per key and per FDT.</summary>
        public Dictionary<string, List<string>> PoleHandles { get; } = new Dictionary<string, List<string>>();
        /// <summary>
        /// Key pairs are an FDT number and a pole key, and the pole handles are listed under them.
        /// </summary>
        public Dictionary<(int Fdt, string Key), List<string>> FdtPoleHandles { get; } = new Dictionary<(int Fdt, string Key), List<string>>();

        /// <summary>The FDT types the preset offers, kept with the quantities
        /// so summary creation needs no preset of its own.</summary>
        public List<string> FdtTypeOptions { get; } = new List<string>();

        /// <summary>The report body for one design: one column per FDT
        /// and an ALL column.</summary>
        public List<string> Report(PreAbdValues pre)
        {
            // The invariant culture keeps numbers and labels free of locale separators.
            System.Globalization.CultureInfo ci =
                System.Globalization.CultureInfo.InvariantCulture;
            List<string> lines = new List<string>();

            // Each row pads the label to 24 characters, right-aligns every FDT value in 9
            // characters, then appends the ALL value, taken with a null FDT, in 10.
            string Row(string label, Func<int?, string> value) =>
                $"  {label,-24}"
                + string.Concat(Fdts.Select(f => $"{value(f.Num),9}"))
                + $"{value(null),10}";

            // The header uses the same widths as Row, with a blank label.
            lines.Add(string.Format("  {0,-24}", "") + string.Concat(Fdts
                          .Select(f => string.Format("{0,9}",
                                                     "FDT " + f.Num.ToString(ci))))
                      + string.Format("{0,10}", "ALL"));

            lines.Add("  NEW POLES");
            // Rows follow PoleRows order, split into new and existing sections by the flag.
            foreach ((string key, string label, _) in PoleRows.Where(r => !r.Existing))
                lines.Add(Row(label, f => Poles(key, f).ToString(ci)));

            lines.Add("  EXISTING POLES");
            foreach ((string key, string label, _) in PoleRows.Where(r => r.Existing))
                lines.Add(Row(label, f => Poles(key, f).ToString(ci)));

            // Flag rows get a "! " prefix and print even when every count is zero.
            foreach ((string key, string label) in FlagRows)
                lines.Add(Row("! " + label,
                              f => Poles(key, f).ToString(ci)));

            // This warning appears only when some pole had no matching FDT.
            if (PolesOnNoFdt > 0)
                lines.Add($"  ! {PolesOnNoFdt} pole label(s) on no FDT's cables");

            lines.Add(pre.On ? "  CABLE (m) - PRE ABD where typed" : "  CABLE (m)");
            foreach (string t in CableTypes)
                lines.Add(Row(t, f => Cable(t, f, pre).ToString("0", ci)));

            lines.Add(Row("Cable total", f => CableTotal(f, pre).ToString("0", ci)));
            lines.Add(Row("Sling wire", f => Sling(f, pre).ToString("0", ci)));
            lines.Add(Row("Aerial route", f => AerialRoute(f, pre).ToString("0", ci)));
            lines.Add(Row("Total route", f => TotalRoute(f, pre).ToString("0", ci)));
            // The ALL column is blank because the null FDT finds no FdtQuantity.
            lines.Add(Row(pre.On ? "FDT type (PRE ABD)" : "FDT type", f =>
            {
                FdtQuantity? fdt = f == null ? null : Fdts.FirstOrDefault(x => x.Num == f);
                return fdt == null ? "" : pre.FdtType(fdt);
            }));

            // Shorts are always counted across all FDTs, independent of columns.
            int shorts = ShortPreAbd(null, pre);
            if (shorts > 0)
                lines.Add($"  ! {shorts} PRE ABD value(s) shorter than the drawing");
            return lines;
        }

        /// <summary>The pole rows in report order; the flag marks
        /// existing poles.</summary>
        public static readonly IReadOnlyList<(string Key, string Label, bool Existing)> PoleRows =
            new[]
            {
                ("POLE_7_4", "7M 4\"", false), ("POLE_7_3", "7M 3\"", false),
                ("POLE_7_25", "7M 2.5\"", false), ("POLE_9_4", "9M 4\"", false),
                ("EMR_7_4", "EMR 7-4", true), ("EMR_7_3", "EMR 7-3", true),
                ("EMR_7_25", "EMR 7-2.5", true), ("EMR_9_4", "EMR 9-4", true),
                ("EXT_MTI", "MTI", true), ("EXT_LINKNET", "LINKNET", true),
                ("EXT_TELKOM", "TELKOM", true)
            };

        /// <summary>
        /// These keys print as warning rows after the pole sections.
        /// </summary>
        public static readonly IReadOnlyList<(string Key, string Label)> FlagRows =
            new[]
            {
                ("NEW_NOSIZE", "New, no size layer"),
                ("EXT_UNKNOWN", "Existing, owner or size unknown")
            };

        /// <summary>
        /// These labels are matched by string equality against pre.Type of each line.
        /// </summary>
        public static readonly IReadOnlyList<string> CableTypes =
            new[] { "24C/2T", "36C/3T", "48C/4T" };
    }

    /// <summary>
    /// This row holds per-sheath totals: piece count, route, slack count, length and the handles
    /// behind them.
    /// </summary>
    public sealed class SfCableRow
    {
        /// <summary>Cores of the fibre sheath. The label reads ?C when
        /// there are none, otherwise cores / 12 tubes with a floor of 1:
        /// 24 -&gt; 24C/2T, 36 -&gt; 36C/3T, 48 -&gt; 48C/4T.</summary>
        public int Cores { get; init; }

        /// <summary>
        /// Integer division floors the tube count, and 1 is the minimum. For example, 6 cores gives
        /// 6 / 12 = 0, raised to 1, which is 6C/1T.
        /// </summary>
        public string Label => Cores > 0 ? $"{Cores}C/{Math.Max(1, Cores / 12)}T" : "?C";

        public int Pieces { get; set; }
        public double Route { get; set; }
        public int Slacks { get; set; }
        public double Length { get; set; }
        public List<string> Handles { get; } = new List<string>();
    }

    /// <summary>
    /// This row is a closure tally for one capacity and existing flag, with its count and handles.
    /// </summary>
    public sealed class SfClosureRow
    {
        public string Capacity { get; init; } = "";
        public bool Existing { get; init; }
        public int Count { get; set; }
        public List<string> Handles { get; } = new List<string>();
    }
}
