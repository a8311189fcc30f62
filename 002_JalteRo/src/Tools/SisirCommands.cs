using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Hpdb;
using JalteRo.Core.Ids;
using JalteRo.Core.Sisir;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Export;
using JalteRo.Hpdb;
using JalteRo.Profiles;
using JalteRo.Settings;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace JalteRo.Tools;

/// <summary>
/// DIAGRAM SISIR: one sheet per FDT, from a finished diagram.
/// KJTSISIR asks where it goes, PowerPoint or the HPDB MANAGEMENT CORE workbook -
/// or both - and asks about every value it is not sure of (length slack, troughs,
/// offsets, connectors). -KJTSISIR is the same run from a script, taking those
/// values from the recorded answers or the defaults.
/// </summary>
public class SisirCommands
{
    struct Ask
    {
        public Editor ed;
    }

    [CommandMethod("KJTSISIR")]
    public static void Sisir() => CommandScope.Run("Diagram sisir", scope =>
    {
        // A modal window while the command line is working means CAD waits forever -
        // say so now, before anything is read or built.
        if (!PluginEntry.HasUi)
        {
            scope.Write(L.T("KJTSISIR needs the AutoCAD window - use -KJTSISIR in scripts.",
                "KJTSISIR perlu window AutoCAD - pakai -KJTSISIR di script."));
            return;
        }
        var ctx = Prepare(scope);
        if (ctx is null) return;
        // The site is applied only when one is given; with none, the drawing's values stand.
        var site = NavigatorCommands.SiteOrAsk(scope);
        if (site is not null) ApplySite(ctx, site);

        var choice = ShowWindow(ctx);
        if (choice is null) return;

        Execute(scope, ctx, choice);
    });

    /// <summary>
    /// The same DIAGRAM SISIR with no window - for scripts and automation. Every
    /// shared value is asked on the command line, showing what the cache or the
    /// drawing carries; the same files as the window.
    /// </summary>
    [CommandMethod("-KJTSISIR")]
    public static void SisirScript() => CommandScope.Run("Diagram sisir", scope =>
    {
        var ctx = Prepare(scope);
        if (ctx is null) return;
        // Scripts never open the site picker; only a stored site that is set is applied.
        var site = SiteStore.Read(scope.Document.Database);
        if (site is not null && site.IsSet) ApplySite(ctx, site);

        Ask ask;
        ask.ed = scope.Editor;
        var kw = ask.ed.GetKeywords(new PromptKeywordOptions(
            "\nMake [Both/Pptx/Excel] <Both>: ",
            "Both Pptx Excel") { AllowNone = true });
        CommandScope.Check(kw.Status);
        // With AllowNone, a bare Enter comes back without an OK status and with an empty string,
        // and either case falls through to Both.
        var make = kw.Status == PromptStatus.OK && kw.StringResult.Length > 0
            ? kw.StringResult : "Both";
        var area = AskText("Area name", ctx.Area, ref ask);

        // One answer covers every FDT - the names, the ports and the lengths.
        // Each ask shows its current value, <Enter> keeps it, "." empties it.
        var first = ctx.Items[0].Feeder;
        // The answers go on a clone, so the first FDT's values are still shown as defaults while
        // the asking goes on. The clone replaces it only after the last shared ask.
        var fr = first.Clone();
        fr.OltName = AskText("OLT name", first.OltName, ref ask);
        fr.OltCode = AskText("OLT code (Alokasi Port)", first.OltCode, ref ask);
        fr.PopCode = AskText("POP code (feeder / OTB names)", first.PopCode, ref ask);
        fr.Feeder = AskText("Feeder", first.Feeder, ref ask);
        // The cast drops any fraction, so 12.7 becomes 12. A "." answer turns into an empty string
        // that does not parse, so numbers keep their default instead of emptying.
        fr.FeederCores = (int)AskNumber("Feeder cores", first.FeederCores, ref ask);
        fr.JointBox = AskText("JC name between OLT and FDT (. = just \"JC\")", first.JointBox, ref ask);
        fr.BranchCores = (int)AskNumber("Sub feeder cores (JC to FDT)", first.BranchCores, ref ask);
        fr.OltToJb = AskNumber("Meters OLT to JC", first.OltToJb, ref ask);
        fr.JbToFdt = AskNumber("Meters JC to FDT", first.JbToFdt, ref ask);
        fr.OtbStart = (int)AskNumber("First OTB port", first.OtbStart, ref ask);
        // PON and City are workbook paperwork - text however the drawing carries
        // them, so they are asked and shared like everything else here.
        fr.PonStart = AskText("First PON port", first.PonStart, ref ask);
        fr.City = AskText("City (Excel title)", first.City, ref ask);
        fr.Cluster = AskText("Cluster", first.Cluster, ref ask);
        ctx.Items[0].Feeder = fr;

        // The same shared length and trough asks the window folds into.
        FeederChain.Apply(ctx.Items.Select(i => (i.Fdt, i.Feeder)).ToList(), fr, ctx.Rules);

        // The SF cable names are per FDT - asked like the window's SF column,
        // from the cache or the drawing, "." empties it.
        foreach (var i in ctx.Items)
        {
            i.Feeder.SfCable = AskText($"SF cable name of {i.Fdt.Id} (vendor's list, . = none)",
                i.Feeder.SfCable, ref ask);
        }

        // These are read before the asks. An Excel-only run passes the cached PROJECT NAME and
        // DRAWING TYPE on unchanged.
        var (project, doctype) = SisirCache.Kop();
        // The file paths are part of the command line - only the files requested
        // are asked, and the Project question only for the PowerPoint.
        string? pptx = null, xlsx = null;
        // The keyword list only allows Both, Pptx or Excel, so Both passes both tests and asks for
        // both paths.
        if (make != "Excel")
        {
            pptx = AskText("DIAGRAM SISIR PowerPoint", ctx.DefaultPptx, ref ask);
            project = AskText("PROJECT NAME (KOP)", project, ref ask);
            doctype = AskText("DRAWING TYPE (KOP)", doctype, ref ask);
        }
        if (make != "Pptx") xlsx = AskText("MANAGEMENT CORE workbook", ctx.DefaultXlsx, ref ask);

        Execute(scope, ctx, new SisirChoice(ctx.Items, area, pptx, xlsx, true, project, doctype));
    });

