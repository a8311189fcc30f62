using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using JalteRo.Core.Hpdb;
using JalteRo.Core.Sisir;

namespace JalteRo.Hpdb;

public static class MancoreWriter
{
    public const string RecordSheet = "ZALMEREL_MANCORE";
    private const string PlaceholderRule = "OR(ISNUMBER(SEARCH(\"--\",L4)),ISNUMBER(SEARCH(\"xx\",L4)))";

    public static IReadOnlyList<string> Sheets(string path)
    {
        if (!File.Exists(path)) return Array.Empty<string>();
        using var wb = new XLWorkbook(path);
        return wb.Worksheets.Where(w => w.Name != RecordSheet).Select(w => w.Name).ToList();
    }

    public static MancoreReport Update(MancoreRequest req, Action<string>? log)
    {
        var report = new MancoreReport();
        void Log(string s) { report.Lines.Add(s); log?.Invoke(s); }

        using var wb = File.Exists(req.Path) ? new XLWorkbook(req.Path) : new XLWorkbook();
        var sheetName = string.IsNullOrWhiteSpace(req.Sheet) ? "FEEDER - " + req.FeederCores.ToString(CultureInfo.InvariantCulture) : req.Sheet.Trim();
        IXLWorksheet ws;
        if (!wb.TryGetWorksheet(sheetName, out ws!))
        {
            ws = NewSheet(wb, sheetName, req.FeederCores);
            Log($"New sheet \"{sheetName}\" with {req.FeederCores} feeder cores.");
        }

        // What this tool wrote before.
        var rec = wb.Worksheets.FirstOrDefault(w => w.Name == RecordSheet);
        var records = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
        if (rec != null)
            foreach (var r in rec.RowsUsed().Skip(1))
                if (r.Cell(1).GetString() == sheetName)
                    records[r.Cell(2).GetString()] = new Record { Fdt = r.Cell(3).GetString(), Value = r.Cell(4).GetString() };

        var lastRow = Math.Max(ws.LastRowUsed()?.RowNumber() ?? 4, 4);
        var spare = req.SpareRows.Where(s => s.Trim().Length > 0).Select(s => s.Trim()).ToList();

        foreach (var f in req.Fdts)
        {
            var mine = records.Where(r => string.Equals(r.Value.Fdt, f.FdtId, StringComparison.OrdinalIgnoreCase)).ToList();
            var oldStart = mine.Count > 0 ? mine.Min(r => ws.Cell(r.Key).Address.RowNumber) : (int?)null;
            var oldEnd = mine.Count > 0 ? mine.Max(r => ws.Cell(r.Key).Address.RowNumber) : -1;

            var need = MancoreLayout.RowsNeeded(f, spare);

            // A block no one made but that is already there: someone typed it by hand.
            if (oldStart == null && HandMadeBlock(ws, f.FdtId, lastRow) is { } other)
            {
                Log($"{f.FdtId}: already in the sheet (row {other}, feeder core {MancoreLayout.CoreOfRow(other)}) but not made by ZALMEREL - left alone.");
                continue;
            }
            // Where: the FDT's first feeder core if the team gave one (a renumber moves the FDT),
            // else where it already is, else the first row with room.
            int start;
            if (req.FirstCores.TryGetValue(f.FdtId, out var core) && core > 0) start = MancoreLayout.RowOfCore(core);
            else if (oldStart != null) start = oldStart.Value;
            else if (FirstFree(ws, need, Math.Max(lastRow, MancoreLayout.RowOfCore(req.FeederCores))) is { } free) start = free;
            else { Log($"{f.FdtId}: no {need} free feeder cores in a row - give the first core."); continue; }

            // Must not collide with a block this tool did not write.
            var clash = Enumerable.Range(start, need).FirstOrDefault(r =>
                (r < (oldStart ?? int.MaxValue) || r > oldEnd) && !RowFree(ws, r));
            if (clash > 0)
            {
                Log($"{f.FdtId}: feeder core {MancoreLayout.CoreOfRow(clash)} (row {clash}) is used by something else - " +
                    $"needs {need} cores from core {MancoreLayout.CoreOfRow(start)}. Nothing written for this FDT.");
                continue;
            }

            // Remove this tool's old block - merges first, some of them protect a Description,
            // so they are taken out within the block only.
            if (oldStart != null)
                foreach (var m in ws.MergedRanges.Where(m =>
                             m.FirstRow().RowNumber() >= oldStart && m.LastRow().RowNumber() <= oldEnd &&
                             m.FirstColumn().ColumnNumber() >= 12 && m.LastColumn().ColumnNumber() <= 73).ToList())
                    m.Unmerge();

            // Sub feeder cores continue from what the cables already use.
            var subCore = NextSfCore(ws, f.SfCable, start, need, oldStart, oldEnd, lastRow);

            var (cells, merges) = MancoreLayout.Build(f, MancoreLayout.CoreOfRow(start), subCore, spare);
            var newCells = new HashSet<string>(cells.Select(c => ((object)ws.Cell(c.Row, c.Col).Address).ToString()!), StringComparer.OrdinalIgnoreCase);

            // Gone formula rows: clear them, but not where the team has typed something.
            var kept = 0; var keptSample = new List<string>();
            foreach (var (cellRef, r) in records.Where(r => string.Equals(r.Value.Fdt, f.FdtId, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (newCells.Contains(cellRef)) continue;
                var c = ws.Cell(cellRef);
                if (c.GetString() == r.Value) c.Clear(XLClearOptions.Contents);   // our own formula, not there any more
                records.Remove(cellRef);
            }

            foreach (var c in cells)
            {
                var cell = ws.Cell(c.Row, c.Col);
                var key = ((object)cell.Address).ToString()!;
                var had = cell.GetString();
                var made = Text(c.Value);
                var ours = records.TryGetValue(key, out var r) && r.Value == had;

                if (had.Length == 0 || ours || had == made)
                {
                    Set(cell, c.Value);
                    records[key] = new Record { Fdt = f.FdtId, Value = made };
                    report.Written++;
                }
                else
                {
                    kept++;
                    if (keptSample.Count < 5) keptSample.Add($"{key} \"{Short(had)}\"");
                }
                Style(cell, c.Col == 12 || c.Col == 68);
            }
            foreach (var m in merges)
            {
                var rg = ws.Range(m.Row1, m.Col, m.Row2, m.Col);
                rg.Merge();
                rg.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            report.Kept += kept;

            var gaps = cells.Count(c => Text(c.Value).Contains("--") || Text(c.Value).Contains("xx"));
            Log($"{f.FdtId}: feeder cores {MancoreLayout.CoreOfRow(start)}-{MancoreLayout.CoreOfRow(start + need - 1)}, " +
                $"{f.Clusters.Count} cluster(s), sub feeder cores {subCore}-{subCore + need - 1}" +
                (kept > 0 ? $"; {kept} cell(s) typed by the team kept: {string.Join(", ", keptSample)}{(kept > keptSample.Count ? " ..." : "")}" : "") +
                (gaps > 0 ? $"; {gaps} cell(s) still to fill from the field (orange)" : ""));

            lastRow = Math.Max(lastRow, start + need - 1);
        }

        AddPlaceholderRule(ws, Math.Max(lastRow, ws.LastRowUsed()?.RowNumber() ?? lastRow));
        report.Placeholders = ws.Range(4, 12, Math.Max(lastRow, 4), 73)
            .CellsUsed().Count(c => c.GetString().Contains("--") || c.GetString().Contains("xx"));

        SaveRecords(wb, sheetName, records);
        wb.SaveAs(req.Path);
        XlsxStyleFlags.Fix(req.Path);
        return report;
    }

    // ---------- sheet ----------

    private static IXLWorksheet NewSheet(XLWorkbook wb, string name, int cores)
    {
        var ws = wb.Worksheets.Add(name);
        foreach (var (r, c, t) in MancoreLayout.Headers(name))
        {
            var cell = ws.Cell(r, c);
            cell.Value = t;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(r == 2 ? "#A03070" : r == 1 ? "#0B3777" : "#707075");
        }
        var head = ws.Range(1, 1, 3, 73);
        head.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        head.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        head.Style.Alignment.WrapText = true;

        foreach (var (row, col, v) in MancoreLayout.CoreRows(cores))
            Set(ws.Cell(row, col), v);

        var body = ws.Range(1, 1, MancoreLayout.RowOfCore(cores), 73);
        body.Style.Font.FontName = "Calibri";
        body.Style.Font.FontSize = 10;
        body.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        body.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        ws.Range(4, 6, MancoreLayout.RowOfCore(cores), 11).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Column(8).Width = 14; ws.Column(12).Width = 30; ws.Column(42).Width = 40;
        ws.Column(67).Width = 36; ws.Column(68).Width = 26; ws.Column(73).Width = 14;
        ws.SheetView.FreezeRows(3);
        return ws;
    }

    private static bool RowFree(IXLWorksheet ws, int row)
    {
        for (var c = 12; c <= 73; c++)
        {
            var cell = ws.Cell(row, c);
            if (cell.GetString().Trim().Length > 0 || cell.IsMerged()) return false;
        }
        return true;
    }

    private static int? FirstFree(IXLWorksheet ws, int needed, int lastRow)
    {
        var free = 0;
        for (var r = 4; r <= lastRow; r++)
        {
            free = RowFree(ws, r) ? free + 1 : 0;
            if (free == needed) return r - needed + 1;
        }
        return null;
    }

    /// <summary>First row whose cluster names this FDT although ZALMEREL did not write it: a block the team typed.</summary>
    private static int? HandMadeBlock(IXLWorksheet ws, string fdtId, int lastRow)
    {
        for (var r = 4; r <= lastRow; r++)
            if (string.Equals(MancoreLayout.FdtOf(ws.Cell(r, 68).GetString()), fdtId, StringComparison.OrdinalIgnoreCase))
                return r;
        return null;
    }

    /// <summary>Next free "sf_k" for a sub feeder cable. Reuses the number this tool wrote before for its own FDT.</summary>
    private static int NextSfCore(IXLWorksheet ws, string sfCable, int start, int needed, int? oldStart, int oldEnd, int lastRow)
    {
        if (oldStart != null)
        {
            var n = ws.Cell(oldStart.Value, 45).GetString();
            if (n.Length > 0 && int.TryParse(n, out var k) &&
                string.Equals(ws.Cell(oldStart.Value, 42).GetString().Trim(), sfCable.Trim(), StringComparison.OrdinalIgnoreCase))
                return k;
        }
        if (sfCable.Length == 0) return 1;
        var next = 0;
        for (var r = 4; r <= lastRow; r++)
        {
            if (r >= start && r < start + needed) continue;
            if (oldStart != null && r >= oldStart && r <= oldEnd) continue;
            if (!string.Equals(ws.Cell(r, 42).GetString().Trim(), sfCable, StringComparison.OrdinalIgnoreCase)) continue;
            if (int.TryParse(ws.Cell(r, 45).GetString(), out var k)) next = Math.Max(next, k);
        }
        return next + 1;
    }

    private static void AddPlaceholderRule(IXLWorksheet ws, int lastRow)
    {
        if (ws.ConditionalFormats.Any(cf => cf.Values.Values.Any(v => v.Value != null && v.Value.Contains("SEARCH(\"--\""))))
            return;
        ws.Range(4, 12, Math.Max(lastRow, 4) + 200, 73)
          .AddConditionalFormat().WhenIsTrue("=" + PlaceholderRule)
          .Fill.SetBackgroundColor(XLColor.FromHtml("#FFC000"));
    }

    // ---------- record of what this tool wrote ----------

    private sealed class Record { public string Fdt = ""; public string Value = ""; }

    private static void SaveRecords(XLWorkbook wb, string sheetName, Dictionary<string, Record> records)
    {
        // Other sheets' records are kept.
        var all = new List<(string Sheet, string Cell, string Fdt, string Value)>();
        if (wb.TryGetWorksheet(RecordSheet, out var old))
        {
            foreach (var r in old.RowsUsed().Skip(1))
                if (r.Cell(1).GetString() != sheetName)
                    all.Add((r.Cell(1).GetString(), r.Cell(2).GetString(), r.Cell(3).GetString(), r.Cell(4).GetString()));
            wb.Worksheets.Delete(RecordSheet);
        }
        var ws = wb.Worksheets.Add(RecordSheet);
        ws.Cell(1, 1).Value = "Sheet"; ws.Cell(1, 2).Value = "Cell"; ws.Cell(1, 3).Value = "FDT";
        ws.Cell(1, 4).Value = "Value written by JALTERO (KJTMANCORE) - a cell that still has this value may be rewritten; do not edit";
        var n = 2;
        foreach (var r in all) { ws.Cell(n, 1).Value = r.Sheet; ws.Cell(n, 2).Value = r.Cell; ws.Cell(n, 3).Value = r.Fdt; ws.Cell(n, 4).Value = r.Value; n++; }
        foreach (var (cell, r) in records.OrderBy(k => k.Value.Fdt).ThenBy(k => k.Key))
        {
            ws.Cell(n, 1).Value = sheetName; ws.Cell(n, 2).Value = cell; ws.Cell(n, 3).Value = r.Fdt; ws.Cell(n, 4).Value = r.Value; n++;
        }
        ws.Visibility = XLWorksheetVisibility.Hidden;
    }

    // ---------- values and style ----------

    private static string Text(object? v)
        => v is int i ? i.ToString(CultureInfo.InvariantCulture)
         : v is double d ? d.ToString(CultureInfo.InvariantCulture)
         : v!.ToString() ?? "";

    private static string Short(string s) => s.Length <= 40 ? s : s[..40] + "...";

    private static void Set(IXLCell cell, object? v)
    {
        switch (v)
        {
            case int i: cell.Value = i; break;
            case double d: cell.Value = d; break;
            default: cell.Value = v!.ToString(); break;
        }
    }

    private static void Style(IXLCell cell, bool wrap)
    {
        var s = cell.Style;
        s.Font.FontName = "Calibri";
        s.Font.FontSize = 10;
        s.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        s.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        if (wrap) s.Alignment.WrapText = true;
        s.Border.TopBorder = XLBorderStyleValues.Thin;
        s.Border.BottomBorder = XLBorderStyleValues.Thin;
        s.Border.LeftBorder = XLBorderStyleValues.Thin;
        s.Border.RightBorder = XLBorderStyleValues.Thin;
    }
}
