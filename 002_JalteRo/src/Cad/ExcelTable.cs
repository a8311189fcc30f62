using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Abd;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalteRo.Cad;

/// <summary>
/// A port table built in the PC's own copy of Excel and pasted into AutoCAD through the
/// PASTECLIP command, so it comes out as an embedded Excel object.  On a PC with no Excel
/// (or where Excel or the paste fails) the caller draws the table with lines instead, and
/// the log says why.
/// </summary>
public sealed class ExcelTable : IDisposable
{
    private const int Black = 0;
    private const int XlCenter = -4108;
    private const int XlContinuous = 1;
    private const int XlThin = 2;

    private object? _app, _book, _range;

    // Column widths in Excel characters, repeated across the columns.
    private static readonly double[] ColumnWidths = [8, 12, 10];

    /// <summary>Height over width of the table in Excel's own points.</summary>
    public double Aspect { get; private set; }

    private ExcelTable() { }

    /// <summary>
    /// Opens a copy of Excel on the table, or returns null (saying why) where there is none to
    /// open or Excel cannot build it.
    /// </summary>
    public static ExcelTable? Open(CellTable table, Action<string> log)
    {
        // Null where no Excel.Application ProgID is registered.
        var type = Type.GetTypeFromProgID("Excel.Application");
        if (type is null)
        {
            log("No Excel (or WPS) on this PC - the port table is drawn with lines instead of an Excel table.");
            return null;
        }

        var holder = new ExcelTable();
        try
        {
            holder.Build(type, table);
            return holder;
        }
        catch (System.Exception ex)
        {
            // A half-built Excel is shut down before returning null, so it is not left running.
            holder.Dispose();
            log($"Excel could not make the port table ({ex.Message}) - it is drawn with lines instead.");
            return null;
        }
    }

    private void Build(Type type, CellTable table)
    {
        _app = Activator.CreateInstance(type)!;
        dynamic app = _app;
        // Hidden and without alerts, so no Excel dialog can block the automation.
        app.Visible = false;
        app.DisplayAlerts = false;
        dynamic book = _book = app.Workbooks.Add();
        dynamic sheet = book.Worksheets.Item(1);

        int rows = table.Rows.Count, columns = table.Columns;
        var values = new object[rows, columns];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
            {
                // Rows shorter than the table get empty cells.
                string text = c < table.Rows[r].Cells.Count ? table.Rows[r].Cells[c] : "";
                // Only whole numbers in invariant culture become doubles, so "12" is stored as a
                // number while "1.5" or "1,5" stays text.
                values[r, c] = double.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out double n) ? n : text;
            }

        for (int c = 1; c <= columns; c++)
            sheet.Columns[c].ColumnWidth = ColumnWidths[(c - 1) % ColumnWidths.Length];

        dynamic cells = _range = sheet.Range[sheet.Cells[1, 1], sheet.Cells[rows, columns]];
        cells.Value2 = values;

        cells.Font.Name = "Calibri";
        cells.Font.Size = 11;
        cells.Font.Color = Black;                // black letters
        cells.HorizontalAlignment = XlCenter;    // center
        cells.VerticalAlignment = XlCenter;

        cells.Borders.LineStyle = XlContinuous;  // a box around every cell
        cells.Borders.Weight = XlThin;           // ... thin
        cells.Borders.Color = Black;

        for (int r = 0; r < rows; r++)
        {
            // Only title and header rows are bold, and a title row is merged across all columns.
            if (!table.Rows[r].Title && !table.Rows[r].Header) continue;
            dynamic row = sheet.Range[sheet.Cells[r + 1, 1], sheet.Cells[r + 1, columns]];
            if (table.Rows[r].Title) row.Merge();
            row.Font.Bold = true;
        }

