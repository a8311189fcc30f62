using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Abd;
using JalteRo.Core.Export;
using JalteRo.Core.Sisir;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Export;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>
/// Writes annotation diagrams into a drawing as separate layouts: one FDT LAYOUT sheet (port
/// table and cabinet) and one MAIN CORE sheet per FDT that Sisir finds in the drawing. The
/// sheets are copied from the drawing's design sheet or the profile's "ABD LAYOUT" layout.
/// </summary>
public partial class AnnotateCommands
{
    /// <summary>
    /// Whether the run may delete the sheets an earlier run already made: asked once with
    /// <c>Replace/Keep</c> keywords (default Replace), and the answer then counts for the rest of
    /// the run - the drawing either gets a fresh set or what is there today stays.
    /// </summary>
    static bool AskReplace(CommandScope scope, ReplaceChoice choice, IReadOnlyCollection<string> there)
    {
        // The first answer is stored in the shared choice, so later calls in the same run return
        // it without asking again.
        if (choice.Replace is { } answered) return answered;
        var o = new PromptKeywordOptions(L.T(
            "\nSheets from an earlier run are there (" + string.Join(", ", there) + ") - make them again [Replace/Keep] <Replace>: ",
            "\nSheet dari proses sebelumnya sudah ada (" + string.Join(", ", there) + ") - buat ulang [Replace/Keep] <Replace>: "),
            "Replace Keep") { AllowNone = true };
        var r = scope.Editor.GetKeywords(o);
        CommandScope.Check(r.Status);
        // Only the "Keep" keyword keeps the sheets. Pressing Enter gives status None, which counts
        // as Replace, the default.
        choice.Replace = r.Status != PromptStatus.OK || r.StringResult != "Keep";
        return choice.Replace.Value;
    }

    /// <summary>
    /// Removes a sheet the command made before: the layout and - when asked - the entities on the
    /// diagram layer in model space that the sheet's main viewport shows. Returns how many
    /// diagram entities were removed.
    /// </summary>
    static int DeleteSheet(Database db, ToolProfile p, string name, bool withDiagram)
    {
        var removed = 0;
        var lm = LayoutManager.Current;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layout = (Layout)tr.GetObject(lm.GetLayoutId(name), OpenMode.ForRead);
            if (withDiagram)
            {
                var mvp = KopLayout.MainViewport(tr, layout.BlockTableRecordId, OpenMode.ForRead);
                if (mvp is not null)
                    foreach (var id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
                        if (tr.GetObject(id, OpenMode.ForRead) is Entity e &&
                            e.Layer.Equals(p.AbdDiagramLayer, StringComparison.OrdinalIgnoreCase) &&
                            KopLayout.Extents(e) is { } x &&
                            KopLayout.Shows(mvp, (x.MinPoint.X + x.MaxPoint.X) / 2, (x.MinPoint.Y + x.MaxPoint.Y) / 2))
                        {
                            e.UpgradeOpen();
                            e.Erase();
                            removed++;
                        }
            }
            // The erasures are committed before the layout goes, because the viewport used to find
            // them lives on that layout.
            tr.Commit();
        }
        // If the layout being deleted is the one on screen, the view switches to Model first.
        if (lm.CurrentLayout.Equals(name, StringComparison.OrdinalIgnoreCase)) lm.CurrentLayout = "Model";
        lm.DeleteLayout(name);
        return removed;
    }

