using System.Linq;

namespace JalteRo.Core.Hpdb
{
    /// <summary>
    /// Conventions of the HPDB-IT homepass workbook: header captions, fills and column widths, homepass codes,
    /// Indonesian addresses, and the fill-down of per-line cluster / cable / port fields.
    /// </summary>
    public static class HpdbItFormat
    {
        public const string HomepassType = "FTTH";                            // TYPE OF CUSTOMER, every row: a homepass is always FTTH
        public const string LastHomepassFill = "#FFFF00";                     // the Homepass sheet's last row is highlighted yellow

        /// <summary>Header fill per column group (1-based): cols 17–22 (FAT) green, 23–28 (FDT) peach, others blue.</summary>
        public static string HeaderFill(int column) => column is >= 17 and <= 22 ? "#C6E0B4"
                                                     : column is >= 23 and <= 28 ? "#F8CBAD"
                                                     : "#B4C6E7";

        /// <summary>HP NAME convention: <c>{FDT}-H-NNNNNN</c>, zero-padded to 6.</summary>
        public static string HomepassCode(string fdtId, int n) => fdtId + "-H-" + n.ToString("000000", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>FAT port slots per FAT box.</summary>
        public const int TotalPortFat = 16;

        /// <summary>First RW number of a FAT cluster name: "Kenangan AB RW.010" → 10, "851. KOYA RW 06" → 6,
        /// "RW.004 Unregmon 05" → 4. Null = no recognisable RW (never guessed).</summary>
        public static int? RwFromCluster(string cluster)
        {
            // Leading zeros are skipped by the pattern, so "RW.010" and "RW 10" both give 10. The
            // word boundary keeps letters run into "RW" from matching, and only the first match
            // counts.
            var m = System.Text.RegularExpressions.Regex.Match(cluster ?? "", @"\bRW\.?\s*0*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        /// <summary>Port count from an FDT's fdt_type — "144 F.O 8 Tube 12 Core" → 144, "Mini II-8" → 8.</summary>
        public static int FdtPorts(string fdtType)
        {
            // The first run of digits anywhere in the text is the port count, so "144 F.O 8 Tube"
            // gives 144 and not 8. A type with no digits gives 0.
            var m = System.Text.RegularExpressions.Regex.Match(fdtType ?? "", @"(\d+)");
            return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>HP ADDRESS: road (Jl. prefix unless a gang), Kel., Kec., city, then province and postal code,
        /// comma-joined. An "unnamed road" is dropped. Skipping a blank part skips its comma too, so parts can be
        /// passed through unfiltered.</summary>
        public static string Address(string road, string subdistrict, string district, string city, string province, string postal)
        {
            var parts = new System.Collections.Generic.List<string>();
            // A road that is only "unnamed road" or "unnamed rd." is left out, and its comma goes
            // with it.
            if (!string.IsNullOrWhiteSpace(road) && !System.Text.RegularExpressions.Regex.IsMatch(road.Trim(), @"^unnamed\s+r(oa)?d\.?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // Any existing "Jalan", "Jln." or "Jl." is stripped before "Jl. " is added, so
                // "Jl. Merdeka" does not become "Jl. Jl. Merdeka".
                var r = System.Text.RegularExpressions.Regex.Replace(road.Trim(), @"^(jalan|jln\.?|jl\.?)\s*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                parts.Add(System.Text.RegularExpressions.Regex.IsMatch(r, @"^(gg\b|gang\b)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? r : "Jl. " + r);  // Jl., none for gg / gang
            }
            if (!string.IsNullOrWhiteSpace(subdistrict)) parts.Add(Prefixed(subdistrict, "Kel.", "kelurahan", "desa", "kel."));
            if (!string.IsNullOrWhiteSpace(district))    parts.Add(Prefixed(district, "Kec.", "kecamatan", "kec."));
            if (!string.IsNullOrWhiteSpace(city))        parts.Add(city.Trim());
            // Province and postal code share one part, separated by a space and not a comma. When
            // both are blank the part is dropped.
            var provPostal = ((province ?? "").Trim() + " " + (postal ?? "").Trim()).Trim();
            if (provPostal.Length > 0)                   parts.Add(provPostal);
            return string.Join(", ", parts);
        }
        /// <summary>"Kelurahan SIPIRI"+"Kel." → "Kel. SIPIRI"; "Kecamatan Temayang"+"Kec." → "Kec. Temayang";
        /// "Kel. Taniwel" stays. The prefix is normalised, not stacked.</summary>
        private static string Prefixed(string name, string prefix, params string[] known)
        {
            var rest = name.Trim();
            foreach (var k in known)
                if (rest.StartsWith(k + " ", System.StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(k.Length + 1).Trim();
            return prefix + " " + rest;
        }

        /// <summary>
        /// Six decimals in the invariant culture, so the decimal separator is always a point,
        /// whatever the machine's locale.
        /// </summary>
        public static string Coord(double v) => v.ToString("F6", System.Globalization.CultureInfo.InvariantCulture); // ~0.1 m

        /// <summary>Cluster / SF-cable / OLT / OTB fill down the lines: a blank cell takes the value above, but only
        /// within the same FDT. The first line of an FDT falls back to <paramref name="defaultCluster"/> for the
        /// cluster and to "" for the rest.</summary>
        public static System.Collections.Generic.List<HpdbItLine> FillDown(System.Collections.Generic.IEnumerable<HpdbItLine> lines, string defaultCluster)
        {
            var result = new System.Collections.Generic.List<HpdbItLine>();
            HpdbItLine prev = null;
            foreach (var l in lines)
            {
                // Lines are compared to the previous line only. This means the input must already
                // be grouped by FDT, or inheriting stops at each change of FDT.
                var sameFdt = prev != null && string.Equals(prev.FdtId, l.FdtId, System.StringComparison.OrdinalIgnoreCase);
                // A blank cell takes the already-filled value from the line above, so one value
                // carries down through any number of blank lines in the same FDT.
                string Pick(string v, System.Func<HpdbItLine, string> above, string fallback) => v.Trim().Length > 0 ? v.Trim() : (sameFdt ? above(prev) : fallback);  //동일-FDT: 위 셀 상속(결측 셀인 채), 첫 줄만 fallback
                var filled = new HpdbItLine
                {
                    FdtId = l.FdtId, Line = l.Line,
                    Cluster = Pick(l.Cluster, p => p.Cluster, defaultCluster),
                    SfCable = Pick(l.SfCable, p => p.SfCable, ""),
                    OltPort = Pick(l.OltPort, p => p.OltPort, ""),
                    OtbPort = Pick(l.OtbPort, p => p.OtbPort, "")
                };
                result.Add(filled);
                // prev is set to the filled line, not the raw one, so the next line inherits the
                // filled value.
                prev = filled;
            }
            return result;
        }

        /// <summary>The filled line for (fdt, line), matched by <see cref="LineKey"/>; a new line holding only
        /// those two values when none matches. Callers pass a FillDown() result.</summary>
        public static HpdbItLine For(System.Collections.Generic.IEnumerable<HpdbItLine> filled, string fdtId, string line) =>
            filled.FirstOrDefault(l => string.Equals(l.FdtId, fdtId, System.StringComparison.OrdinalIgnoreCase) && string.Equals(LineKey(l.Line), LineKey(line), System.StringComparison.OrdinalIgnoreCase))
            ?? new HpdbItLine { FdtId = fdtId, Line = line };

        /// <summary>Normalised line key: the leading "LINE xxx" token, upper-cased with whitespace folded to single
        /// spaces; otherwise the whole trimmed, upper-cased name. Use on both sides of any (fdt, line) join.</summary>
        public static string LineKey(string lineFolder)
        {
            // Only the first two tokens of "LINE xxx" count, so "LINE 01 extra" and "line   01"
            // both become "LINE 01".
            var m = System.Text.RegularExpressions.Regex.Match(lineFolder.Trim(), @"^(LINE\s+\S+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return m.Success ? System.Text.RegularExpressions.Regex.Replace(m.Groups[1].Value.ToUpperInvariant(), @"\s+", " ") : lineFolder.Trim().ToUpperInvariant();
        }

        /// <summary>Column widths of the Homepass sheet, one per header.</summary>
        public static readonly double[] Widths =
        {
            4.09, 21.45, 10.91, 26.54, 14.45, 14.54, 20.63, 18.09, 69.36,
            11.54, 18.91, 8.45, 9.36, 17, 18.45, 19.09, 24.82, 16.18,
            39.45, 15.91, 18.18, 76, 14.09, 9.82, 47.73, 14.82, 13,
            82.54, 20.09, 13.63, 26.54, 62.63, 11.18, 13.91, 17.09, 72.45,
            15.36, 22.09, 21.09, 19.36, 20.54,
        };

        /// <summary>Homepass sheet header row, one caption per column.</summary>
        public static readonly string[] Headers =
        {
            "NO","HOMEPASS CODE","AREA","CLUSTER","PROVINCE","CITY","KECAMATAN","KELURAHAN","HP ADDRESS",
            "BLOCK","HOME NUMBER","RT","RW","POSTAL CODE","LONGITUDE","LATITUDE",
            "FAT CODE","TOTAL PORT FAT","CABLE CODE","LONGITUDE","LATITUDE","ADDRESS",
            "FDT CODE","FDT PORT","CABLE CODE","LONGITUDE","LATITUDE","ADDRESS",
            "OLT CODE","OLT PORT","OTB PORT","CABLE CODE","LONGITUDE","LATITUDE",
            "SITE","ADDRESS","RFS DATE","TYPE OF CUSTOMER","TYPE OF SEGMENT","HOMEPASS TYPE","MITRA"
        };
    }
}
