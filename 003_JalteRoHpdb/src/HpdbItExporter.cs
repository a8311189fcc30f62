/*
 * Writes the IT-format HP-balancing workbook, one worksheet per FDT group. Before any sheet is
 * written, per-line values are filled down and a single shared area is chosen by majority vote
 * over the geocoded FAT and FDT points. That area supplies the province, city, district,
 * subdistrict and postcode columns on every row, while only the road changes per FAT. Each sheet
 * gets a styled header row, then one row per connected homepass numbered across the whole FDT. The
 * workbook is saved, then passed to XlsxStyleFlags.Fix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using JalteRo.Core.Hpdb;

namespace JalteRo.Hpdb
{
    /// <summary>
    /// Writes the HP-balancing template in the IT format. This is its own exporter — it never
    /// shares cell-writing code with <see cref="HpdbExporter"/>. The columns are laid out per
    /// <see cref="HpdbItFormat"/>.
    /// </summary>
    public sealed class HpdbItExporter
    {
        /// <summary>
        /// Queried once per point in AreaOf and again once per FAT and per located FDT when the
        /// rows are written.
        /// </summary>
        private readonly IGeocoder _geo;
        public HpdbItExporter(IGeocoder geocoder) { _geo = geocoder; }

        // ----------------------------- area -----------------------------

        /// <summary>The single shared area for the whole workbook: the most frequent area among the
        /// FAT and FDT locations. Other subdistricts found are reported in the log.</summary>
        private Area AreaOf(HpdbData data, Action<string> log)
        {
            // Every FAT location is taken as present, while FDT locations are added only when
            // non-null.
            var pts = data.FdtGroups
                .SelectMany(g => g.Lines.SelectMany(l => l.Fats.Select(f => f.Location)))
                .Concat(data.FdtGroups.Where(x => x.FdtLocation != null).Select(x => x.FdtLocation))
                .ToList();
            // Addresses without a subdistrict are dropped. The other parts are trimmed and nulls
            // become "", so records built from the same place compare equal in the grouping below.
            var all = pts
                .Select(p => _geo.GetFullAddress(p.Latitude, p.Longitude))
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Subdistrict))
                .Select(a => new Area(a.Subdistrict.Trim(), a.District?.Trim() ?? "", a.City?.Trim() ?? "",
                                      a.Province?.Trim() ?? "", a.PostalCode?.Trim() ?? ""))
                .ToList();
            // With no usable address, every area column and the area part of each address line is
            // empty.
            if (all.Count == 0) return Area.None;

            // Grouping uses record value equality over all five fields. OrderByDescending is
            // stable, so among equal counts the first-seen area wins. For example, 7 points in one
            // area and 3 in another pick the first and log "7 of 10".
            var ranked = all.GroupBy(a => a).OrderByDescending(g => g.Count()).ToList();
            var best = ranked[0].Key;

            // Other subdistricts seen on the route, best-first.
            var others = all.Where(a => a != best).GroupBy(a => a.Subdistrict, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ToList();
            if (log != null)
                log($"  Area for every row: {best.Line(null)} ({ranked[0].Count()} of {all.Count} points)"
                    + (others.Count > 0 ? " - also found (not used): "
                       + string.Join(", ", others.Select(g => $"{g.Key} ({g.Count()})")) : ""));
            return best;
        }

        private string Road(double lat, double lon)
        {
            // Only the road comes from the per-point lookup; every other address part comes from
            // the shared area.
            return _geo.GetFullAddress(lat, lon)?.Road; // null when none
        }

        /// <summary>
        /// Strips at most one prefix, the first match in array order, then trims and uppercases.
        /// "Kecamatan Cibodas" becomes "CIBODAS", and an empty or whitespace name becomes "".
        /// </summary>
        private static string Clean(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            string s = name.Trim();
            foreach (var prefix in new[] { "KOTA ", "KECAMATAN ", "KEC. ", "REGENCY ", "KAB. ", "KABUPATEN ", "KELURAHAN ", "KEL. ", "DESA " })
            {
                if (s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    s = s.Substring(prefix.Length);
                    break;
                }
            }
            return s.Trim().ToUpperInvariant();
        }

        // ------------------------- the file -------------------------

        /// <summary>Writes one sheet per FDT — row 1 is the column header, data starts on row 2.</summary>
        public void Write(HpdbData data, string outputPath, HpdbOptions o, string defaultCluster, Action<string> log = null)
        {
            // An empty extraction is rejected before any geocoding or file creation.
            if (data.FdtGroups.Count == 0) throw new InvalidOperationException("No FDT groups found in KML data");

            // Missing IT values fall back to a default object. Lines are filled down before any
            // lookup, so HpdbItFormat.For sees values already completed from the rows above.
            var it = o.It ?? new HpdbItValues();
            // Fill-down applied up front so a blank row takes what is implied by the ones above
            var lines = HpdbItFormat.FillDown(it.Lines, defaultCluster);
            var area = AreaOf(data, log);

            using (var wb = new XLWorkbook())
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in data.FdtGroups)
                {
                    // The sheet name comes from FdtId, or from GroupId when FdtId is empty.
                    var sheet = SheetName(g.FdtId.Length > 0 ? g.FdtId : g.GroupId);
                    // On a case-insensitive name clash, suffixes " (2)", " (3)", and so on are
                    // tried, trimming the stem so the total stays within 31 characters. Two groups
                    // named "FDT-A" produce "FDT-A" and "FDT-A (2)".
                    for (int n = 2; !names.Add(sheet); n++)
                    {
                        string suffix = $" ({n})";
                        string stem = SheetName(g.FdtId);
                        sheet = stem.Substring(0, Math.Min(stem.Length, 31 - suffix.Length)) + suffix; // numbered rather than dropped
                    }
                    WriteSheet(wb.Worksheets.Add(sheet), g, it, lines, defaultCluster, area, log);
                }
                wb.SaveAs(outputPath);
                // Runs on the saved file, after SaveAs has written it to disk.
                XlsxStyleFlags.Fix(outputPath);
            }
        }

        // Excel sheet names cap at 31 chars and can't hold : \ / ? * [ ]
        private static string SheetName(string name)
        {
            // Replaces each forbidden character with "_" and then cuts the name to 31 characters,
            // so "A/B" becomes "A_B".
            string s = Regex.Replace(name, @"[:\\/?*\[\]]", "_");
            return s.Length <= 31 ? s : s.Substring(0, 31);
        }

        private void WriteSheet(IXLWorksheet ws, FdtGroupInfo g, HpdbItValues it, List<HpdbItLine> lines,
            string defaultCluster, Area area, Action<string> log)
        {
            var headers = HpdbItFormat.Headers;
            for (int c = 1; c <= headers.Length; c++)
            {
                var cell = ws.Cell(1, c);
                cell.Value = headers[c - 1];
                // Header styling — Arial 10 with the template fills, left-aligned.
                var hs = cell.Style;
                hs.Font.FontName = "Arial";
                hs.Font.FontSize = 10;
                hs.Fill.BackgroundColor = XLColor.FromHtml(HpdbItFormat.HeaderFill(c));
                hs.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                Border(hs);
                ws.Column(c).Width = HpdbItFormat.Widths[c - 1];
            }
            // The column count, fills and widths all come from HpdbItFormat, so headers and row
            // values must keep the same order.
            ws.Row(1).Height = 12.5; // template row height

            // The FDT's own address line.
            string serviceArea = g.FdtLocation != null
                ? area.Line(Road(g.FdtLocation.Latitude, g.FdtLocation.Longitude))
                : area.Line(null);

            // The description is preferred over the type, and the generator overwrites both from
            // the navigator. A result of zero or less leaves the ports column blank.
            int ports = HpdbItFormat.FdtPorts(g.FdtDescription.Length > 0 ? g.FdtDescription : g.FdtType);
            // Data starts on row 2 under the header. seq runs across every line and FAT of this
            // FDT, so the homepass codes are numbered per sheet.
            int dataRow = 2, seq = 0;

            foreach (var line in g.Lines)
            {
                // Per-line values supply the cluster, SF cable and OLT/OTB ports. A blank cluster
                // falls back to the cluster from the file name, and RW is derived from whichever
                // cluster is used.
                var pick = HpdbItFormat.For(lines, g.FdtId, line.LineName);
                string kop = pick.Cluster.Length > 0 ? pick.Cluster : defaultCluster;
                int? rw = HpdbItFormat.RwFromCluster(kop);

                foreach (var fat in line.Fats)
                {
                    // The road is looked up once per FAT, and that address line is shared by all
                    // of its homepass rows.
                    string fatArea = area.Line(Road(fat.Location.Latitude, fat.Location.Longitude));
                    // This only logs; the rows written depend on ConnectedHps, not on NumHps.
                    if (fat.NumHps == 0)
                        log?.Invoke($"  {fat.FatId}: no homepass - no rows");

                    // The count of connected homepasses lets the loop recognise the FAT's last
                    // row.
                    int total = fat.ConnectedHps.Count;
                    int fatSeq = 0;
                    foreach (var hp in fat.ConnectedHps.Values)
                    {
                        seq++;
                        fatSeq++;
                        // This array's order is the column order, so element 37 is the RFS date.
                        // Nulls and empty strings become blank cells, and column 18 always holds
                        // 16.
                        var values = new object[]
                        {
                            seq, HpdbItFormat.HomepassCode(g.FdtId, seq), it.Area, kop, Clean(area.Province), Clean(area.City),
                            Clean(area.District), Clean(area.Subdistrict),
                            fatArea, null, hp.Name, null, rw, Postal(area.Postal),
                            hp.Location != null ? HpdbItFormat.Coord(hp.Location.Longitude) : "",
                            hp.Location != null ? HpdbItFormat.Coord(hp.Location.Latitude) : "",
                            fat.FatId, 16, line.CableName,
                            HpdbItFormat.Coord(fat.Location.Longitude), HpdbItFormat.Coord(fat.Location.Latitude),
                            fatArea, g.FdtId, ports > 0 ? (object)ports : null,
                            pick.SfCable,
                            g.FdtLocation != null ? HpdbItFormat.Coord(g.FdtLocation.Longitude) : "",
                            g.FdtLocation != null ? HpdbItFormat.Coord(g.FdtLocation.Latitude) : "",
                            serviceArea,
                            it.OltCode, pick.OltPort, pick.OtbPort, it.FeederCable, it.OltLongitude, it.OltLatitude,
                            it.Site, it.OltAddress, it.RfsDate, null, null,
                            "FTTH", it.Mitra
                        };
                        // Every data cell gets the same font, left alignment and thin border.
                        for (int c = 1; c <= values.Length; c++)
                        {
                            var cell = ws.Cell(dataRow, c);
                            Set(cell, values[c - 1]);
                            var style = cell.Style;
                            style.Font.FontName = "Calibri";     // the data body font — Calibri 10
                            style.Font.FontSize = 10;            // (the header row alone is Arial)
                            style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                            Border(style);
                            // Only the last homepass row of each FAT is filled yellow. A FAT with
                            // no connected homepasses writes no rows and so gets no highlight.
                            if (fatSeq == total)
                                style.Fill.BackgroundColor = XLColor.FromHtml("#FFFF00"); // last HP of each FAT is highlighted
                        }
                        // Number formats are set per row after the values are written.
                        ws.Cell(dataRow, 37).Style.NumberFormat.Format = "dd/mm/yyyy"; // RFS date
                        foreach (int c in new[] { 20, 21, 26, 27, 30, 31, 33, 34 }) // columns stored as text
                            ws.Cell(dataRow, c).Style.NumberFormat.Format = "@";
                        dataRow++;
                    }
                }
            }

            // Rows written on this sheet equal the final row index minus the starting row 2.
            log?.Invoke($"  {g.FdtId}: {dataRow - 2} homepass rows");
        }

        private static object Postal(string p)
        {
            // "40135" is stored as the number 40135, while an empty or non-numeric postcode stays
            // a string.
            return int.TryParse(p, out int n) ? (object)n : p; // postcode as a number when it parses
        }

        private static void Set(IXLCell cell, object v)
        {
            // Null and "" become truly blank cells, int and DateTime keep their types, and
            // anything else is written as its ToString text.
            switch (v)
            {
                case null: cell.Value = Blank.Value; break;
                case string s: if (s.Length == 0) cell.Value = Blank.Value; else cell.Value = s; break;
                case int i: cell.Value = i; break;
                case DateTime d: cell.Value = d; break;
                default: cell.Value = v.ToString(); break;
            }
        }

        private static void Border(IXLStyle st)
        {
            // All four edges get a thin border, for the header and data cells alike.
            st.Border.TopBorder = st.Border.BottomBorder = st.Border.LeftBorder = st.Border.RightBorder = XLBorderStyleValues.Thin;
        }

        /// <summary>An area, as the service-area line plus the separate columns.</summary>
        private sealed record Area(string Subdistrict, string District, string City, string Province, string Postal)
        {
            /// <summary>
            /// The all-empty area used when no point yields a subdistrict.
            /// </summary>
            public static readonly Area None = new Area("", "", "", "", "");

            /// <summary>
            /// The road may be null; the rest of the address line always comes from this shared
            /// area.
            /// </summary>
            public string Line(string road)
            {
                return HpdbItFormat.Address(road, Subdistrict, District, City, Province, Postal);
            }
        }
    }
}