    /// <summary>
    /// Writes an FDT LAYOUT sheet and a MAIN CORE sheet for every FDT Sisir finds, copied from the
    /// design sheet (or the first layout whose name starts with the profile's "ABD LAYOUT" value).
    /// </summary>
    static void AbdDiagrams(CommandScope scope, ToolProfile p, ExportRun run, ReplaceChoice choice)
    {
        var db = scope.Document.Database;
        var rules = SisirCommands.RulesOf(p, Presets.Load(p.KmlPreset));
        var r = SisirBuilder.Build(run.Data, rules);
        if (r.Fdts.Count == 0) return;   // diagram needs the Sisir attribute; note for it printed already
        var several = r.Fdts.Count > 1;
        // Maps each FDT's label to its FDT number, ignoring case. When two labels match, the first
        // entity's number wins.
        var numbers = run.Model.Entities
            .Where(e => e.Type == "FDT" && e.FdtNum is not null)
            .GroupBy(e => e.Text.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().FdtNum!.Value, StringComparer.OrdinalIgnoreCase);

        var existing = LayoutNames(db);
        // The sheet holding the design (DESIGN SUMMARY) is the source; without one, the first
        // "ABD LAYOUT" sheet.
        var source = SheetWithSummary(db, p)
            ?? existing.FirstOrDefault(n => n.StartsWith(p.AbdLayout, StringComparison.OrdinalIgnoreCase));
        if (source is null)
        {
            scope.Write(L.T($"No design sheet (with a DESIGN SUMMARY) or \"{p.AbdLayout}\" sheet to copy - FDT LAYOUT / MAIN CORE sheets not made.",
                $"Tidak ada sheet desain (dengan DESIGN SUMMARY) atau sheet \"{p.AbdLayout}\" untuk disalin - sheet FDT LAYOUT / MAIN CORE tidak dibuat."));
            return;
        }
        // The cabinet picture's block is brought in when the drawing lacks it.
        ZalmerelBlockLibrary.Ensure(db, new[] { "ZALMEREL FDT CABINET 2" }, libraryPath: null, log: scope.Write);

        // The row of sheet drawings starts right of everything drawn so far.
        db.UpdateExt(true);
        var left = db.Extmax.X;

        var bottom = r.Fdts.Min(f => f.Point.Y) - 150;   // under every FDT marker with room to spare
        double? rowCentre = null, top = null;
        var area = Kop.AreaName(scope.Document.Name);    // the drawing's area
        var preset = Presets.Load(p.KmlPreset);
        // The FDT capacities typed for the drawing: kept in the drawing, else in the pre-build cache.
        var stored = SiteStore.ReadPreAbd(db)?.FdtTypes;
        var fdtTypes = stored is { Count: > 0 }
            ? stored
            : PreAbdCache.Get(run.DrawingName)?.FdtTypes ?? new Dictionary<string, string>();

        // Uses the FDT's own number when it is 1 or more, otherwise its position plus one. Numbers
        // [3, none, 2] give [3, 2, 2]. That is a clash, so all three are renumbered 1, 2, 3.
        var ids = r.Fdts.Select((f, i) => f.Number is { } n && n >= 1 ? n : i + 1).ToList();
        if (ids.Distinct().Count() != ids.Count)
        {
            ids = Enumerable.Range(1, r.Fdts.Count).ToList();
            scope.Write(L.T(
                $"FDT {string.Join(", ", r.Fdts.Select(f => f.Id))} have the same FDT number in the drawing - their sheets are numbered 1 to {r.Fdts.Count} in this order.",
                $"FDT {string.Join(", ", r.Fdts.Select(f => f.Id))} punya nomor FDT yang sama di drawing - sheet-nya dinomori 1 sampai {r.Fdts.Count} sesuai urutan ini."));
        }
        (string layout, string core) Names(int n) => ($"{p.AbdFdtLayout} FDT-{n:00}", $"{p.AbdMainCore} FDT-{n:00}");
        // A drawing annotated before has its sheets by these names - they are deleted first
        // (the diagram on the FDT LAYOUT sheet goes with it).
        var there = ids.SelectMany(n => { var (l, c) = Names(n); return new[] { l, c }; })
            .Where(existing.Contains).ToList();
        // The question is asked only when some of these sheets exist. With Keep, the loop skips
        // each FDT that still has a sheet.
        if (there.Count > 0 && AskReplace(scope, choice, there))
        {
            var diagrams = 0;
            // Removing the name from the set stops the loop below from treating the sheet as kept.
            foreach (var s in there) { diagrams += DeleteSheet(db, p, s, withDiagram: true); existing.Remove(s); }
            scope.Write(L.T(
                $"Old sheets {string.Join(", ", there)} deleted with their diagram ({diagrams} item(s) on layer \"{p.AbdDiagramLayer}\") - made again below.",
                $"Sheet lama {string.Join(", ", there)} dihapus beserta diagramnya ({diagrams} objek di layer \"{p.AbdDiagramLayer}\") - dibuat ulang di bawah."));
            // Deleting diagrams can shrink the drawing, so the start of the row is measured again.
            db.UpdateExt(true);
            left = db.Extmax.X;
        }
        for (var fi = 0; fi < r.Fdts.Count; fi++)
        {
            var f = r.Fdts[fi];
            var number = ids[fi];          // the FDT's number - its sheets are numbered from this
            var (layoutName, coreName) = Names(number);
            if (existing.Contains(layoutName) || existing.Contains(coreName))
            {
                scope.Write(L.T($"Sheet \"{layoutName}\" / \"{coreName}\" is already there - FDT {f.Id} kept as it is (answer Replace to make it again).",
                    $"Sheet \"{layoutName}\" / \"{coreName}\" sudah ada - FDT {f.Id} dibiarkan (jawab Replace untuk membuatnya ulang)."));
                continue;
            }
            // Cables are listed in cable-number order, each with its FATs in cable order: the FAT's
            // id and the first core it takes (0 when the cable has no core left for it).
            var sheet = new SheetFdt(f.Id, f.Cables.OrderBy(c => c.Number).Select(c => new SheetCable(
                c.Letter, c.Cores,
                c.Fats.Select(g => new SheetFat(g.Id, c.ByNumber.Where(k => k.Value == g).Select(k => k.Key).DefaultIfEmpty(0).Min()))
                        .ToList())).ToList());
            foreach (var c in sheet.Cables.Where(c => c.Fats.Any(f => f.Core == 0)))
                scope.Write(L.T($"FDT {f.Id} LINE {c.Letter}: more FATs than the {c.Cores}-core cable holds - those show \"F-\" on {coreName}.",
                    $"FDT {f.Id} LINE {c.Letter}: FAT lebih banyak dari kapasitas kabel {c.Cores} core - yang lebih tampil \"F-\" di {coreName}."));
            // The capacity typed for this FDT wins; without one the preset's capacity for its FAT count.
            var fat = sheet.Fats.Count();
            // The typed capacity is looked up under "FDT 2" for number 2. A blank or
            // whitespace-only entry counts as not typed.
            var capacity = fdtTypes.TryGetValue($"FDT {number}", out var fromBox) && fromBox.Trim().Length > 0
                ? fromBox.Trim() : preset.CapacityFor(fat);
            var ports = AbdSheets.PortsOf(capacity);
            if (ports > 72) scope.Write(L.T(
                $"FDT {f.Id} is {capacity}: the cabinet picture has room for {72} adapters - the port table lists all {ports}.",
                $"FDT {f.Id} adalah {capacity}: gambar kabinet muat {72} adapter - tabel port memuat semua {ports}."));
            var table = AbdSheets.PortTable(sheet, ports);
            // With a UI the port table is pasted as an Excel picture.
            var excelTable = PluginEntry.HasUi ? OpenExcel(table, scope.Write) : null;
            // The finally block releases the Excel picture even when drawing or sheet making
            // throws.
            try
            {
            // An aspect of 0 is passed when there is no Excel picture.
            var layout = AbdSheets.FdtLayout(sheet, ports, excelTable?.Aspect ?? 0);
            var main = AbdSheets.MainCore(sheet, area: area);
            // The FDT LAYOUT and MAIN CORE drawings stand side by side on one baseline, a margin apart.
            var diag = layout.Diagram;
            // The margin is twice the largest side of either drawing. Sizes 40x30 and 60x50 give
            // 120.
            var margin = 2.0 * Math.Max(Math.Max(diag.Width, main.Width), Math.Max(diag.Height, main.Height));
            // This is set by the first FDT only and rounded up to the next 100, so every pair
            // shares one x. Left 1234 plus margin 120 gives 1354, which becomes 1400.
            var mid = rowCentre ??= Math.Ceiling((left + margin) / 100.0) * 100.0;
            // A later FDT's pair stands below the one already drawn.
            var anchor = top is null ? bottom : top.Value - margin - Math.Max(diag.Height, main.Height);
            var origin = new XY(mid, anchor);                                // LEFT: FDT LAYOUT
            var mainOrg = new XY(mid + diag.Width + margin, anchor);           // RIGHT: MAIN CORE
            Draw(db, p, diag, origin);
            Draw(db, p, main, mainOrg);
            // The Excel picture goes in the table's place; when pasting fails the drawn table does.
            if (excelTable is not null)
            {
                // The table corner is relative to the FDT LAYOUT origin, so it is moved onto the
                // drawing's actual position.
                var corner = new Autodesk.AutoCAD.Geometry.Point3d(origin.X + layout.TableCorner.X, origin.Y + layout.TableCorner.Y, 0);
                if (!PasteExcel(excelTable, scope, p.AbdDiagramLayer, corner, layout.TableWidth, layout.TableHeight))
                    Draw(db, p, new Diagram(AbdSheets.TableDrawing(table, layout.TableCorner.Y), 0, 0), origin);
            }
            MakeSheet(scope, p, source, layoutName, origin, diag);
            MakeSheet(scope, p, source, coreName, mainOrg, main);
            scope.Write(L.T(
                $"FDT {f.Id} ({capacity}): sheets \"{layoutName}\" ({fat} FAT, {AbdSheets.Splitters(fat)} splitter 1:8, {table.Columns / 3 * 24} ports{(excelTable is not null ? ", Excel table" : "")}) and \"{coreName}\" made.",
                $"FDT {f.Id} ({capacity}): sheet \"{layoutName}\" ({fat} FAT, {AbdSheets.Splitters(fat)} splitter 1:8, {table.Columns / 3 * 24} port{(excelTable is not null ? ", tabel Excel" : "")}) dan \"{coreName}\" dibuat."));
            // The previous pair's baseline becomes the reference for the next pair.
            top = anchor;   // the next pair is placed from this one
            }
            finally { excelTable?.Dispose(); }
        }
    }

