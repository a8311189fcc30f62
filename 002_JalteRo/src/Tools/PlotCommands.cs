using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Profiles;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace JalteRo.Tools;

/// <summary>The data the plot window shows, and the whole result of it.</summary>
public sealed record SheetTexts(string Area, string Date, bool AsBuilt);
/// <summary>One layout for the plot window, in the order it is stacked.</summary>
public sealed class PlotSheet
{
    public string Name { get; init; } = "";
    public bool Plot { get; set; }
    public override string ToString() => Name;
}

/// <summary>
/// KJTPLOT - stack the ZALMEREL SUMMARY and FDT sheets into one PDF, in FDT order, with the
/// area, the date and the Plan / As Built status where they belong.
/// </summary>
public class PlotCommands
{
    /// <summary>
    /// KJTPLOT - the window, with the layouts to plot, in order, as a checked list. Unchecking one
    /// leaves it out. For scripts there is -KJTPLOT.
    /// </summary>
    [CommandMethod("KJTPLOT", CommandFlags.Modal)]
    public static void PlotPdf() => CommandScope.Run("Plot PDF", scope =>
    {
        var db = scope.Document.Database;
        var p = ProfileStore.ForCommand(db);
        // Renaming runs before the list is built, so the dialog and defaults show the new names.
        RenameOldSheets(scope, db, p);
        var sheets = Sheets(db, p);
        if (sheets.Count == 0) { scope.Write(L.T("No layout to plot.", "Tidak ada layout untuk di-plot.")); return; }
        var pdf = DefaultPdf(scope.Document.Name);

        // Without the AutoCAD window there is no dialog to show.
        if (!PluginEntry.HasUi)
        {
            scope.Write(L.T("KJTPLOT needs the AutoCAD window - use -KJTPLOT in scripts.",
                "KJTPLOT perlu window AutoCAD - pakai -KJTPLOT di script."));
            return;
        }
        var texts = CurrentTexts(db, p, sheets, scope.Document.Name);
        var picked = ShowWindow(sheets, ref pdf, ref texts, out var open);
        if (picked is not null) Run(scope, db, p, picked, pdf, open, texts);
    });

    /// <summary>-KJTPLOT - the same question list for scripts and macros.</summary>
    [CommandMethod("-KJTPLOT", CommandFlags.Modal)]
    public static void PlotPdfScript() => CommandScope.Run("Plot PDF", scope =>
    {
        var db = scope.Document.Database;
        var p = ProfileStore.ForCommand(db);
        RenameOldSheets(scope, db, p);
        var sheets = Sheets(db, p);
        // The default answer holds only the numbered summary sheets, in number order.
        var order = sheets.Where(s => s.Plot).Select(s => s.Name).ToList();

        var picked = scope.Editor.GetString(new PromptStringOptions(L.T($"\nLayouts, comma separated <{string.Join(",", order)}>: ", $"\nLayout, dipisah koma <{string.Join(",", order)}>: ")) { AllowSpaces = true });
        CommandScope.Check(picked.Status);
        // Blank answer keeps that order. Otherwise entries are trimmed and blanks dropped: "A, ,B"
        // gives [A, B]. Duplicates and unknown names are kept.
        var chosen = picked.StringResult.Trim().Length > 0
            ? picked.StringResult.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList()
            : order;

        var where = scope.Editor.GetString(new PromptStringOptions(L.T($"\nPDF file <{DefaultPdf(scope.Document.Name)}>: ", $"\nFile PDF <{DefaultPdf(scope.Document.Name)}>: ")) { AllowSpaces = true });
        CommandScope.Check(where.Status);

        var texts = CurrentTexts(db, p, sheets, scope.Document.Name);
        var area = scope.Editor.GetString(new PromptStringOptions(L.T($"\nArea name <{texts.Area}>: ", $"\nNama area <{texts.Area}>: ")) { AllowSpaces = true });
        CommandScope.Check(area.Status);
        var date = scope.Editor.GetString(new PromptStringOptions(L.T($"\nDate <{texts.Date}>: ", $"\nTanggal <{texts.Date}>: ")) { AllowSpaces = true });
        CommandScope.Check(date.Status);
        var drawing = scope.Editor.GetKeywords(new PromptKeywordOptions($"\nDrawing [Plan/Built] <{(texts.AsBuilt ? "Built" : "Plan")}>: ", "Plan Built") { AllowNone = true });
        CommandScope.Check(drawing.Status);
        // A blank or empty answer keeps the value from CurrentTexts.
        texts = texts with
        {
            Area = area.StringResult.Trim() is { Length: > 0 } ar ? ar : texts.Area,
            Date = date.StringResult.Trim() is { Length: > 0 } d ? d : texts.Date,
            AsBuilt = drawing.Status == PromptStatus.OK && drawing.StringResult.Length > 0
                ? drawing.StringResult == "Built" : texts.AsBuilt
        };
        // Surrounding quotes are stripped, so a pasted "C:\x.pdf" works; blank gives the default
        // path. Scripts never open the PDF.
        Run(scope, db, p, chosen, where.StringResult.Trim().Trim('"') is { Length: > 0 } w ? w : DefaultPdf(scope.Document.Name), false, texts);
    });

