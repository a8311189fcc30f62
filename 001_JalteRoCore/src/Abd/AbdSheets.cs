using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;

namespace JalteRo.Core.Abd;

/// <summary>
/// The large drawings of the ABD package that cannot come out of any
/// single-page JDraw:
/// <list type="bullet">
/// <item>The <b>FDT layout</b> (one per FDT): a ruled port table beside the
/// cabinet block, the FDT id, <c>&lt;N&gt; X Splitter 1:8 (&lt;N&gt; Active)</c>,
/// and the panel adapters and splitters drawn on the block.</item>
/// <item>The <b>MAIN cores</b> drawing (one per FDT, cables with FATs only):
/// the splitter column with its eight outputs, then the FDT box with one
/// block per cable — the cores, tubes of 12 and the FAT units, each wired
/// from its splitter output to its core's landing — and the area name on
/// the right.</item>
/// </list>
/// </summary>
public static class AbdSheets
{
    /// <summary>Ports each splitter serves.</summary>
    public const int SplitterOutputs = 8;
    /// <summary>The insert carrying the FDT box.</summary>
    public const string CabinetBlock = "ZALMEREL FDT CABINET 2";
    private const short Gray = 8;
    private const short White = 7;
    private const short Red = 1;
    private const short Green = 3;
    private const short Magenta = 6;
    private const short Blue = 5;
    private const short Yellow = 2;
    private const short Purple = 200;
    private const short CoreRed = 20;
    private const double Thin = 0, Medium = 0.25, Bold = 0.3, Heavy = 0.35;
    private const double LeftW = 140.3, BoxGap = 2.76, SplitterStep = 24.14, OutStep = 2.769,
        CoreStep = 1.385, TubeGap = 3.5, FatX0 = 73.71, FatStep = 22.81, FatW = 15.27,
        CoreTop = 18.95, BlockGap = 28;
    /// <summary>Splitters needed for the given number of FATs (at least one,
    /// eight FATs per splitter).</summary>
    public static int Splitters(int fats) => Math.Max(1, (fats + SplitterOutputs - 1) / SplitterOutputs);
    /// <summary>Core capacity implied by a box type's leading number —
    /// <c>FDT-48-A2</c> has 48 — rounded up to a multiple of 24, at least 48.</summary>
    public static int PortsOf(string fdtType)
    {
        // A type with no digits, or an empty one, falls back to 48. A value too large for
        // int also fails TryParse and falls back to 48.
        int n = int.TryParse(new string(fdtType.Trim().SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray()),
            out var v) ? v : 48;
        // Rounds up to a multiple of 24 with a floor of 48. Example: 60 gives (60+23)/24*24 = 72,
        // and 12 gives 48.
        return Math.Max(48, (n + 23) / 24 * 24);
    }
    /// <summary>
    /// One port's row as the tables print it: the box side and the fed side.
    /// </summary>
    public sealed record PortRow(int Port, string Front, string Rear);
    /// <summary>The port list: the first ports carry <c>SPL n OUT m</c> with
    /// their FAT, the next as many <c>STNBY</c> with the same FATs, the rest
    /// stay blank.</summary>
    public static List<PortRow> Ports(SheetFdt fdt, int capacity = 48)
    {
        var fats = fdt.Fats.ToList();
        // Rows shown: at least 48, at least the capacity rounded up to 24, and enough for 2n rows
        // (in use plus standby) rounded up to 24. Example: 30 FATs at capacity 48 gives max(48,
        // 72) = 72 rows.
        int n = fats.Count, shown = System.Math.Max(System.Math.Max(48, (capacity + 23) / 24 * 24),
            (2 * n + 23) / 24 * 24);
        // Port p up to n is FAT p on splitter (p-1)/8+1, output (p-1)%8+1; for example port 10 is
        // SPL2 OUT2. Ports n+1 to 2n repeat the same FATs as standby.
        return Enumerable.Range(1, shown).Select(p => p <= n
            ? new PortRow(p, $"SPL{(p - 1) / SplitterOutputs + 1} OUT{(p - 1) % SplitterOutputs + 1}",
              fats[p - 1].Label)
            : p <= 2 * n ? new PortRow(p, "STNBY", fats[p - n - 1].Label)
            : new PortRow(p, "", "")).ToList();
    }
    /// <summary>The feeder rows: one per splitter, padded with empty rows
    /// to at least six and to a whole number of rows of
    /// <paramref name="perRow"/>.</summary>
    public static List<PortRow> FeederPorts(int splitters, int perRow = 2)
    {
        // The row count is at least six and always a multiple of perRow, so the table's rows fill
        // exactly. Example: 5 splitters with perRow 2 gives max(6, 6) = 6.
        int shown = System.Math.Max(6,
            (splitters + perRow - 1) / perRow * perRow);
        return Enumerable.Range(1, shown).Select(p => p <= splitters
            ? new PortRow(p, $"SPL {p}", $"CORE {p}") : new PortRow(p, "", "")).ToList();
    }
    private static readonly double[] TableColumnWidths = [19, 27, 23];
    /// <summary>The port list as a table: the FDT id and <c>SUB FEEDER</c>
    /// title rows, the <c>PORT / FRONT / REAR</c> header, the feeder rows,
    /// the header again, then 24 rows of ports with one group of three
    /// columns per 24 ports.</summary>
    public static CellTable PortTable(SheetFdt fdt, int capacity = 48)
    {
        var ports = Ports(fdt, capacity);
        // One group per 24 ports.
        int perRow = ports.Count / 24;
        // The feeder rows are padded to a multiple of perRow so that each table row takes exactly
        // perRow groups.
        var feeder = FeederPorts(Splitters(fdt.Fats.Count()), perRow);
        var header = Enumerable.Range(0, perRow).SelectMany(_ => new[] { "PORT", "FRONT", "REAR" })
            .ToList();
        var rows = new List<TableRow> { new([fdt.Id], true), new(["SUB FEEDER"], true), new(header, false, true) };
        for (int i = 0; i < feeder.Count; i += perRow)
            rows.Add(new(feeder.Skip(i).Take(perRow).SelectMany(Row).ToList<string>(), false));
        // The header again above the port rows.
        rows.Add(new(header, false, true));
        // Row r holds ports r+1, r+25, r+49 and so on, one per column group, so the ports run down
        // each group.
        for (int rowAt = 0; rowAt < 24; rowAt++)
            rows.Add(new(Enumerable.Range(0, perRow)
                .SelectMany(g => Row(ports[g * 24 + rowAt])).ToList<string>(), false));
        // Each group is three columns wide (PORT, FRONT, REAR), and this count must match what
        // TableDrawing indexes through Cells[k].
        return new CellTable(3 * perRow, rows);
    }
    /// <summary>An FDT layout page: the ruled port table (drawn unless an
    /// aspect is handed in), the cabinet block to its right with the FDT id
    /// and the splitter count, and the panel drawn on the block.</summary>
    public static FdtLayoutSheet FdtLayout(SheetFdt fdt, int capacity = 48,
        double tableAspect = 0)
    {
        var items = new List<Prim>();
        var table = PortTable(fdt, capacity);
        int perRow = table.Columns / 3;
        // The table is as wide as its groups: for example 69 mm times 2 groups gives 138 mm.
        double tableWidth = TableGroupWidth * perRow;
        // A given aspect fixes the table height from its width; otherwise
        // the height follows the row count.
        double scaled = tableAspect > 0 ? tableWidth * tableAspect : table.Rows.Count * TableRowHeight;
        // The block and table are centred on a common line 101 mm up. Once the table is taller
        // than 202 mm, the block moves up so that it stays centred on the table.
        double blockY = Math.Max(0, scaled / 2 - 101);
        // bodyTop is the table's top edge. The table is drawn downward from here, so it spans
        // blockY + 101 ± scaled/2.
        double bodyTop = blockY + 101 + scaled / 2;
        if (tableAspect <= 0)
            items.AddRange(TableDrawing(table, bodyTop));
        double blockX = tableWidth + 25;
        int splitters = Splitters(fdt.Fats.Count());
        items.Add(new PBlock(CabinetBlock, new XY(blockX, blockY)));
        items.Add(new PText(new(blockX + 138, blockY + 187), 8.84, fdt.Id,
            Gray, Align.Center, 0, 150));
        items.Add(new PText(new(blockX + 206.2, blockY + 61.5), 2.3,
            $"{splitters} X Splitter 1:8 ({splitters} Active)", White, Align.Left, 0, 0, TextFont.Label));
        // perRow doubles as the panel column count: one panel column per 24 ports.
        Panel(items, new(blockX, blockY), perRow, fdt.Fats.Count(), splitters);
        var diagram = new Diagram(items, blockX + 260,
            Math.Max(bodyTop, blockY + 192) + 5);
        return new FdtLayoutSheet(diagram, new(0, bodyTop), tableWidth, scaled);
    }
    /// <summary>Width of one PORT / FRONT / REAR group and the height of one
    /// table row, in mm.</summary>
    public const double TableGroupWidth = 69, TableRowHeight = 7.1;
    /// <summary>Draws a table: each row's cells centred in their columns
    /// (title rows as one centred text), ruled between rows and columns,
    /// with a frame around it, top edge at <paramref name="top"/>.</summary>
    public static List<Prim> TableDrawing(CellTable table, double top)
    {
        var items = new List<Prim>();
        // Widths repeat every three columns (19, 27, 23 mm), so each group is 69 mm, which matches
        // TableGroupWidth.
        double[] widths = Enumerable.Range(0, table.Columns).Select(c => TableColumnWidths[c % 3]).ToArray();
        double width = widths.Sum();
        double rowHeight = TableRowHeight;
        double y = top;
        foreach (TableRow row in table.Rows)
        {
            // y goes downward: each row spans y to y - rowHeight, and its text sits on the middle
            // line.
            double middle = y - rowHeight / 2;
            if (row.Title)
            {
                items.Add(new PText(new(width / 2, middle), 3.4, row.Cells[0], White, Align.Center,
                    0, width - 2, TextFont.Label));
            }
            else
            {
                double x = 0;
                for (int k = 0; k < widths.Length; k++)
                {
                    // Blank cells get no text, but the column rule is still drawn for them.
                    if (row.Cells[k].Length > 0)
                        items.Add(new PText(new(x + widths[k] / 2, middle), 3.2, row.Cells[k], White,
                            Align.Center, 0, widths[k] - 1, TextFont.Label));
                    // The first column has no inner rule of its own, because the outer frame edge
                    // drawn below serves as that line.
                    if (k > 0)
                        items.Add(new PLine([new(x, y), new(x, y - rowHeight)], White, false));
                    x += widths[k];
                }
            }
            items.Add(new PLine([new(0, y), new(width, y)], White, false));
            y -= rowHeight;
        }
        // This closing bottom rule is drawn at the last y, after the loop has stepped past the
        // final row.
        items.Add(new PLine([new(0, y), new(width, y)], White, false));
        items.Add(new PLine([new(0, top), new(0, y)], White, false));
        items.Add(new PLine([new(width, top), new(width, y)], White, false));
        return items;
    }
    /// <summary>The panel adapters on the cabinet block: columns at
    /// 139.6 + 6.7c, 2.43 x 1.54 adapters, rows 2.2274 apart from 125.93.</summary>
    private const double PanelX0 = 139.6, PanelColumnStep = 6.7,
        AdapterW = 2.43, AdapterH = 1.54, PanelRow0 = 125.93, PanelRowStep = 2.2274;
    /// <summary>Most panel columns drawn.</summary>
    public const int PanelColumns = 3;
    /// <summary>Splitter adapter positions on the block: three columns, two
    /// rows, so at most six splitters are drawn.</summary>
    private static readonly double[] FeederAdapterX = [139.6, 146.3, 153.14],
        FeederAdapterY = [137.13, 134.04];
    /// <summary>
    /// Indexed by tube number minus one, wrapping after twelve tubes. The values are drawing colour
    /// indices.
    /// </summary>
    private static readonly short[] TubeColors = [5, 40, 3, 32, 8, 7, 1, 2, 6, 30, 4, 211];
    private static void Panel(List<Prim> items, XY at, int columns, int fats, int splitters)
    {
        // P turns offsets within the block into page coordinates. Row m counts downward from
        // PanelRow0.
        XY P(double x, double y) => new(at.X + x, at.Y + y);
        double Row(int m) => PanelRow0 - m * PanelRowStep;
        XY[] Box(double x0, double yc) =>
            [P(x0, yc - 0.77), P(x0 + AdapterW, yc - 0.77),
             P(x0 + AdapterW, yc + 0.77), P(x0, yc + 0.77)];
        // The block itself carries the first two columns; only the third
        // is drawn.
        for (int column = 2; column < Math.Min(columns, PanelColumns) && column < PanelColumns; column++)
        {
            // The legs are 1.8 mm out from the adapter on each side: blue on the left, yellow on
            // the right.
            double left = PanelX0 + column * PanelColumnStep, leftLeg = left - 1.8,
                rightLeg = left + AdapterW + 1.8;
            items.Add(new PLine([P(leftLeg, Row(0)), P(leftLeg, 72.54)], Blue, false));
            // This joins the new column's blue leg to the leg of the column before it at y 72.54.
            items.Add(new PLine([P(PanelX0 + (column - 1) * PanelColumnStep - 1.8, 72.54),
                      P(leftLeg, 72.54)], Blue, false));
            items.Add(new PLine([P(rightLeg, 127.28), P(rightLeg, Row(22))], Yellow, false));
            for (int m = 0; m < 24; m++)
            {
                items.Add(new PLine(Box(left, Row(m)), White, true));
                items.Add(new PLine([P(left, Row(m)), P(leftLeg, Row(m))], Blue, false));
                // every other row gets its right leg
                if (m % 2 == 0)
                    items.Add(new PLine([P(left + AdapterW, Row(m)), P(rightLeg, Row(m))], Yellow, false));
                // The number continues across columns: column 2 starts at 49.
                items.Add(new PText(P(left + AdapterW + 0.6, Row(m)), 0.7, $"{column * 24 + m + 1}", White,
                    Align.Left));
            }
        }
        // used ports: every other adapter, one per FAT
        for (int i = 0; i < fats && 2 * i + 1 <= 24 * Math.Min(columns, PanelColumns); i++)
        {
            int slot = 2 * i;
            // slot/24 picks the column and slot%24 picks the row within it.
            items.Add(new PFill(Box(PanelX0 + (slot / 24) * PanelColumnStep, Row(slot % 24)), Green));
        }
        // splitters
        for (int i = 0; i < Math.Min(splitters, FeederAdapterX.Length * FeederAdapterY.Length); i++)
        {
            // Filled left to right, three per row, then the next row.
            double x = FeederAdapterX[i % 3], y = FeederAdapterY[i / 3];
            items.Add(new PFill([P(x, y), P(x + AdapterW, y), P(x + AdapterW, y + AdapterH), P(x, y + AdapterH)],
                Green));
        }
    }
    /// <summary>
    /// The MAIN cores drawing: the splitter column on the left, each
    /// splitter with its eight outputs, and the FDT box on the right with one
    /// block per cable that has FATs — the cores with their tube brackets,
    /// the FAT units, and each FAT wired from its splitter output to its
    /// core's landing. The area name is written vertically on the right.
    /// </summary>
    public static Diagram MainCore(SheetFdt fdt, string area)
    {
        var items = new List<Prim>();
        // Cables without FATs are left out of the drawing entirely, both from the box height and
        // from the blocks.
        var real = fdt.Cables.Where(c => c.Fats.Count > 0).ToList();
        int fats = real.Sum(c => c.Fats.Count);
        // Each 12-core tube adds an extra TubeGap. Example: core 13 is at 12*1.385 + 3.5 = 20.12
        // mm.
        double CoreOffset(int core) => (core - 1) * CoreStep + ((core - 1) / 12) * TubeGap;
        // Math.Max keeps the height positive for a cable reported with zero cores.
        double BlockH(SheetCable c) => CoreTop + CoreOffset(Math.Max(1, c.Cores)) + 10;
        int splitters = Splitters(fats);
        // The column's height reaches down to the last splitter's centre, plus 26 mm below it.
        double columnTop = 40.37 + (splitters - 1) * SplitterStep + 26;
        double blocks = 23.33 + real.Sum(BlockH) + Math.Max(0, real.Count - 1) * BlockGap + 12;
        // The box is as tall as the taller of the splitter column and the cable blocks, with a 120
        // mm minimum.
        double boxH = Math.Max(Math.Max(columnTop, blocks), 120);
        double boxX = 143.06;
        // widest block: first-FAT offset + (FATs-1) steps + one FAT + 12 mm.
        int widest = Math.Max(1, real.Select(c => c.Fats.Count).DefaultIfEmpty(1).Max());
        // The width covers the cable with the most FATs; DefaultIfEmpty avoids Max throwing when
        // no cable has FATs.
        double boxW = boxX + FatX0 + (widest - 1) * FatStep + FatW + 12;
        double innerRight = boxW - 2;
        items.Add(new PLine(Rect(0, 0, LeftW, boxH), Green, true, Medium));
        items.Add(new PText(new(70.15, boxH - 10.4), 11.16, fdt.Id,
            White, Align.Center, 0, 130.3, TextFont.Title, -1, 0.64));
        var arrowDots = new List<XY>();
        for (int c = 1; c <= splitters; c++)
        {
            // Splitters are stacked downward from the top of the box, 24.14 mm apart.
            double cy = boxH - 40.37 - (c - 1) * SplitterStep;
            items.Add(new PLine([new(46.42, cy + 10.95), new(27.46, cy),
                new(46.42, cy - 10.95)], White, true, Heavy)); // triangle
            items.Add(new PText(new(33, cy), 4.98, $"SPL {c}",
                White, Align.Left, 0, 0, TextFont.Title));
            items.Add(new PLine([new(5.09, cy), new(27.46, cy)],
                White, false, Heavy));
            items.Add(new PLine([new(23, cy + 10.6), new(22.2, cy + 9.8),
                new(22.2, cy + 0.8), new(21.4, cy),
                new(22.2, cy - 0.8), new(22.2, cy - 9.8),
                new(23, cy - 10.6)], Red, false,
                Medium, [0.41421356, 0, -0.41421356, -0.41421356, 0, 0.41421356, 0]));
            items.Add(new PText(new(7.36, cy + 3.2), 2.26, "Service",
                White, Align.Left, 0, 0, TextFont.Title));
            items.Add(new PText(new(7.36, cy - 0.6), 2.26, "cores",
                White, Align.Left, 0, 0, TextFont.Title));
            items.Add(new PText(new(7.36, cy - 4.4), 2.26, "to Feeder",
                White, Align.Left, 0, 0, TextFont.Title));
            for (int lead = 1; lead <= SplitterOutputs; lead++)
            {
                double leadY = cy + 9.69 - (lead - 1) * OutStep;
                // output line and its end dot; outputs 1 and 8 are numbered
                items.Add(new PLine([new(46.42, leadY),
                    new(59.62, leadY)], White, false, Thin));
                items.Add(new PCircle(new(60.05, leadY), 0.43,
                    White, Thin));
                if (lead is 1 or SplitterOutputs)
                {
                    items.Add(new PLine([new(46.42, leadY),
                        new(48.61, leadY)], White, false, Heavy));
                    items.Add(new PText(new(49, leadY), 2.08, $"{lead}",
                        White, Align.Left,
                        0, 0, TextFont.Core, -1, 1.2));
                }
                // Dots are added in splitter-then-output order, so the k-th dot is output
                // ((k-1)%8)+1 of splitter (k-1)/8+1. FATs take them in the same order through
                // position.
                arrowDots.Add(new(60.48, leadY));
            }
        }
        items.Add(new PLine(Rect(boxX, 0, boxW, boxH), Red, true, Medium));
        double y = boxH - 23.33;
        // position counts FATs across all cables in drawing order, and it matches them to
        // arrowDots.
        int position = 0;
        // spacing of the vertical runs from the splitter outputs
        double rail = Math.Min(2.77, 64.28 / Math.Max(1, fats - 1));
        foreach (var cable in real)
        {
            double top = y;
            double RowOf(int core) => top - CoreTop - CoreOffset(core);
            double cabinet = boxX;
            XY connector = new(cabinet + FatX0 + 5.42, top - 4.3);
            items.Add(new PText(new(cabinet + 47.41, top + 3.95), 2.26, "Pigtail with SC/APC",
                Red, Align.Left, 0, 0, TextFont.Title));
            items.Add(new PLine([new(cabinet + 47.44, top + 2.14),
                new(cabinet + 68.28, top + 2.14), connector],
                Blue, false, Medium));
            items.Add(Arrow(new(cabinet + 68.28, top + 2.14), connector, 1.6, Blue));
            items.Add(new PText(new(cabinet + 23.33, top - 8), 2.83, "Expansion Cores",
                Red, Align.Left, 0, 0, TextFont.Title));
            items.Add(new PText(new(cabinet + 23.33, top - 12.3), 2.83, "Service Cores",
                Red, Align.Left, 0, 0, TextFont.Title));
            items.Add(new PText(new(cabinet + 48.37, top - 12.7), 2.26, $"FO C ({cable.Cores} C)",
                Purple, Align.Left, 0, 0, TextFont.Title));
            // where each fed core ends: its first FAT's landing
            var landingX = new Dictionary<int, double>();
            for (int i = 0; i < cable.Fats.Count; i++)
            {
                SheetFat f = cable.Fats[i];
                // Only the first FAT on a core decides where the core's line stops. Cores outside
                // 1..Cores are ignored.
                if (f.Core > 0 && f.Core <= cable.Cores && !landingX.ContainsKey(f.Core))
                    landingX[f.Core] = cabinet + FatX0 + i * FatStep + 5.42 - 0.68;
            }
            // cores into the box; the first and last of each tube and the
            // cable's last core are labelled
            for (int core = 1; core <= cable.Cores; core++)
            {
                double cy = RowOf(core);
                // Cores not fed by any FAT run to the box's inner right edge.
                double coreEnd = landingX.TryGetValue(core, out double landing) ? landing : innerRight;
                int inTube = (core - 1) % 12 + 1;
                // the last two cores of each tube are magenta
                bool tubeEnd = inTube >= 11;
                short core_color = tubeEnd ? Magenta : White;
                double weight = tubeEnd ? 0.05 : 0;
                if (inTube == 1 || inTube == 12 || core == cable.Cores)
                {
                    items.Add(new PLine([new(cabinet + 2.25, cy), new(cabinet + 32.6, cy)],
                        core_color, false, weight));
                    // Labelled cores leave a gap between 32.6 and 37.6 for their number. The right
                    // part is drawn only if it ends past that gap.
                    if (coreEnd > cabinet + 37.6)
                        items.Add(new PLine([new(cabinet + 37.6, cy), new(coreEnd, cy)],
                            core_color, false, weight));
                    items.Add(new PText(new(cabinet + 35.1, cy), 1.42, $"{core}F",
                        core_color, Align.Center, 0, 0, TextFont.Core, -1, 1.2));
                }
                else
                {
                    items.Add(new PLine([new(cabinet + 2.25, cy), new(coreEnd, cy)],
                        core_color, false, weight));
                }
            }
            // tubes: colour-coded bracket with the tube number beside it
            for (int tube = 1; (tube - 1) * 12 < cable.Cores; tube++)
            {
                int a = (tube - 1) * 12 + 1, b = Math.Min(tube * 12, cable.Cores);
                short color = TubeColors[(tube - 1) % TubeColors.Length];
                items.Add(new PText(new(cabinet + 45.46, RowOf(a) + 1.9),
                    1.67, $"Tube {tube:00}", color, Align.Left, 0, 0, TextFont.Title));
                items.Add(new PLine([new(cabinet + 48.4, RowOf(a) + 0.8),
                    new(cabinet + 48.4, RowOf(b) - 0.8)], color, false, Bold, [-0.3, 0]));
            }
            // FAT units side by side, by position in the cable
            var fed = cable.Fats;
            // The FAT units run from the top of the block to 10 mm below the last core.
            double bundle = RowOf(Math.Max(1, cable.Cores)) - 10;
            for (int i = 0; i < fed.Count; i++)
            {
                SheetFat f = fed[i];
                double x = cabinet + FatX0 + i * FatStep;
                items.Add(new PLine(Rect(x, bundle, x + FatW, top), Green, true,
                    Medium));
                items.Add(new PText(new(x, top + 3),
                    3.46, $"FAT {f.Label}", Red, Align.Left,
                    0, 0, TextFont.Mark, Bold));
                items.Add(new PLine([new(x + 9.64, top - 1.86),
                    new(x + 5.42, top - 4.3), new(x + 9.64, top - 6.74)],
                    Red, true, Medium));
                items.Add(new PLine([new(x + 9.64, top - 2.3),
                    new(x + 11.3, top - 2.3)], White, false, Heavy));
                items.Add(new PLine([new(x + 9.64, top - 6.3),
                    new(x + 11.3, top - 6.3)], White, false, Heavy));
                items.Add(new PText(new(x + 11.6, top - 2.3),
                    1.7, "1", White, Align.Left,
                    0, 0, TextFont.Core));
                items.Add(new PText(new(x + 11.6, top - 6.3),
                    1.7, "8", White, Align.Left,
                    0, 0, TextFont.Core));
                items.Add(new PText(new(x + 1.3, top - 15.9),
                    1.7, f.Core > 0 ? $"F{f.Core}" : "F-",
                    White, Align.Left, 0, 0, TextFont.Core));
                // position is counted even for FATs with no valid core, so their splitter output
                // is skipped rather than reused.
                position++;
                // the FAT's input down to its core's landing, and the run
                // from its splitter output
                if (f.Core > 0 && f.Core <= cable.Cores)
                {
                    double cy = RowOf(f.Core);
                    items.Add(new PLine([new(x + 5.42, top - 4.3),
                        new(x + 5.42, cy + 0.68)], White, false, Heavy));
                    items.Add(new PCircle(new(x + 5.42, cy), 0.68, CoreRed, 0.09));
                    if (f.Core < cable.Cores)
                        items.Add(new PCircle(new(x + 6.42, RowOf(f.Core + 1)),
                            0.68, CoreRed, 0.09));
                    // FATs beyond splitters*8 outputs get no run. This can only happen when the
                    // counts disagree.
                    if (position <= arrowDots.Count)
                    {
                        XY dot = arrowDots[position - 1];
                        // each run gets its own vertical so they never overlap
                        double sx = 130.28 - (position - 1) * rail;
                        items.Add(new PLine([dot, new(sx, dot.Y), new(sx, cy), new(cabinet + 2.25, cy)],
                            White, false, Heavy));
                    }
                }
            }
            // The next cable block starts BlockGap below this block's bottom.
            y = bundle - BlockGap;
        }
        // area name right of the box, rotated 90°, centred on its height
        if (area.Trim().Length > 0)
            items.Add(new PText(new(boxW + 15, boxH / 2), 11.16, area.Trim(),
                Red, Align.Center, Math.PI / 2, boxH * 0.95, TextFont.Title, -1, 0.64));
        return new Diagram(items, boxW + 25, boxH);
    }
    /// <summary>A filled arrowhead at <paramref name="tip"/>, pointing away
    /// from <paramref name="from"/>.</summary>
    private static PFill Arrow(XY from, XY tip, double size, short color)
    {
        double dx = tip.X - from.X, dy = tip.Y - from.Y;
        // The floor avoids dividing by zero when tip and from coincide.
        double length = Math.Max(1e-9, Math.Sqrt(dx * dx + dy * dy));
        double ux = dx / length, uy = dy / length;
        var back = new XY(tip.X - ux * size, tip.Y - uy * size);
        // The base is one third of size on each side of the shaft, set back size from the tip.
        return new PFill([tip, new(back.X - uy * size / 3, back.Y + ux * size / 3),
            new(back.X + uy * size / 3, back.Y - ux * size / 3)], color);
    }
    private static XY[] Rect(double x0, double y0, double x1, double y1) =>
        [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];
    /// <summary>The cells of one port row: number, front, rear.</summary>
    internal static IEnumerable<string> Row(PortRow r) =>
        new[] { $"{r.Port}", r.Front, r.Rear };
}
