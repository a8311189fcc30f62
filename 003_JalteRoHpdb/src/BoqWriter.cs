using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using JalteRo.Core.Boq;

namespace JalteRo.Hpdb;

/// <summary>
/// Fills the BOQ template and saves it as an .xlsx workbook.
/// </summary>
internal static class BoqWriter
{
    /// <summary>
    /// Matches a three-column row total such as "=D12+E12+F12"; the backreference requires all
    /// three cells to be on the same row, so mixed-row sums are left alone.
    /// </summary>
    private static readonly Regex ThreeFdtTotal = new(@"^=?D(\d+)\+E\1\+F\1$");
    /// <summary>
    /// Detects a formula already wrapped as ROUNDUP(...,0) so a second fill run does not wrap it
    /// twice.
    /// </summary>
    private static readonly Regex AlreadyRoundedUp = new(@"^ROUNDUP\(.*,\s*0\)$", RegexOptions.IgnoreCase);

    public static void Fill(BoqFillRequest request)
    {
        using var workbook = new XLWorkbook(request.Template);

        // Column insertion runs before the assumption cells are written, so assumption addresses
        // must refer to the widened layout.
        if (request.FdtColumns > 2)
            PrepareFdtColumns(workbook.Worksheet("BoM AE"), request.FdtColumns);

        // A value of 1 keeps the template as it is; only two or more spinter columns rebuild the
        // block.
        if (request.SfFdtColumns > 1)
            PrepareSfColumns(workbook.Worksheet("BoM AE"), request.SfFdtColumns);

        // 1) Assumptions - plain values or formulas.
        foreach (var cell in request.Cells)
        {
            var target = workbook.Worksheet(cell.Sheet).Cell(cell.Address);
            // A formula takes priority over Number and Text; a cell with neither number nor text
            // is written as an empty string.
            if (cell.Formula is not null)
                target.FormulaA1 = cell.Formula.TrimStart('=');
            else if (cell.Number is double number)
                target.Value = number;
            else
                target.Value = cell.Text ?? "";
        }

        // 2) Town-style overrides on every plain text label (like Excel's Find & Replace).
        if (request.Replace.Count > 0)
        {
            // Formula cells and non-text cells are skipped, so a replacement only changes literal
            // labels and never formula text.
            var labels = workbook.Worksheets
                .SelectMany(w => w.CellsUsed())
                .Where(c => !c.HasFormula && c.DataType == XLDataType.Text);

            foreach (var label in labels)
            {
                var text = label.GetString();
                // Replacements are applied in dictionary order, each on the previous result; if
                // one value contains a later key, that later key rewrites it again.
                var result = request.Replace.Aggregate(text, (t, r) => t.Replace(r.Key, r.Value));
                // Only changed cells are written back, which keeps the other cells untouched.
                if (result != text)
                    label.Value = result;
            }
        }

        // 3) Round the listed counts up to whole numbers.
        var ws = workbook.Worksheet("BoM AE");
        foreach (var addr in request.RoundUp)
        {
            var target = ws.Cell(addr);
            // Plain values cannot be wrapped, so they are left as they are.
            if (!target.HasFormula)
                continue;
            var body = target.FormulaA1.Trim().TrimStart('=');
            if (!AlreadyRoundedUp.IsMatch(body))
                target.FormulaA1 = $"ROUNDUP(({body}),0)";
        }

        // 4) Recalculate on open, save and fix up the style flags.
        workbook.ForceFullCalculation = true;
        // ClosedXML does not calculate values, so Excel has to recompute every wrapped or
        // rewritten formula when the file opens.
        workbook.FullCalculationOnLoad = true;

        var directory = Path.GetDirectoryName(Path.GetFullPath(request.Output));
        // A bare file name gives an empty directory, and creating an existing directory does
        // nothing.
        if (directory is not null)
            Directory.CreateDirectory(directory);
        workbook.SaveAs(request.Output);
        // This runs on the saved file, after SaveAs, so it must come last.
        XlsxStyleFlags.Fix(request.Output);
    }

    /// <summary>
    /// Rebuilds the SF-FDT area of the sheet for a variable number of spinter FDT columns:
    /// columns are inserted after column M, filled with a copy of it, and the total in column M
    /// summed across all spinter columns. The N=1 template is left untouched.
    /// </summary>
    private static void PrepareSfColumns(IXLWorksheet ws, int fdts)
    {
        const int anchor = 13; // column M
        // An empty sheet gives row 1, and the row range below is then empty.
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;

        // Only rows with a value in the anchor column get the new total.
        var fdtRows = Enumerable.Range(2, Math.Max(0, lastRow - 1))
            .Where(r => !ws.Cell(r, anchor).IsEmpty()).ToList();

        // The data rows are collected before the insertion; inserting after M leaves their row
        // numbers unchanged.
        ws.Column(anchor).InsertColumnsAfter(fdts);
        var block = ws.Range(1, anchor, lastRow, anchor);
        for (var column = anchor + 1; column <= anchor + fdts; column++)
        {
            block.CopyTo(ws.Cell(1, column));
            ws.Column(column).Width = ws.Column(anchor).Width;
        }

        // Sum over all spinter columns.
        var first = BoqLayout.SfFdtColumn(0);
        var last = BoqLayout.SfFdtColumn(fdts - 1);
        foreach (var row in fdtRows)
            ws.Cell(row, anchor).FormulaA1 = $"SUM({first}{row}:{last}{row})";
    }

    /// <summary>
    /// Town templates carry 3D-FDT columns D-F; extra spinter columns are inserted after F and
    /// the row totals (=D+E+F) rewritten to sum the whole block, so scoring counts them all.
    /// </summary>
    private static void PrepareFdtColumns(IXLWorksheet ws, int fdts)
    {
        const int anchor = 6; // column F
        int extra = fdts - 3;
        // With fdts equal to 3, extra is 0: the copy loop still fills column F, but the totals are
        // left alone.
        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 1;

        if (extra > 0)
            ws.Column(anchor).InsertColumnsAfter(extra);

        // Column E is the pattern copied into F and into every inserted column, up to column
        // 3+fdts. For example, fdts 5 fills F, G and H.
        var block = ws.Range(1, 5, lastRow, 5);
        for (int column = anchor; column < 4 + fdts; column++)
        {
            block.CopyTo(ws.Cell(1, column));
            ws.Column(column).Width = ws.Column(5).Width;
        }

        if (extra <= 0)
            return;

        // For example, fdts 5 gives column index 8, so the totals become SUM(Dn:Hn).
        var last = BoqLayout.ColumnName(4 + fdts - 1);
        foreach (var cell in ws.Column(3).CellsUsed().Where(c => c.HasFormula))
        {
            // Spaces are removed first so that "=D5 + E5 + F5" also matches.
            var match = ThreeFdtTotal.Match(cell.FormulaA1.Replace(" ", ""));
            if (match.Success)
                cell.FormulaA1 = $"SUM(D{match.Groups[1].Value}:{last}{match.Groups[1].Value})";
        }
    }
}