    /// In drawings with text ids, older sheets are renamed after the FDT numbers found in the dwg.
    private static void RenameOldSheets(CommandScope scope, Database db, ToolProfile p)
    {
        if (DwgReader.ResolveScheme(db, p) != IdScheme.Mti) return;
        var fdts = DwgReader.Read(db, p).Fdts.Where(f => IdParser.IsMtiFdtId(f.Id))
                            .Select(f => (n: IdParser.ParseFdtNumber(f.Id, IdScheme.Mti), f.Id)).ToList();
        foreach (var line in FdtLayouts.RenameOldSheets(db, p, fdts)) scope.Write(line);
    }

    private static void Run(CommandScope scope, Database db, ToolProfile p, List<string> layouts,
                            string pdf, bool open, SheetTexts texts)
    {
        if (layouts.Count == 0) { scope.Write(L.T("No layout chosen.", "Tidak ada layout dipilih.")); return; }

        foreach (var line in KopLayout.PutKopsBack(db, layouts, p)) scope.Write(line);
        var filled = ApplyTexts(db, p, layouts, texts);
        // Stored before plotting, so the choice is the next default even if the plot fails.
        SheetTextStore.Write(db, texts.Area, texts.Date, texts.AsBuilt);
        // ApplyTexts counts the sheets that had a title or a KOP block: the filled ones.
        if (filled > 0)
            scope.Write(L.T($"{filled} sheet(s): \"{texts.Area} - {(DwgReader.ResolveScheme(db, p) == IdScheme.Mti ? "Dnn" : "FDT n")}\", date {texts.Date}, {(texts.AsBuilt ? "AS BUILT" : "AS PLAN")}.",
                            $"{filled} sheet: \"{texts.Area} - {(DwgReader.ResolveScheme(db, p) == IdScheme.Mti ? "Dnn" : "FDT n")}\", tanggal {texts.Date}, {(texts.AsBuilt ? "AS BUILT" : "AS PLAN")}."));
        // Names with no layout count here too, since ApplyTexts skips them without counting.
        if (filled < layouts.Count)
            scope.Write(L.T($"{layouts.Count - filled} sheet(s) without a KOP block ({p.KopBlock}) or title - their texts are left as they are.",
                            $"{layouts.Count - filled} sheet tanpa blok KOP ({p.KopBlock}) atau judul - teksnya dibiarkan."));

        // The folder is created first so a path into a new folder can be written; a relative name
        // resolves against the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pdf))!);
        scope.Write(L.T($"Plotting {layouts.Count} sheet(s): {string.Join(", ", layouts)} ...",
                        $"Mem-plot {layouts.Count} sheet: {string.Join(", ", layouts)} ..."));
        var n = PdfPlotter.Plot(db, layouts, pdf, p, scope.Write);
        // Success is judged by the file on disk, not by the count the plotter returns.
        if (!File.Exists(pdf))
        {
            scope.Write(L.T("The PDF was not written - check the plotter (KJTSETTINGS > PDF plot).",
                            "PDF tidak tertulis - cek plotter (KJTSETTINGS > Plot PDF)."));
            return;
        }
        scope.Write(L.T($"{n} sheet(s) in one PDF: {pdf}", $"{n} sheet dalam satu PDF: {pdf}"));
        if (open) OpenFile(pdf);
    }

