/*
 * In-memory spreadsheet model: a book holds sheets, and each sheet collects its cells, merged
 * ranges and widths in plain lists and a dictionary for a writer to read. Set, Formula and Fill
 * only append, so a cell written twice at the same position is kept twice.
 */
using System.Collections.Generic;

namespace JalteRo.Core.Sisir;

public sealed record XlCell(int Row, int Col, object? Value, XlStyle Style = XlStyle.Body,
                            string? Formula = null, string? Fill = null);

public sealed class XlSheet
{
    public string Name { get; init; } = "";
    public List<XlCell> Cells { get; } = new();
    public List<(int Row1, int Col1, int Row2, int Col2)> Merges { get; } = new();
    public Dictionary<int, double> Widths { get; } = new();
    public void Set(int row, int col, object? value, XlStyle style = XlStyle.Body)
        => Cells.Add(new XlCell(row, col, value, style));
    public void Formula(int row, int col, string formula, XlStyle style = XlStyle.Body)
        => Cells.Add(new XlCell(row, col, null, style, Formula: formula));

    public void Fill(int row, int col, object? value, string fill, XlStyle style = XlStyle.Body)
        => Cells.Add(new XlCell(row, col, value, style, Fill: fill));
    /// <summary>
    /// Skips any range whose end is at or before its start in both row and column, such as a single
    /// cell.
    /// </summary>
    public void Merge(int row1, int col1, int row2, int col2)
    { if (row2 > row1 || col2 > col1) Merges.Add((row1, col1, row2, col2)); }
}

public sealed class XlBook
{
    public List<XlSheet> Sheets { get; } = new();
}
