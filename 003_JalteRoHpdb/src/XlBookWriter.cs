using ClosedXML.Excel;
using JalteRo.Core.Sisir;

namespace JalteRo.Hpdb;

/// <summary>
/// Writes the core's <see cref="XlBook"/> with ClosedXML: one worksheet per <see cref="XlSheet"/>, cells in
/// order (a later entry for the same cell wins), merges and column widths.
/// </summary>
public static class XlBookWriter
{
    public static void Write(XlBook book, string path)
    {
        using var wb = new XLWorkbook();
        foreach (var sheet in book.Sheets)
        {
            var ws = wb.Worksheets.Add(sheet.Name);
            foreach (var c in sheet.Cells)
            {
                var cell = ws.Cell(c.Row, c.Col);
                if (c.Formula is not null)
                    cell.FormulaA1 = c.Formula.TrimStart('=');
                else
                    cell.Value = c.Value switch
                    {
                        null => Blank.Value,
                        string s => s,
                        int i => i,
                        long l => l,
                        double d => d,
                        bool b => b,
                        _ => c.Value.ToString(),
                    };
                // The style is applied before the cell's own Fill, so a Fill set on the cell
                // overrides the fill its style gives.
                Apply(cell.Style, c.Style);
                if (c.Fill is not null)
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml(c.Fill);
            }
            foreach (var (r1, c1, r2, c2) in sheet.Merges)
                ws.Range(r1, c1, r2, c2).Merge();
            foreach (var (col, width) in sheet.Widths)
                ws.Column(col).Width = width;
        }
        wb.SaveAs(path);
        // This works on the file that SaveAs has just written, so it has to run after it.
        XlsxStyleFlags.Fix(path);
    }

    /// <summary>Font, fill, alignment and border of each <see cref="XlStyle"/>.</summary>
    private static void Apply(IXLStyle st, XlStyle style)
    {
        st.Font.FontName = "Calibri";
        st.Font.FontSize = style == XlStyle.Title ? 14 : 10;
        // Only Body, Idle and Spare use regular weight. Every other style is bold, Title and Label
        // included.
        st.Font.Bold = style is not (XlStyle.Body or XlStyle.Idle or XlStyle.Spare);
        string? fill = style switch
        {
            XlStyle.Header => "#0B3777",
            XlStyle.Header2 => "#BDD7EE",
            XlStyle.HeaderBrown => "#C65911",
            XlStyle.Idle => "#D9D9D9",
            XlStyle.Section => "#FFF2CC",
            XlStyle.Spare => "#FCE4D6",
            _ => null,
        };
        if (fill is not null)
            st.Fill.BackgroundColor = XLColor.FromHtml(fill);
        if (style is XlStyle.Header or XlStyle.HeaderBrown)
            st.Font.FontColor = XLColor.White;
        // Title and Label cells keep the default alignment, with no wrapping and no border. All
        // other styles are centred, wrapped and outlined thin.
        if (style is XlStyle.Title or XlStyle.Label)
            return;
        st.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        st.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        st.Alignment.WrapText = true;
        st.Border.OutsideBorder = XLBorderStyleValues.Thin;
    }
}
