/*
 * Builds an Excel workbook with one worksheet per FDT group: a title and a label/value header
 * block in rows 1-6, a styled column-header row 8, then data rows from row 9. For each line it
 * first reverse-geocodes every FAT and pole through the injected IGeocoder. It then gives each FAT
 * a tray, a tube and a core pair and expands the FAT into one row per homepass, with at least two
 * rows. RT values come from a shared Random that can be seeded. XlsxStyleFlags.Fix is applied to
 * the saved file, so it runs only after SaveAs.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using JalteRo.Core.Geo;
using JalteRo.Core.Hpdb;

namespace JalteRo.Hpdb;

/// <summary>
/// Writes the Excel workbook — one sheet per FDT group, with bold headers,
/// per-column fill colours, borders and a colour-banded tube column.
/// </summary>
public sealed class HpdbExporter
{
    private readonly IGeocoder _geo;
    /// <summary>
    /// One instance serves all sheets and rows; with a seed, identical input draws RT values in the
    /// same order and so gives the same numbers.
    /// </summary>
    private readonly Random _random;

    public HpdbExporter(IGeocoder geocoder, int? seed = null)
    {
        _geo = geocoder;
        _random = seed is null ? new Random() : new Random(seed.Value);
    }

    public void Write(HpdbData data, string outputPath, HpdbOptions o)
    {
        // An empty model throws before any workbook is created, so no file is written.
        if (data.FdtGroups.Count == 0)
            throw new InvalidOperationException("No FDT groups found in KML data");

        using var wb = new XLWorkbook();
        foreach (var g in data.FdtGroups)
        {
            var ws = wb.Worksheets.Add(SheetName(g.GroupId));
            WriteSheet(ws, g, data, o);
        }

        wb.SaveAs(outputPath);
        XlsxStyleFlags.Fix(outputPath);
    }

    private static string SheetName(string name)
    {
        // Characters Excel rejects in sheet names become underscores, and the result is cut to
        // Excel's 31-character limit; for example "FDT/01" becomes "FDT_01".
        string n = Regex.Replace(name, @"[:\\/?*\[\]]", "_");
        return n.Length <= 31 ? n : n.Substring(0, 31);
    }

    private void WriteSheet(IXLWorksheet ws, FdtGroupInfo g, HpdbData data, HpdbOptions o)
    {
        // A non-blank option wins, then the model's project name, then "Unknown Project".
        string projectName = string.IsNullOrWhiteSpace(o.ProjectName)
            ? (data.ProjectName.Length > 0 ? data.ProjectName : "Unknown Project")
            : o.ProjectName;
        // Kept as object so a null RW reaches SetValue and becomes a blank cell.
        object? rw = string.IsNullOrWhiteSpace(o.Rw) ? data.Rw : o.Rw;

        // The value starts with a space; for example latitude -2.2 and longitude 113.9 give "
        // -2.200000,113.900000".
        string coordinate = g.FdtLocation is null
            ? "N/A"
            : " " + g.FdtLocation.Latitude.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)
            + "," + g.FdtLocation.Longitude.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);
        string region = string.IsNullOrWhiteSpace(o.Region) ? "PALANGKARAYA" : o.Region;
        string olt = string.IsNullOrWhiteSpace(o.OltFeederLine) ? "PLK.100.0302" : o.OltFeederLine;

        // The cluster slot shows the project name, and the distance field is always the literal
        // "m".
        WriteHeader(ws, region, olt, projectName, g.FdtId, g.FdtType, g.HpConstructionType, "m", coordinate);

        for (int i = 0; i < HpdbConstants.ColumnHeaders.Length; i++)
        {
            var cell = ws.Cell(8, i + 1);
            cell.Value = HpdbConstants.ColumnHeaders[i];
            var st = cell.Style;
            st.Font.Bold = true;
            // HeaderColor takes the 1-based column number, matching the cell's column.
            st.Fill.BackgroundColor = XLColor.FromHtml(HpdbConstants.HeaderColor(i + 1));
            st.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            st.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            st.Alignment.WrapText = true;
            Border(st);
        }

        // Data rows start below the header block (rows 1-6) and the column header row 8; fatNo
        // counts FATs across all lines of the group.
        int startRow = 9, fatNo = 0;
        // Computed once per group, so every row of the sheet shares the same province, city,
        // district, subdistrict and postal code.
        var consistentAddr = ConsistentAddress(g);

        // Shared by all lines of the group, so a FAT with no road can borrow the nearest road
        // already found on this line or on earlier lines.
        var streetTable = new List<(string Road, double Lat, double Lon)>();
        foreach (var line in g.Lines)
        {
            // fatInLine and the pair generator restart for every line, so tube numbers and core pairs
            // are per cable.
            int fatInLine = 0;
            var pairGen = new CorePairGenerator();

            var fatStreets = new List<(FatInfo Fat, string Road)>();
            foreach (var fat in line.Fats)
            {
                // Every FAT of the line is geocoded before any row is written. This lets the
                // fallback lookup below also use roads from later FATs on the same line.
                string road = WebGeocoder.FormatRoadName(_geo.GetFullAddress(fat.Location.Latitude, fat.Location.Longitude)?.Road);
                fatStreets.Add((fat, road));
                // Blank roads and the "ROAD NOT FOUND" marker are kept out of the fallback table.
                if (!string.IsNullOrEmpty(road) && road != "ROAD NOT FOUND")
                    streetTable.Add((road, fat.Location.Latitude, fat.Location.Longitude));
            }

            // Cache pole street names in line.
            var poleStreetLine = new Dictionary<string, string>();
            foreach (var fat in line.Fats)
            {
                var pole = fat.NearestPole;
                // Skips the placeholder pole, poles without coordinates and poles already cached,
                // so each pole is geocoded at most once per line.
                if (pole.Id == "N/A" || pole.Location is null || poleStreetLine.ContainsKey(pole.Id)) continue;
                poleStreetLine[pole.Id] = WebGeocoder.FormatRoadName(_geo.GetFullAddress(pole.Location.Latitude, pole.Location.Longitude)?.Road);
            }

            foreach (var (fat, fatRoad) in fatStreets)
            {
                fatNo++;
                fatInLine++;

                // If the FAT has no usable road, it takes the road of the nearest geocoded point
                // by haversine distance.
                var fstreet = string.IsNullOrEmpty(fatRoad) || fatRoad == "ROAD NOT FOUND"
                    ? ClosestRoad(fat.Location, streetTable) : fatRoad;
                var hp0 = fat.ClosestHomepass;
                var addressvalue = hp0 is not null && hp0.Name.Length > 0 && hp0.Name != "N/A" ? fstreet + ", " + hp0.Name : fstreet;

                // Random.Next excludes its upper bound, so the +1 makes RtMax reachable; for
                // example, 1 and 5 give values from 1 to 5.
                string rtValue = _random.Next(o.RtMin, o.RtMax + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A tray covers eight consecutive FATs across the whole group: fatNo 1-8 give G1,
                // and fatNo 9 gives G2.
                string trayName = $"G{(fatNo - 1) / 8 + 1}";
                // A tube covers five FATs within a line: fatInLine 1-5 give tube 1, and fatInLine
                // 6 gives tube 2.
                int tubeNo = (fatInLine - 1) / 5 + 1;
                // Each FAT takes one pair: the first FAT gets (1,2) and the fifth gets (9,10). The
                // sixth gets (13,14), because pairs opening on 11 are skipped.
                var pair = pairGen.Next();
                int hpcorea = pair.Open, hpcoreb = pair.Close;

                var pole = fat.NearestPole;
                // Pole coordinates fall back to "N/A", unlike homepass coordinates, which fall
                // back to blank.
                object polelat = pole.Location is { } pl ? Coord6(pl.Latitude) : "N/A";
                object polelng = pole.Location is { } pg ? Coord6(pg.Longitude) : "N/A";
                int numHps = fat.NumHps;

                // A FAT with fewer than two connected homes still takes two rows so both cores of its
                // pair are written.
                int emit = Math.Max(numHps, 2);
                for (int hi = 1; hi <= emit; hi++)
                {
                    // Homes are looked up by key 1..emit. A missing key leaves hp null, so that
                    // row gets blank pole, home and coordinate cells.
                    fat.ConnectedHps.TryGetValue(hi, out var hp);
                    object poleIdValue, poleLatValue, poleLngValue, homeNumberValue, hpCoordPair, hpLatValue, hpLngValue, cleanstreet;
                    if (hp is not null)
                    {
                        poleIdValue = pole.Id;
                        poleLatValue = polelat;
                        poleLngValue = polelng;
                        homeNumberValue = hp.Name;
                        hpCoordPair = hp.Location is { } h1 ? Coord6(h1.Latitude) + "," + Coord6(h1.Longitude) : "";
                        hpLatValue = hp.Location is { } h2 ? Coord6(h2.Latitude) : "";
                        hpLngValue = hp.Location is { } h3 ? Coord6(h3.Longitude) : "";
                        // The street column prefers the pole's geocoded road and falls back to the
                        // FAT's street when the pole has none.
                        cleanstreet = poleStreetLine.TryGetValue(pole.Id, out var ps) && !string.IsNullOrEmpty(ps)
                            ? CleanStreet(ps) : CleanStreet(fstreet);
                    }
                    else
                    {
                        poleIdValue = poleLatValue = poleLngValue = homeNumberValue = hpCoordPair = hpLatValue = hpLngValue = "";
                        cleanstreet = CleanStreet(fstreet);
                    }
                    if (numHps == 0) { poleIdValue = poleLatValue = poleLngValue = homeNumberValue = hpCoordPair = hpLatValue = hpLngValue = ""; cleanstreet = CleanStreet(fstreet); }

                    // FAT-level columns appear only on the first two rows; column F carries the
                    // open core on row 1 and the close core on row 2.
                    bool isFirst = hi <= 2;
                    object?[] vals =
                    {
                        isFirst ? trayName : "",           // A
                        isFirst ? (object)fatNo : "",      // B
                        isFirst ? line.LineName : "",      // C
                        isFirst ? line.LineCapacity : "",  // D
                        isFirst ? (object)tubeNo : "",     // E
                        hi switch { 1 => hpcorea, 2 => hpcoreb, _ => "" }, // F
                        isFirst ? fat.FatId : "",          // G
                        hi,                                // H
                        poleIdValue, poleLatValue, poleLngValue, addressvalue, // I-L
                        consistentAddr.Province, consistentAddr.City, consistentAddr.District, // M-O
                        consistentAddr.Subdistrict, consistentAddr.Postal, // P-Q
                        "-", "C", "3", "FTTH", "2",          // R-V
                        "General Retail", projectName, "-", projectName, projectName, // W-AA
                        rw,                                  // AB
                        rtValue,                            // AC
                        "JALAN",                             // AD
                        cleanstreet,                         // AE
                        null, null, null, null,              // AF-AI
                        "-",                                 // AJ
                        homeNumberValue,                        // AK
                        "Single Dwelling Unit",              // AL
                        null, null,                          // AM, AN
                        hpCoordPair,                         // AO
                        null, null,                          // AP, AQ
                        "-",                                 // AR
                        olt, "-",                            // AS, AT
                        g.FdtId, fat.FatId,                  // AU, AV
                        null, hpLatValue, hpLngValue,            // AW, AX, AY
                        null,                                // AZ
                        true, true, true,                    // BA-BC
                        "AE", true, "RFS", null, "31",       // BD-BH
                        true, true,                          // BI, BJ
                    };
                    for (int col = 0; col < vals.Length; col++)
                    {
                        var cell = ws.Cell(startRow, col + 1);
                        SetValue(cell, vals[col]);
                        var st = cell.Style;
                        st.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        st.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                        // The first two rows are bordered in every column; later rows are bordered
                        // only from column H on, which leaves A-G open beneath the FAT.
                        if (isFirst || col >= 7) Border(st);
                    }
                    // Column E of the first two rows is filled with the tube's colour when
                    // TubeColors has an entry for that tube number.
                    if (isFirst && HpdbConstants.TubeColors.TryGetValue(tubeNo, out var tube))
                        ws.Cell(startRow, 5).Style.Fill.BackgroundColor = XLColor.FromHtml(tube);
                    startRow++;
                }
            }
        }

        foreach (var (col, w) in HpdbConstants.ColumnWidths)
            ws.Column(col).Width = w;
    }

    /// <summary>
    /// Each header row holds two label/value pairs: the label in A, a colon in C and the value in
    /// D, then a second label in L, a colon in M and its value in N.
    /// </summary>
    private static void WriteHeader(IXLWorksheet ws, string region, string olt, string cluster, string fdtId, string fdtType, string hpType, string distance, string coordinate)
    {
        void Row(int r, string label, string value, string label2, string value2)
        {
            var c1 = ws.Cell(r, 1); c1.Value = label; c1.Style.Font.Bold = true;
            ws.Cell(r, 3).Value = ":"; ws.Cell(r, 4).Value = value;
            var c2 = ws.Cell(r, 12); c2.Value = label2; c2.Style.Font.Bold = true;
            ws.Cell(r, 13).Value = ":"; ws.Cell(r, 14).Value = value2;
        }
        var t = ws.Cell(1, 1);
        t.Value = "FIBER CORE ASSIGNMENT";
        t.Style.Font.Bold = true;
        t.Style.Font.FontSize = 12;
        Row(3, "Region", region, "FDT TYPE", fdtType);
        Row(4, "OLT / Feeder Line", olt, "HP / Construction type", hpType);
        Row(5, "Cluster Name", cluster, "Distance From OLT", distance);
        Row(6, "FDT ID", fdtId, "COORDINATE FDT", coordinate);
    }

    /// <summary>
    /// Maps each value to a typed cell value: null and empty strings become truly blank cells, and
    /// types other than string, int, bool and double are written as their ToString text.
    /// </summary>
    private static void SetValue(IXLCell cell, object? v)
    {
        switch (v)
        {
            case null: cell.Value = Blank.Value; break;
            case string s when s.Length == 0: cell.Value = Blank.Value; break;
            // int/bool/double must be cast to the XLCellValue union type —
            // an object value otherwise throws InvalidCastException.
            case string s: cell.Value = s; break;
            case int i: cell.Value = i; break;
            case bool b: cell.Value = b; break;
            case double d: cell.Value = d; break;
            default: cell.Value = v.ToString()!; break;
        }
    }

    private static void Border(IXLStyle st)
    {
        const XLBorderStyleValues thin = XLBorderStyleValues.Thin;
        st.Border.TopBorder = thin;
        st.Border.BottomBorder = thin;
        st.Border.LeftBorder = thin;
        st.Border.RightBorder = thin;
    }

    private static string Coord6(double v) => v.ToString("F6", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A linear scan where only a strictly smaller distance replaces the best, so on ties the
    /// earliest entry wins; an empty table gives "ROAD NOT FOUND".
    /// </summary>
    private static string ClosestRoad(Coord target, List<(string Road, double Lat, double Lon)> found)
    {
        if (found.Count == 0) return "ROAD NOT FOUND";
        string? best = null; double bestDistance = double.PositiveInfinity;
        foreach (var (road, lat, lon) in found)
        {
            double d = Geodesy.Haversine(target.Latitude, target.Longitude, lat, lon);
            if (d < bestDistance) { bestDistance = d; best = road; }
        }
        return best ?? "ROAD NOT FOUND";
    }

    // ────────────── Consistent address ──────────────

    private (string Province, string City, string District, string Subdistrict, string Postal) ConsistentAddress(FdtGroupInfo g)
    {
        // Tries the first FAT of each line in order and uses the first address the geocoder
        // returns; if none is returned, all five fields are empty.
        foreach (var line in g.Lines)
        {
            if (line.Fats.Count == 0) continue;
            var fat = line.Fats[0];
            var address = _geo.GetFullAddress(fat.Location.Latitude, fat.Location.Longitude);
            if (address is not null)
                return (CleanLocation(address.Province).ToUpperInvariant(),
                        CleanLocation(address.City).ToUpperInvariant(),
                        CleanLocation(address.District).ToUpperInvariant(),
                        CleanLocation(address.Subdistrict).ToUpperInvariant(),
                        address.PostalCode ?? "");
        }
        return ("", "", "", "", "");
    }

    /// <summary>
    /// The prefix test ignores case, and only the first matching prefix is removed; for example
    /// "Kota Palangka Raya" becomes "Palangka Raya", which the caller then upper-cases.
    /// </summary>
    private static string CleanLocation(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        foreach (var prefix in new[] { "KOTA ", "KECAMATAN ", "REGENCY ", "KAB. ", "KABUPATEN " })
            if (name.ToUpperInvariant().StartsWith(prefix, StringComparison.Ordinal))
            {
                name = name.Substring(prefix.Length);
                break;
            }
        return name.Trim();
    }

    /// <summary>
    /// Strips a leading "Jln. " or "Jalan " in any case, because column AD already holds the
    /// literal "JALAN"; for example "Jalan Merdeka" becomes "Merdeka".
    /// </summary>
    private static string CleanStreet(string street)
    {
        if (string.IsNullOrEmpty(street)) return "";
        if (street.ToUpperInvariant().StartsWith("JLN. ", StringComparison.Ordinal)) return street.Substring(5).Trim();
        if (street.ToUpperInvariant().StartsWith("JALAN ", StringComparison.Ordinal)) return street.Substring(6).Trim();
        return street.Trim();
    }
}