        // For example, a range 200 points high and 400 wide gives 0.5.
        Aspect = (double)cells.Height / (double)cells.Width;
    }

    /// <summary>Copies the table range and pastes it as an Excel object fitted to the box at upperLeft.</summary>
    public bool Paste(Document doc, string layer, Point3d upperLeft, double width, double height, Action<string> log)
    {
        Editor ed = doc.Editor;
        // All three are read before any is changed, so the finally can restore the drawing's own
        // values.
        object tileMode = Application.GetSystemVariable("TILEMODE");
        object echo = Application.GetSystemVariable("CMDECHO");
        object mute = Application.GetSystemVariable("NOMUTT");
        try
        {
            Application.SetSystemVariable("CMDECHO", (short)0);
            Application.SetSystemVariable("NOMUTT", (short)1);

            dynamic range = _range!;
            range.Copy();

            // The paste is made in model space; the drawing's own TILEMODE is put back in the
            // finally below.
            if (Convert.ToInt32(tileMode) != 1)
            {
                Application.SetSystemVariable("TILEMODE", (short)1);
            }

            // The last object before the paste; if PASTECLIP adds nothing, Last returns this same
            // id again and the check below catches it.
            ObjectId anchor = Last(ed);
            ed.Command("_.PASTECLIP");

            // PASTECLIP may still be asking for the insertion point: answer with the table's corner.
            for (int i = 0; i < 3 && IsActive("PASTECLIP"); i++)
                ed.Command(upperLeft);

            ObjectId pasted = Last(ed);
            if (pasted.IsNull || pasted == anchor) return Fail(log, "nothing was pasted");

            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            if (tr.GetObject(pasted, OpenMode.ForWrite) is not Ole2Frame frame)
            {
                tr.GetObject(pasted, OpenMode.ForWrite).Erase();
                tr.Commit();
                return Fail(log, "AutoCAD pasted it as drawing objects, not as an Excel object");
            }
            frame.Layer = layer;
            // With the aspect unlocked, the frame takes the box's width and height exactly, even
            // where they differ from Aspect.
            frame.LockAspect = false;
            // The corners go in as upper-left, upper-right, lower-left, lower-right, with the box
            // hanging down from upperLeft.
            frame.Position3d = new Rectangle3d(upperLeft, upperLeft + new Vector3d(width, 0, 0),
                upperLeft - new Vector3d(0, height, 0), upperLeft + new Vector3d(width, -height, 0));
            tr.Commit();
            return true;
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            return Fail(log, ex.Message);
        }
        finally
        {
            try { Application.SetSystemVariable("NOMUTT", mute); Application.SetSystemVariable("CMDECHO", echo); } catch (System.Exception) { }
            // TILEMODE is written back only where it was switched above.
            try { if (Convert.ToInt32(tileMode) != 1) Application.SetSystemVariable("TILEMODE", tileMode); } catch (System.Exception) { }
        }
    }

    private static bool Fail(Action<string> log, string why)
    {
        log($"The port table could not be pasted as an Excel table ({why}) - it is drawn with lines instead.");
        return false;
    }

    private static ObjectId Last(Editor ed)
    {
        PromptSelectionResult r = ed.SelectLast();
        return r.Status == PromptStatus.OK && r.Value.Count > 0 ? r.Value[0].ObjectId : ObjectId.Null;
    }

    /// <summary>Is that command among the active ones CMDNAMES lists?</summary>
    private static bool IsActive(string command)
    {
        string active = Application.GetSystemVariable("CMDNAMES") as string ?? "";

        // CMDNAMES joins nested and transparent commands with apostrophes, so each piece is one
        // command name.
        return active.Split('\'').Any(c => c.Equals(command, System.StringComparison.OrdinalIgnoreCase));
    }

    public void Dispose()
    {
        try { if (_app is not null) ((dynamic)_app).CutCopyMode = false; } catch (System.Exception) { }
        // Closes the book without saving it.
        try { dynamic? b = _book; if (b is not null) b.Close(false); } catch (System.Exception) { }
        try { dynamic? a = _app; if (a is not null) a.Quit(); } catch (System.Exception) { }
        // Every held wrapper is released, then the collections below free any wrappers made along
        // the way, so the Excel process can end.
        foreach (object? com in new object?[] { _range, _book, _app })
            if (com is not null && System.Runtime.InteropServices.Marshal.IsComObject(com))
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(com);
        _app = _book = _range = null;
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }
}