    /// <summary>
    /// The port table as an Excel picture. NoInlining keeps the assemblies <see cref="ExcelTable"/>
    /// needs from loading until it is called.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static ExcelTable? OpenExcel(CellTable table, Action<string> log) => ExcelTable.Open(table, log);

    /// <summary>
    /// NoInlining is used for the same reason as OpenExcel: it keeps the Excel assemblies unloaded
    /// when there is no UI.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static bool PasteExcel(ExcelTable excel, CommandScope scope, string layer, Autodesk.AutoCAD.Geometry.Point3d corner,
        double width, double height) => excel.Paste(scope.Document, layer, corner, width, height, scope.Write);

    /// <summary>
    /// The layout whose sheet summary is the drawing's own design - a layout (not starting with one
    /// of the profile's own sheet names, which are this tool's output) holding an entity on the
    /// profile's summary layer; null when there is no such sheet.
    /// </summary>
    static string? SheetWithSummary(Database db, ToolProfile p)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        // Layouts whose names start with any of these prefixes are skipped, so a sheet this tool
        // made is never taken as the design source.
        string[] own = { p.AbdLayout, p.AbdSheet, p.AbdFdtLayout, p.AbdMainCore };
        var layouts = new List<Layout>();
        foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            if (tr.GetObject(e.Value, OpenMode.ForRead) is Layout l && !l.ModelType) layouts.Add(l);
        // Layouts are checked in tab order, so the leftmost matching tab wins.
        foreach (var layout in layouts.OrderBy(l => l.TabOrder))
        {
            if (own.Any(n => layout.LayoutName.StartsWith(n, StringComparison.OrdinalIgnoreCase))) continue;
            if (((BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead)).Cast<ObjectId>()
                .Any(id => tr.GetObject(id, OpenMode.ForRead) is Entity en && Wildcard.IsMatch(en.Layer, p.SummaryLayer)))
                return layout.LayoutName;
        }
        return null;
    }

    static HashSet<string> LayoutNames(Database db)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
            if (!((Layout)tr.GetObject(e.Value, OpenMode.ForRead)).ModelType) names.Add(e.Key);
        return names;
    }
}
