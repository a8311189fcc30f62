/*
 * Lays out slide shapes (PShape, coordinates in EMU) for one FDT sheet: a distribution diagram and
 * pages of OPM test tables. Diagram draws the OLT label, the yellow feeder with its joint, and the
 * FDT box, then one green row per cable, ordered by cluster and number and split above and below
 * the FDT. Row draws each cable's FAT triangles with slanted id, dBm and chainage labels, and
 * reports back where the cable ends. OpmPages stacks fixed-height tables in three passes and
 * starts a new page when the next table would pass the bottom limit. All text sizes come from the
 * TextWidth and TextHeight estimates, not from measurement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteRo.Core.Ids;
using static JalteRo.Core.Polyfills.Polyfill;

namespace JalteRo.Core.Sisir;

/// <summary>
/// ตำแหน่ง shape ของ SiSir slide (พิกัดเป็น EMU)
/// </summary>
public static class SisirSlides
{
    private static readonly System.Globalization.CultureInfo Ci = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Drawing area bounds; AreaL and AreaR frame the joint and sub-feeder labels on the left and
    /// the cable labels on the right.
    /// </summary>
    public const long AreaL = 700_000;
    public const long AreaR = 10_300_000;
    public const long AreaT = 1_450_000;
    public const long AreaB = 8_900_000;

    private const long FeederX = 2_150_000;   // สายหลักแนวตั้งจาก OLT ไป FDT
    private const long OltY = 1_950_000;      // OLT label 1765000 + 370000/2
    private const long OltLeft = 3_300_000;   // ซ้ายของป้าย OLT
    private const long RowTop = 3_000_000;
    private const long RowBottom = 8_400_000;
    /// <summary>
    /// Largest vertical spacing between cable rows; with up to four cables the pitch stays at this
    /// value (5,400,000 / 4 = 1,350,000).
    /// </summary>
    private const long MaxPitch = 1_350_000;

    /// <summary>
    /// FAT triangles are spread between these two x positions, and the 3,850,000 span between them
    /// is the numerator of the spacing in Row.
    /// </summary>
    private const long FirstFatX = 3_950_000;
    private const long MaxLastFatX = 7_800_000;
    /// <summary>
    /// When FATs are closer than this, Row moves chainage labels below the line; with the 3,850,000
    /// span that happens from nine FATs on (3,850,000 / 8 = 481,250).
    /// </summary>
    private const long CrowdedStep = 500_000;
    private const long MaxFatStep = 560_000;

    public const string FeederColor = "FFFF00";
    public const string CableColor = "92D050";
    public const string FatColor = "70AD47";
    public const string DbmColor = "FF0000";
    private const long Thick = 28_575;

    /// <summary>
    /// OPM tables are stacked from TableTop, and a new page starts when a table would pass
    /// TableBottom.
    /// </summary>
    private const long TableTop = 1_750_000;
    private const long TableBottom = 8_800_000;
    private const long RowH = 140_000;
    private const long OpmX = 900_000;
    private const long ParamX = 3_550_000;
    private const string Green = "92D050";
    private const string Yellow = "FFFF00";

    /// <summary>
    /// Rough width estimate: characters times point size times 12,700 EMU per point times an
    /// average glyph factor, e.g. "OLT" at 18 pt bold is 3 × 18 × 12,700 × 0.6 = 411,480.
    /// </summary>
    public static long TextWidth(string text, double pt, bool bold = false) =>
        (long)(text.Length * pt * 12700 * (bold ? 0.6 : 0.53));

    /// <summary>
    /// Line height is taken as 1.25 times the point size, e.g. 7 pt gives 111,125 EMU.
    /// </summary>
    private static long TextHeight(double pt) => (long)(pt * 12700 * 1.25);
    /// <summary>
    /// Whole meters with invariant formatting; Math.Round uses banker's rounding here, so 2.5
    /// prints as 2 and 3.5 as 4.
    /// </summary>
    private static string M(double meters) => Math.Round(meters).ToString("0", Ci);

    private static readonly long[] OpmCols = { 760_000, 480_000, 420_000, 620_000 }; // table 1
    private static readonly long[] ParamCols = { 300_000, 1_080_000, 560_000, 1_140_000, 1_280_000, 520_000, 900_000, 500_000 }; // table 2

    /// <summary>
    /// IDs accepted by IdParser.IsMtiFdtId get an id-cores-name form with cores padded to three
    /// digits; others use the cable letter. The tube count is cores / 12 with integer division, at
    /// least 1, so 24 cores reads 24C/2T and 6 cores reads 6C/1T.
    /// </summary>
    public static string CableLabel(SisirFdt fdt, SisirCable c)
    {
        string name = IdParser.IsMtiFdtId(fdt.Id)
            ? $"{fdt.Id}-{c.Cores:000}-{c.Name}"
            : fdt.Id + " - Cable Line " + c.Letter;
        return $"{name} ( FO {c.Cores}C/{Math.Max(1, c.Cores / 12)}T ) - AE - {M(c.Length)}M";
    }

    /// <summary>
    /// Same FO suffix as CableLabel but without inner spaces; the length part is left out when
    /// meters is zero or negative.
    /// </summary>
    private static string CableText(string name, int cores, double meters) =>
        $"{name} (FO {cores}C/{Math.Max(1, cores / 12)}T) - AE" + (meters > 0 ? " - " + M(meters) + "M" : "");

    /// <summary>
    /// Trims each part and drops empty ones before joining with '-', so ("P1", " ", "48") gives
    /// "P1-48".
    /// </summary>
    private static string Join(params string[] parts)
    {
        return string.Join("-", parts.Select(p => p.Trim()).Where(p => p.Length > 0));
    }

    public static string FeederLabel(FeederInfo f) =>
        CableText(Join(f.PopCode, f.Feeder, f.FeederCores.ToString(Ci)), f.FeederCores, f.OltToJb);

    public static string BranchLabel(FeederInfo f) =>
        CableText(f.SubFeederName, f.BranchCores, f.JbToFdt);

    /// <summary>
    /// Without a joint box the joint is labelled plain JC.
    /// </summary>
    public static string JointLabel(FeederInfo f) =>
        f.HasJointBox ? Join(f.PopCode, f.Feeder, f.JointBox, f.FeederCores.ToString(Ci)) : "JC";

    // ---------------- diagram ----------------

    private static PShape Line(long x1, long y1, long x2, long y2, string color, bool dash = true, long w = Thick) =>
        new PShape(PKind.Line, x1, y1, w, 0, "", Size: 7, Color: color, Dash: dash, X2: x2, Y2: y2);

    private static PShape Label(long x, long y, long w, string text, double pt,
                                PAlign align = PAlign.Left, bool bold = false, string color = "000000") =>
        new PShape(PKind.Text, x, y, w, TextHeight(pt), text, Size: pt, Align: align, Bold: bold, Color: color);

    /// <summary>
    /// Places rotated text so that, after rotation about the box centre, the text starts at (x, y)
    /// and runs up and to the right at 53°, or down and to the right when down is set. The centre
    /// is moved half the width along that direction: for w = 400,000 it sits about 120,400 right of
    /// and 159,700 above (x, y).
    /// </summary>
    private static PShape Slanted(double x, double y, string text, double pt,
                                  bool bold = false, string color = "000000", bool down = false)
    {
        long w = TextWidth(text, pt, bold) + 20_000;
        long h = TextHeight(pt);
        double a = 0.9250245035569946; // 53° ในหน่วย radian
        double cx = x + Math.Cos(a) * w / 2;
        double cy = y + (down ? 1 : -1) * Math.Sin(a) * w / 2;
        // 307 is 360 − 53, the upward slant; Slant gives the downward one.
        return new PShape(PKind.Text, (long)(cx - w / 2.0), (long)(cy - h / 2.0), w, h, text,
            Size: pt, Bold: bold, Color: color, Rotation: down ? Slant : 307);
    }

    private const double Slant = 53;

    /// <summary>
    /// Builds the diagram from the top down; shapes are appended in drawing order, so later shapes
    /// such as row labels are drawn over earlier lines.
    /// </summary>
    public static System.Collections.Generic.List<PShape> Diagram(SisirSheetData sheet)
    {
        SisirFdt fdt = sheet.Fdt; FeederInfo feeder = sheet.Feeder;
        System.Collections.Generic.List<PShape> S = new System.Collections.Generic.List<PShape>();
        // Clusters are kept in first-appearance order, case-insensitive; rows are sorted by that
        // order and then by cable number, so each cluster's cables stay together.
        var clusterOrder = fdt.Cables.Select(sheet.ClusterOf).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        var rows = fdt.Cables.OrderBy(c => clusterOrder.FindIndex(x => x.Equals(sheet.ClusterOf(c), System.StringComparison.OrdinalIgnoreCase)))
                             .ThenBy(c => c.Number).ToList();
        // The first half of the rows (integer division) goes above the FDT and the rest below,
        // with slot 'above' left for the FDT itself. With four cables the pitch is 1,350,000, y0
        // is 3,000,000, the FDT sits at 5,700,000 and the rows at 3,000,000, 4,350,000, 7,050,000
        // and 8,400,000. With no cables n is 1 and only the FDT is placed, at 5,025,000.
        int n = Math.Max(1, rows.Count);
        int above = rows.Count / 2;
        long pitch = Math.Min(MaxPitch, (RowBottom - RowTop) / n);
        long y0 = Math.Max(RowTop, (RowTop + RowBottom) / 2 - n * pitch / 2);
        long fdtY = y0 + above * pitch;
        var rowY = rows.Select((_, i) => y0 + (i < above ? i : i + 1) * pitch).ToList();
        // Scale for row fonts: the pitch relative to 1,150,000, passed through Clamp with bounds
        // 0.6 and 1.0.
        double s = Clamp(pitch / 1_150_000.0, 0.6, 1.0);
        string oltLabel = feeder.OltName.Trim().Length > 0 ? feeder.OltName.Trim() : "OLT";
        // Adds an "OLT " prefix unless the name already starts with OLT in any case, e.g. BKK1
        // becomes OLT BKK1; an empty name falls back to OLT.
        oltLabel = oltLabel.StartsWith("OLT", StringComparison.OrdinalIgnoreCase) ? oltLabel : "OLT " + oltLabel;
        long oltWidth = TextWidth(oltLabel, 18, true) + 250_000;
        S.Add(new PShape(PKind.Text, OltLeft, OltY - 370_000 / 2, oltWidth, 370_000, oltLabel,
            18, "000000", true, false, 0, true, false, PAlign.Center));

        long fdtW = Math.Max(1_300_000, TextWidth(fdt.Id, 16, true) + 250_000);
        long fdtH = 360_000;
        // The FDT box is shifted so the feeder line meets it one third of the way in from its left
        // edge.
        long fdtX = FeederX - fdtW / 3;
        long fdtTop = fdtY - fdtH / 2;
        long fdtBottom = fdtY + fdtH / 2;
        S.Add(Line(FeederX, OltY, OltLeft, OltY, "FFFF00"));
        // The joint sits at least 900,000 below the OLT line or halfway to the FDT, whichever is
        // lower; if that leaves less than 450,000 above the FDT box, it goes back to the halfway
        // point.
        long jointY = Math.Max(OltY + 900_000, (OltY + fdtTop) / 2);
        if (jointY > fdtTop - 450_000) jointY = (OltY + fdtTop) / 2;
        // The yellow feeder stops at the top of the 160,000-high joint shape, and the green branch
        // resumes at its bottom.
        S.Add(Line(FeederX, OltY, FeederX, jointY - 80_000, "FFFF00"));
        S.Add(Vertical(FeederX - 60_000, OltY, jointY - 80_000, FeederLabel(feeder), 8));
        S.Add(new PShape(PKind.Joint, FeederX - 92_000, jointY - 80_000, 184_000, 160_000));
        S.Add(Label(AreaL, jointY - TextHeight(9) / 2, FeederX - 130_000 - AreaL,
            JointLabel(feeder), 8, PAlign.Right));
        S.Add(Line(FeederX, jointY + 80_000, FeederX, fdtTop, "92D050"));
        // The 400,000-high sub-feeder label starts just under the joint but is pulled up so it
        // ends no lower than the FDT box top.
        long subY = Math.Min(jointY + 160_000, fdtTop - 400_000);
        S.Add(new PShape(PKind.Text, AreaL, subY, FeederX - 100_000 - AreaL, 400_000,
            BranchLabel(feeder), 7, "000000", false, false, 0, false, true, PAlign.Right));
        S.Add(new PShape(PKind.Text, fdtX, fdtTop, fdtW, fdtH, fdt.Id, 16, "000000", true, false, 0, true, false, PAlign.Center));
        // Vertical branch lines start 150,000 inside the FDT box's right edge and step left by
        // rowStep.
        long pathX = fdtX + fdtW - 150_000;
        long rowStep = 130_000;
        var fdtPaths = Enumerable.Repeat(0L, rows.Count).ToArray();
        // On each side, the row nearest the FDT gets the rightmost branch line and farther rows
        // step 130,000 further left each (never left of 2,300,000). A farther row's vertical
        // therefore passes left of where the nearer rows' horizontals start, and the lines do not
        // cross.
        foreach (var group in Enumerable.Range(0, rows.Count).GroupBy(i => i < above))
        {
            var ids = group.OrderBy(i => Math.Abs(rowY[i] - fdtY)).ToList();
            for (int j = 0; j < ids.Count; j++) fdtPaths[ids[j]] = Math.Max(2_300_000, pathX - j * rowStep);
        }
        var labelledClusters = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < rows.Count; i++)
        {
            SisirCable c = rows[i];
            long y = rowY[i];
            long branchPathX = fdtPaths[i];
            S.Add(Line(branchPathX, i < above ? fdtTop : fdtBottom, branchPathX, y, "92D050"));
            // Row draws the horizontal cable and its FATs, returning the cable's end x and whether
            // its labels went under the line.
            var (cableEndX, labelsBelow) = Row(S, fdt, c, branchPathX, y, s);
            string cluster = sheet.ClusterOf(c);
            // HashSet.Add is false for a cluster already seen, so each cluster is labelled once,
            // on its first row, with the total length of all its cables on this FDT.
            if (labelledClusters.Add(cluster))
            {
                double tot = fdt.Cables.Where(c => sheet.ClusterOf(c).Equals(cluster, System.StringComparison.OrdinalIgnoreCase)).Sum(c => c.Length);
                // The label font scales with s, the label sits lower when chainages are below the
                // line, and its width is capped so it ends no further right than the cable.
                double clusterH = 12 * s; string tx = cluster + " = " + M(tot) + "M";
                S.Add(Label(branchPathX + 60_000, y + (labelsBelow ? 250_000 : 50_000),
                    Math.Min(TextWidth(tx, clusterH) + 50_000, cableEndX - branchPathX), tx, clusterH));
            }
        }
        return S;
    }

    /// <summary>
    /// Returns a 270°-rotated text box for the feeder label. The unrotated box is h long and two
    /// lines tall, placed so that after rotation it is centred on the segment with its right edge
    /// on rightX; h is at least 400,000 even for short segments.
    /// </summary>
    private static PShape Vertical(long rightX, long yTop, long yBottom, string text, double pt)
    {
        long h = Math.Max(400_000, yBottom - yTop - 100_000);
        long slotH = TextHeight(pt) * 2 + 20_000;
        long slotLeft = rightX - slotH / 2;
        long slotCenter = (yTop + yBottom) / 2;
        return new PShape(PKind.Text, slotLeft - h / 2, slotCenter - slotH / 2, h, slotH, text,
            pt, "000000", false, false, 270, false, true, PAlign.Center);
    }

    /// <summary>
    /// Draws one cable row at height y starting from x0 and returns where its line ends, which
    /// Diagram uses to cap the cluster label.
    /// </summary>
    private static (long CableEndX, bool LabelsBelow) Row(System.Collections.Generic.List<PShape> S, SisirFdt fdt, SisirCable cable,
                               long x0, long y, double s)
    {
        int n = cable.Fats.Count;
        // FATs share the 3,850,000 span and are at most 560,000 apart: eight FATs give 550,000 and
        // nine give 481,250. With zero or one FAT the gap is 0.
        long gap = n <= 1 ? 0 : Math.Min(MaxFatStep, 3_850_000 / (n - 1));
        bool labelsBelow = n > 1 && gap < CrowdedStep;
        // Font size follows the gap (one point per 36,000 EMU) and the row scale, bounded by Clamp
        // to 4 to 7 pt; twenty FATs give a gap of 202,631 and about 5.6 pt. The dBm text is 80% of
        // that size, but not below 4 pt.
        double fs = Clamp(Math.Min(7 * s, n <= 1 ? 7 : gap / 36_000.0), 4, 7);
        double dsRagam = Math.Max(4, fs * 0.8);
        // Triangle width is 60% of the gap, kept within 150,000 to 300,000, and its height is 70%
        // of the width. The cable line runs 250,000 past the last triangle's right edge; with n =
        // 0, (n - 1) * gap is still 0 because gap is 0.
        long w = (long)Clamp(gap * 0.6, 150_000, 300_000); long h = w * 7 / 10;
        long cableEndX = FirstFatX + (n - 1) * gap + w / 2 + 250_000;
        S.Add(Line(x0, y, cableEndX, y, "92D050"));
        double a53 = 0.9250245035569946;
        for (int i = 0; i < n; i++)
        {
            SisirFat f = cable.Fats[i];
            long fx = FirstFatX + i * gap;
            // The triangle's base sits 10,000 below the cable line.
            S.Add(new PShape(PKind.Triangle, fx - w / 2, y - h + 10_000, w, h));
            double ax = fx + w * 0.15, ay = y - h - 10_000;
            S.Add(Slanted(ax, ay, f.Id, fs));
            if (f.Dbm is double d)
            {
                // The dBm text is moved along (sin, cos) of 53°, perpendicular to the slant, by
                // about one line height so it sits under the FAT id, and 60,000 further along the
                // slant.
                double gapAlong = (TextHeight(fs) + TextHeight(dsRagam)) / 2.0 + 5_000;
                S.Add(Slanted(ax + Math.Sin(a53) * gapAlong + Math.Cos(a53) * 60_000,
                              ay + Math.Cos(a53) * gapAlong - Math.Sin(a53) * 60_000,
                              PowerBudget.Format(d), dsRagam, true, DbmColor));
            }
            string chainageText = M(f.Chainage) + " M";
            long upDx = TextWidth(chainageText, fs) + 20_000;
            // Crowded rows put the chainage below the line, sloping down; otherwise it slopes up
            // and starts cos(53°) × its width to the left, so its end lands just left of the
            // triangle.
            S.Add(labelsBelow
                ? Slanted(fx - w / 2 + 10_000, y + 40_000, chainageText, fs, down: true)
                : Slanted(fx - w / 2 - Math.Cos(a53) * upDx - 10_000, y - 45_000, chainageText, fs));
        }
        // ความยาวสาย
        string lengthText = M(cable.Length) + " M";
        long lengthTextW = TextWidth(lengthText, 7, true) + 30_000;
        S.Add(Label(cableEndX + 40_000, y - TextHeight(7) / 2, lengthTextW, lengthText, 7, bold: true));

        // The cable label takes the space from after the length text to AreaR, two lines tall and
        // centred on the row.
        long labelX = cableEndX + 40_000 + lengthTextW + 60_000, labelW = AreaR - labelX;
        S.Add(new PShape(PKind.Text, labelX, y - TextHeight(7), labelW,
            TextHeight(7) * 2, CableLabel(fdt, cable), 7, "000000", false, false, 0, false, true, PAlign.Left));
        return (cableEndX, labelsBelow);
    }

    /// <summary>
    /// Up to three decimals with invariant culture, e.g. 0.35 stays 0.35 and 2.0 prints as 2.
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", Ci);

    // ---------------- OPM test pages ----------------

    /// <summary>ชุดหน้า OPM TEST: ตารางละไม่เกิน 48 FAT ขึ้นหน้าใหม่เมื่อเต็ม.</summary>
    public static List<List<PShape>> OpmPages(SisirSheetData sheet, SisirRules rules)
    {
        var fdt = sheet.Fdt;
        var P = rules.Power;
        // Flattens all FATs in cable order; each entry keeps its cable so the table can show the
        // cable letter.
        var items = fdt.Cables.SelectMany(c => c.Fats.Select(f => (Cable: c, Fat: f))).ToList();
        const int chunk = 48;
        var pages = new List<List<PShape>> { new List<PShape>() };
        long yCur = TableTop;
        // Three passes over the same FATs, titled OPM TEST 1490, 1550 and 1310; only the first two
        // get the parameter table beside them.
        foreach (var (top, showParams) in new[] { (1490, true), (1550, true), (1310, false) })
        {
            // Max(1, ...) runs the loop once when there are no FATs, so each pass still emits a
            // table with a title and header only.
            for (int start = 0; start < Math.Max(1, items.Count); start += chunk)
            {
                var chunk_ = items.Skip(start).Take(chunk).ToList();
                // The height covers the title and header rows plus one row per FAT, so a full
                // 48-FAT table is 50 × 140,000 = 7,000,000.
                long hRows = (chunk_.Count + 2) * RowH;
                // A new page starts only if the table would pass TableBottom and the page already
                // has something on it, so a table taller than the page still goes on a fresh one.
                // With 10 FATs the three 1,680,000-high tables all fit between 1,750,000 and
                // 7,290,000; a full 48-FAT table fills a page by itself.
                if (yCur + hRows > TableBottom && yCur > TableTop)
                {
                    pages.Add(new List<PShape>());
                    yCur = TableTop;
                }
                var page = pages[pages.Count - 1];
                page.Add(new PShape(PKind.Table, OpmX, yCur, OpmCols.Sum(), hRows, "",
                    Size: 7, Columns: OpmCols,
                    Rows: new List<IReadOnlyList<PCell>>
                    {
                        new[] { new PCell("OPM TEST " + top, Bold: true, Span: 4) },
                        new[] { "FDT", "Segment", "FAT", "OPM" }
                            .Select(t => new PCell(t, "92D050")).ToList()
                    }
                        .Concat(chunk_.Select(x => new[] { new PCell(fdt.Id), new PCell(x.Cable.Letter),
                            new PCell(FatShort(x.Fat, x.Cable)), new PCell("") })).ToList(),
                    RowHeight: RowH));
                // The parameter table shares the OPM table's top and height so their rows line up;
                // feeder length and chainage are converted from meters to km, and the other values
                // are repeated from the power rules.
                if (showParams)
                    page.Add(new PShape(PKind.Table, ParamX, yCur, ParamCols.Sum(), hRows, "",
                        Size: 7, Columns: ParamCols,
                        Rows: new List<IReadOnlyList<PCell>>
                        {
                            new[] { new PCell("Parameter", Bold: true, Span: ParamCols.Length) },
                            new[] { "TX", "Cable Feeder Length (km)", "Total Splice", "Total Connector until FAT",
                                    "Cable Distribution Length (km)", "Loss dB/km", "Loss Connector UPC", "Loss Splice" }
                                .Select(t => new PCell(t, "FFFF00")).ToList()
                        }
                            .Concat(chunk_.Select(x => new[] { new PCell(Num(P.TxDbm)), new PCell(Num(sheet.Feeder.FeederLength / 1000.0)),
                                new PCell(Num(P.Splices)), new PCell(Num(P.Connectors)), new PCell(Num(x.Fat.Chainage / 1000.0)),
                                new PCell(Num(P.DbPerKm)), new PCell(Num(P.ConnectorDb)), new PCell(Num(P.SpliceDb)) })).ToList(),
                        RowHeight: RowH));
                // Leaves a 250,000 gap between stacked tables.
                yCur += hRows + 250_000;
            }
        }
        return pages;
    }

    /// <summary>
    /// Cable letter plus a two-digit sequence, e.g. letter A with Seq 3 gives A03.
    /// </summary>
    private static string FatShort(SisirFat f, SisirCable c) => $"{c.Letter}{f.Seq:00}";
}