    public sealed class SisirContext
    {
        public string DrawingPath { get; init; } = "";
        public string DrawingName { get; init; } = "";
        public List<SisirItem> Items { get; init; } = new();
        public List<SisirWarning> Warnings { get; init; } = new();
        public SisirRules Rules { get; init; } = new();
        public string Area { get; set; } = "";
        public string DefaultPptx { get; init; } = "";
        public string DefaultXlsx { get; init; } = "";
        /// <summary>The match blocks, for the exact splitter count (see SisirNumbers).</summary>
        public List<FdtBlock> Blocks { get; init; } = new();
        /// <summary>Every diagram carries the same lengths, troughs and connectors.</summary>
        public bool Typical { get; init; } = true;
        public ToolProfile Profile { get; init; } = null!;
    }

    /// <summary>The standard rules as the tool's settings tell them.</summary>
    internal static SisirRules RulesOf(ToolProfile p, Preset preset) => new()
    {
        CoresPerFat = Math.Max(1, p.SisirCoresPerFat),
        FatsPerTube = Math.Max(1, p.SisirFatsPerTube),
        CoresPerTube = Math.Max(1, p.SisirCoresPerTube),
        SplitterOutputs = Math.Max(1, p.SisirSplitterOutputs),
        OutputsPerFat = Math.Max(1, p.SisirOutputsPerFat),
        SpareFeederCores = (p.SisirSpareCores ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList(),
        Power = new PowerBudget(p.SisirTxDbm, p.SisirDbPerKm, p.SisirFdtSplitterDb, p.SisirFatSplitterDb,
            p.SisirConnectors, p.SisirConnectorDb, p.SisirSplices, p.SisirSpliceDb),
        SlackPerUnit = preset.SlackLengthPerUnit,
        TolerancePercent = preset.TolerancePercentage,
    };

    static SisirContext? Prepare(CommandScope scope)
    {
        var doc = scope.Document;
        var db = doc.Database;
        // An unsaved drawing has no file at doc.Name. The output folder and the file names below
        // are derived from this path.
        if (!File.Exists(doc.Name))
        {
            scope.Write(L.T("Save the drawing first - the DIAGRAM SISIR files are made next to it.",
                "Simpan drawing dulu - file DIAGRAM SISIR dibuat di sampingnya."));
            return null;
        }

        var profile = ProfileStore.ForCommand(db);
        var picked = ExportService.PromptSelection(scope.Editor, L.T("the diagram", "diagram"));
        var run = ExportService.Read(doc, ExportMode.DS, null, picked, true);
        var rules = RulesOf(profile, Presets.Load(profile.KmlPreset));

        var result = SisirBuilder.Build(run.Data, rules,
            xy => run.Converted.TryGetValue(xy, out var c) ? c : null, null);

        foreach (var w in result.Warnings)
        {
            scope.Write(L.T("WARNING: ", "PERINGATAN: ") + w.Message);
        }
        if (result.Fdts.Count == 0)
        {
            scope.Write(L.T("No FDT with FATs found.", "Tidak ada FDT yang punya FAT."));
            return null;
        }

        // The drawing's FDT numbers first (their names carry one), the TCL index
        // after - the same display numbers the HPDB book shows.
        var numbers = SisirNumbers.Numbers(db, profile, result.Fdts, run.Data.Fdts);
        // The indexer throws if SisirNumbers returned no number for an FDT id, so every built FDT
        // must be numbered.
        var items = result.Fdts.Select(f => new SisirItem { Fdt = f, Number = numbers[f.Id] })
            .OrderBy(i => i.Number).ToList();
        var drawingName = Path.GetFileNameWithoutExtension(doc.Name);
        // The same cache the HPDB windows read - what the HPDB or a first run
        // computed, or typed, for this file - applies to these values as well.
        var typical = SisirCache.Defaults(drawingName, items, rules);
        // The vendor's sub feeder cable name per FDT rides with the cache, like the SF column.
        foreach (var it in items)
        {
            var saved = SfCableNames.Get(it.Fdt.Id);
            if (saved is { Length: > 0 }) it.Feeder.SfCable = saved;
        }
        // The auto lengths are computed once here, so every Make choice fills them too.
        foreach (var it in items) SisirBuilder.ApplyFeeder(it.Fdt, it.Feeder.FeederLength, rules);

        // doc.Name is a full path that existed at the check above, so a directory is expected
        // here.
        var folder = Path.GetDirectoryName(doc.Name)!;
        scope.Write($"{items.Count} FDT(s): " + string.Join(", ", items.Select(
            i => $"{Kop.FdtLabel(i.Number, IdParser.IsMtiFdtId(i.Fdt.Id))} = {i.Fdt.Id} ({i.Fdt.Fats.Count()} FAT)")));

        return new SisirContext
        {
            DrawingPath = doc.Name,
            DrawingName = drawingName,
            Items = items,
            Warnings = result.Warnings,
            Rules = rules,
            Profile = profile,
            Area = SisirCache.Area(drawingName) ?? AreaOf(db, profile, doc.Name),
            DefaultPptx = Path.Combine(folder, drawingName + " - DIAGRAM SISIR.pptx"),
            DefaultXlsx = Path.Combine(folder, drawingName + " - MANAGEMENT CORE.xlsx"),
            Blocks = run.Data.Fdts,
            Typical = typical,
        };
    }

    /// <summary>
    /// The shared area and site codes go into every FDT. The area and the OLT name
    /// and code replace what is there; POP code, city and cluster only fill empty values.
    /// </summary>
    static void ApplySite(SisirContext ctx, Core.Summary.SiteInfo site)
    {
        // The area is always replaced, even when the site's area is empty.
        ctx.Area = site.Area;
        foreach (var f in ctx.Items.Select(i => i.Feeder))
        {
            // Site values that are not empty override the drawing's values, and empty ones leave
            // it as it is.
            if (site.OltName.Length > 0) f.OltName = site.OltName;
            if (site.OltId.Length > 0) f.OltCode = site.OltId;
            // These three only fill gaps, so values from the cache or the drawing win over the
            // site.
            if (f.PopCode.Length == 0) f.PopCode = site.PopCode;
            if (f.City.Length == 0) f.City = site.City;
            if (f.Cluster.Length == 0) f.Cluster = site.Cluster;
        }
    }

    /// <summary>The area folder from the drawing's work list (PIC ST area FDT 01 ...), like IT List.</summary>
    static string AreaOf(Database db, ToolProfile p, string file)
    {
        // Only reads happen here, so an open-close transaction with no commit is enough. The using
        // disposes it.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        foreach (DBDictionaryEntry entry in layouts)
        {
            var lay = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
            // Only paper space layouts are searched for the work list title.
            if (lay.ModelType) continue;
            var title = SummaryLayout.ReadTitle(tr, lay.BlockTableRecordId, p).Item1;
            // The first layout that has a title wins, in the layout dictionary's order.
            if (title is { Length: > 0 }) return Kop.AreaOf(title);
            // No work list title in this file - the area prefix of the FDT note label.
            var btr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
            foreach (var id in btr)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not DBText t) continue;
                if (!Wildcard.IsMatch(t.Layer, p.SummaryLayer)) continue;
                // The text must end in FDT and digits: "... FDT 01" matches, "... FDT 01A" does
                // not.
                if (Regex.IsMatch(t.TextString, @"\bFDT\s*\d+\s*$", RegexOptions.IgnoreCase))
                    return Kop.AreaOf(t.TextString).ToUpperInvariant();
            }
        }
        // With neither a title nor a note label, the area comes from the file name.
        return Kop.AreaName(Path.GetFileName(file));
    }

    /// <summary>
    /// Writes the chosen files - the MANAGEMENT CORE workbook, the PowerPoint or both -
    /// for the FDTs marked to make.
    /// </summary>
    static void Execute(CommandScope scope, SisirContext ctx, SisirChoice choice)
    {
        var chosen = choice.Items.Where(i => i.Make).ToList();
        if (chosen.Count == 0)
        {
            scope.Write(L.T("No FDT chosen.", "Tidak ada FDT dipilih."));
            return;
        }
        // The lengths are recomputed from the edited feeder values, because the ones filled in
        // Prepare may be stale by now.
        foreach (var i in chosen) SisirBuilder.ApplyFeeder(i.Fdt, i.Feeder.FeederLength, ctx.Rules);
        // The cache and the SF names are saved for every item, unticked ones included. Answers for
        // FDTs left out of this run are kept for the next one.
        SisirCache.Save(ctx.DrawingName, choice.Area, choice.Items, choice.Typical, choice.Project, choice.DrawingType);
        foreach (var it in choice.Items) SfCableNames.Set(it.Fdt.Id, it.Feeder.SfCable);
        // Settings are saved before any file is written, so a failed write later still keeps the
        // typed answers.
        ToolSettings.Current.Save();

        // An asked-for sub feeder name that still means "no number" - say it, so the
        // JC row is not a mystery later. CAD's own auto-code is not a cable name.
        foreach (var it in chosen.Where(i => SfCableIds.IsPending(i.Feeder.SubFeederName)))
            scope.Write(L.T(
                $"Note: no sub feeder cable name for {it.Fdt.Id} yet - it says {it.Feeder.SubFeederName}; type the vendor's name (SF cable) and run again.",
                $"Catatan: belum ada nama kabel sub feeder untuk {it.Fdt.Id} - tertulis {it.Feeder.SubFeederName}; ketik nama dari vendor (Kabel SF) lalu jalankan lagi."));

        // The HPDB workbook first, the PowerPoint after it (the HPDB provider's order).
        if (choice.XlsxPath is { Length: > 0 } xlsxPath)
        {
            var book = ManagementCore.Build(
                chosen.Select(i => (i.Fdt, i.Feeder)).ToList(), ctx.Rules, DateTime.Today.Year);
            HpdbHost.Generator.WriteBook(book, xlsxPath);
            scope.Write(L.T($"MANAGEMENT CORE: {chosen.Count} FDT(s), {book.Sheets.Count} sheet(s) -> {xlsxPath}",
                $"MANAGEMENT CORE: {chosen.Count} FDT, {book.Sheets.Count} sheet -> {xlsxPath}"));
        }

        // With no PowerPoint path, the run ends after the workbook.
        if (choice.PptxPath is not { Length: > 0 } pptxPath) return;
        // The template is looked up in a Resources folder next to the add-in's assembly.
        var template = Path.Combine(Path.GetDirectoryName(typeof(SisirCommands).Assembly.Location)!,
            "Resources", "ZalmerelSisir.pptx");
        if (!File.Exists(template))
        {
            scope.Write(L.T("The PowerPoint template is missing (" + template + ") - reinstall JALTERO.",
                "Template PowerPoint tidak ada (" + template + ") - install ulang JALTERO."));
            return;
        }

        var sheets = chosen.Select(i => new SisirSheetData
        {
            Fdt = i.Fdt,
            Feeder = i.Feeder,
            Area = choice.Area,
            Clusters = Clusters(i.Fdt),
        }).ToList();
        var slides = SisirPptx.Slides(sheets, ctx.Rules);
        try
        {
            SisirPptx.Write(template, pptxPath, slides, choice.Project, choice.DrawingType);
        }
        catch (IOException e)
        {
            scope.Write(L.T(
                $"Could not write {Path.GetFileName(pptxPath)}: {e.Message} - is it open in PowerPoint? Close it and run the command again.",
                $"{Path.GetFileName(pptxPath)} tidak bisa ditulis: {e.Message} - sedang terbuka di PowerPoint? Tutup lalu jalankan perintahnya lagi."));
            return;
        }

        // Sheet titles are printed only after the PowerPoint was written.
        foreach (var s in sheets) scope.Write($"{s.Fdt.Id}: {s.Title}");
        scope.Write(L.T($"DIAGRAM SISIR: {chosen.Count} FDT(s), {slides.Count} slide(s) -> {pptxPath}",
            $"DIAGRAM SISIR: {chosen.Count} FDT, {slides.Count} slide -> {pptxPath}"));
        // Script runs never launch PowerPoint.
        if (PluginEntry.HasUi) OpenFile(pptxPath);
    }

    /// <summary>Cluster per matched (LINE N) cable #, filled down exactly like the HPDB book's LINE table.</summary>
    static Dictionary<int, string> Clusters(SisirFdt fdt)
    {
        // A LINE with no stored cluster gets an empty string. FillDown then gives it the value of
        // the LINE above, as the HPDB book does.
        var lines = fdt.Cables.Select(c => new HpdbItLine
            { FdtId = fdt.Id, Line = "LINE " + c.Letter,
              Cluster = ToolSettings.Current.HpdbValues.GetValueOrDefault($"It.Line|{fdt.Id}|LINE {c.Letter}|Cluster", "") })
            .ToList();
        var filled = HpdbItFormat.FillDown(lines, "");
        // ToDictionary throws if two cables of one FDT share a Number.
        return fdt.Cables.ToDictionary(c => c.Number,
            c => HpdbItFormat.For(filled, fdt.Id, "LINE " + c.Letter).Cluster);
    }

    /// <summary>
    /// The picker window, shown modal. Only KJTSISIR calls it, and only while
    /// AutoCAD's window is up (PluginEntry.HasUi); -KJTSISIR is the script's way.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static SisirChoice? ShowWindow(SisirContext ctx)
    {
        var (project, doctype) = SisirCache.Kop();
        var win = new SisirWindow(ctx.Items, ctx.Warnings, ctx.Rules, ctx.Area,
            ctx.DefaultPptx, ctx.DefaultXlsx, ctx.Typical, project, doctype);
        // ShowModalWindow returns a nullable bool. Closing or cancelling the window gives false or
        // null, and only true hands back the choice.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(win) == true
            ? win.Choice : null;
    }

    /// <summary>
    /// Not inlined, for the same reason as ShowWindow; it is called only when PluginEntry.HasUi is
    /// true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void OpenFile(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (System.Exception) { /* the file is there - opening it is a convenience */ }
    }

    /// <summary>A script answer - <Enter> keeps the shown value, "." clears it.</summary>
    static string AskText(string prompt, string def, ref Ask ask)
    {
        // AllowSpaces lets a name with spaces be one answer, instead of the space ending the
        // input.
        var r = ask.ed.GetString(new PromptStringOptions($"\n{prompt} <{def}>: ") { AllowSpaces = true });
        CommandScope.Check(r.Status);
        // Trimming makes an all-spaces answer count as Enter, so it keeps the shown value.
        var txt = r.StringResult.Trim();
        if (txt.Length == 0) return def;
        return txt == "." ? "" : txt;
    }

    /// <summary>A number from the command line - the invariant dot, since CAD's decimal point varies with the OS.</summary>
    static double AskNumber(string prompt, double def, ref Ask ask)
        => double.TryParse(AskText(prompt, def.ToString(System.Globalization.CultureInfo.InvariantCulture), ref ask).Replace(',', '.'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : def;
}

/// <summary>
/// One FDT in the picker: the number under the display switch (1-based in the
/// dialog and on the sheet), the TCL id, and whether it goes into the output files.
/// </summary>
public sealed class SisirItem
{
    public SisirFdt Fdt { get; init; } = null!;
    /// <summary>
    /// Set from SisirNumbers in Prepare, and the picker is sorted by it.
    /// </summary>
    public int Number { get; set; }
    /// <summary>The picker line: number, id and shape.</summary>
    public string Label => L.T($"{Kop.FdtLabel(Number, IdParser.IsMtiFdtId(Fdt.Id))}   {Fdt.Id}   ({Fdt.Fats.Count()} FAT, {Fdt.Cables.Count} cable{(Fdt.Cables.Count == 1 ? "" : "s")})",
        $"{Kop.FdtLabel(Number, IdParser.IsMtiFdtId(Fdt.Id))}   {Fdt.Id}   ({Fdt.Fats.Count()} FAT, {Fdt.Cables.Count} kabel)");
    public FeederInfo Feeder { get; set; } = new();
    /// <summary>
    /// Every FDT goes into the files unless it is unticked in the window. The script run never
    /// unticks, so it makes them all.
    /// </summary>
    public bool Make { get; set; } = true;
    public override string ToString() => Label;
}