    /// <summary>
    /// The texts to start from: the area from the site data, else the stored choice, else the first
    /// sheet's title or the file name; the stored date; and Plan / As Built from that sheet's KOP block.
    /// </summary>
    private static SheetTexts CurrentTexts(Database db, ToolProfile p, List<PlotSheet> sheets, string file)
    {
        string area = Kop.AreaName(Path.GetFileName(file));
        bool asBuilt = false;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // The first sheet found, plotted ones before the rest, gives the area and the drawing state.
            foreach (var s in sheets.Where(x => x.Plot).Concat(sheets))
            {
                // Checked sheets appear twice in this sequence; the break after the first layout
                // found means no sheet is read twice and only that sheet is read.
                if (SummaryLayout.Space(tr, db, s.Name) is not { } id) continue;
                if (SummaryLayout.ReadTitle(tr, id, p).Text is { Length: > 0 } t) area = Kop.AreaOf(t);
                // With no KOP block on that first sheet, the state stays Plan (false) and no later
                // sheet is tried.
                if (KopLayout.FindKop(tr, id, p, OpenMode.ForRead) is not { } kop) break;
                asBuilt = Kop.IsAsBuilt(KopLayout.DrawingField(tr, kop));
                break;
            }
            // The order is site area, then stored area, then the first sheet's title, then the
            // file name.
            var saved = SheetTextStore.Read(db);
            // The site's area wins, then the last stored one.
            var site = SiteStore.Read(db);
            if (site is not null && site.IsSet) area = site.Area;
            else if (saved.Area.Length > 0) area = saved.Area;
            return new SheetTexts(area, SheetTextStore.DateOr(db), asBuilt);
        }
    }

    /// <summary>The area, date and Plan/Built of each layout's own. Returns how many had a title or a KOP block.</summary>
    private static int ApplyTexts(Database db, ToolProfile p, List<string> layouts, SheetTexts t)
    {
        bool mti = DwgReader.ResolveScheme(db, p) == IdScheme.Mti;
        var site = SiteStore.Read(db);
        var siteFields = site is null ? null : Kop.SiteFields(site);

        int done = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var name in layouts)
            {
                // Names with no layout are skipped and not counted.
                if (SummaryLayout.Space(tr, db, name) is not { } layoutId) continue;
                var title = SummaryLayout.ReadTitle(tr, layoutId, p).Text;
                var number = Kop.SheetNumber(name, p.SummaryLayout);
                // Which FDT this is, in the scheme the drawing uses; an MTI number wins in either.
                int? fdt = number is { Item2: true } ? number.Value.Item1 : (title is null ? null : Kop.FdtOf(title)) ?? number?.Item1;
                if (title is not null)
                {
                    // With an FDT number the title is built from area and number; without one it
                    // is the area alone.
                    SummaryLayout.Write(tr, layoutId, p,
                        new Dictionary<string, string>(), fdt is { } f ? Kop.Title(t.Area, f, mti) : t.Area);
                    SummaryLayout.Standardize(tr, layoutId, p);
                }
                var kop = KopLayout.FindKop(tr, layoutId, p, OpenMode.ForRead);
                if (kop is not null) KopLayout.FillKop(tr, db, layoutId, kop, null, t.Date, t.AsBuilt, site: siteFields);
                if (title is not null || kop is not null) done++;
            }
            // A single commit for all sheets: an exception on any layout leaves every sheet's
            // texts unchanged.
            tr.Commit();
            return done;
        }
    }

    /// <summary>The numbered summary sheets first, in number order and checked; the other layouts after, in tab order.</summary>
    private static List<PlotSheet> Sheets(Database db, ToolProfile p)
    {
        var layouts = new List<(string Name, int Order)>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
        {
            var l = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
            if (l.ModelType) continue;
            layouts.Add((l.LayoutName, l.TabOrder));
        }

        // Numbered sheets come first and checked; OrderBy is stable, so equal numbers keep
        // dictionary order.
        var summaries = layouts
            .Select(l => (l.Name, n: Kop.SheetNumber(l.Name, p.SummaryLayout)))
            .Where(x => x.n is not null)
            .OrderBy(x => x.n!.Value.Item1)
            .Select(x => new PlotSheet { Name = x.Name, Plot = true })
            .ToList();
        var rest = layouts
            .Where(l => Kop.SheetNumber(l.Name, p.SummaryLayout) is null)
            .OrderBy(l => l.Order)
            .Select(l => new PlotSheet { Name = l.Name, Plot = false });
        return [.. summaries, .. rest];
    }

    /// The PDF name the dialog shows - next to the drawing, or in Documents.
    private static string DefaultPdf(string drawing)
    {
        // An unsaved drawing has no folder, so "Drawing1.dwg" gives Drawing1.pdf in Documents.
        var dir = Path.GetDirectoryName(drawing);
        return Path.Combine(string.IsNullOrEmpty(dir) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : dir,
                            Path.GetFileNameWithoutExtension(drawing) + ".pdf");
    }

    /// <summary>
    /// Kept out of line so the WPF window type is resolved only when this runs, after the HasUi
    /// check.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static List<string>? ShowWindow(List<PlotSheet> sheets, ref string pdf, ref SheetTexts texts, out bool open)
    {
        var w = new PlotWindow(sheets, pdf, texts);
        open = false;
        // A null result counts as Cancel; pdf and texts then keep their values.
        if (!Application.ShowModalWindow(w).GetValueOrDefault()) return null;
        pdf = w.PdfPath; open = w.OpenWhenDone; texts = w.Texts;
        return w.Chosen;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void OpenFile(string path)
    {
        // A failure to open is ignored; the PDF is already written and reported.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (System.Exception) { }
    }
}
