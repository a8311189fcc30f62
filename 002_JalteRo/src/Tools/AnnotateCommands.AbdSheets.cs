using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core.Annotation;
using static JalteRo.Core.Annotation.AbdMeasurements;
using JalteRo.Core.Export;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

public partial class AnnotateCommands
{
    /// <summary>Read the measurement reports the user picked. The reports of the kind asked for win when any of them has data;
    /// failing that, the kind of the first report that worked. The values of every report of that kind are merged, the first
    /// value seen for a FAT kept. A report with no optical data, and PDFs that fail to read, are skipped with a notice. A PDF
    /// without an extractable text layer (a photographed/scanned sheet) can't be read at all, so it's only reported &lt;br/&gt;
    /// PDF text is read in-process (MeasurementPdf)</summary>
    private static Sheet ReadPdfs(Action<string> write, List<string> pdfs, string kind, int fdt)
    {
        if (pdfs.Count == 0)
        {
            // Null means no sheet, the same as when no report has usable data.
            write(L.T("No PDF found - skipped.", "Tidak ada PDF - dilewati."));
            return null;
        }

        // Any kind other than "OTDR" is read as OPM.
        Kind want = kind == "OTDR" ? Kind.Otdr : Kind.Opm;
        List<Sheet> considered = [];

        foreach (var f in pdfs)
        {
            var name = Path.GetFileName(f);
            try
            {
                var sheet = MeasurementPdf.Read(f, fdt, out var textFound);
                if (!textFound)
                    write(L.T(
                        $"{name}: no text in this PDF (photos or a scan) - its values can't be read; type them in the FAT INFO blocks or use a sheet.",
                        $"{name}: PDF ini tidak berisi teks (foto atau scan) - nilainya tidak bisa dibaca; ketik di blok FAT INFO atau pakai sheet."));
                else if (sheet.Kind == Kind.Unknown)
                    write(L.T(
                        $"{name}: not an OTDR report (File / Fiber Length) or OPM report (FAT A01 ... PORT 01 (-17.20)) - skipped.",
                        $"{name}: bukan laporan OTDR (File / Fiber Length) atau OPM (FAT A01 ... PORT 01 (-17.20)) - dilewati."));
                else
                {
                    write(L.T(
                        $"{name}: {sheet.Kind.ToString().ToUpperInvariant()} report, {sheet.Values.Count} FAT value(s)",
                        $"{name}: laporan {sheet.Kind.ToString().ToUpperInvariant()}, {sheet.Values.Count} nilai FAT")
                        + (sheet.Kind == Kind.Otdr ? L.T(" (1310 nm first)", " (1310 nm diutamakan)") : "")
                        + (sheet.Skipped.Count > 0 ? L.T($"; not used: {string.Join(", ", sheet.Skipped)}.", $"; tidak dipakai: {string.Join(", ", sheet.Skipped)}.") : "."));
                    // A report of the wanted kind with no values is not considered, so it can't
                    // make its kind win.
                    if (sheet.Values.Count > 0)
                        considered.Add(sheet);
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                write(L.T($"Could not read {name} ({ex.Message}) - skipped.", $"{name} tidak bisa dibaca ({ex.Message}) - dilewati."));
            }
        }

        // The report asked for wins when it has any data; otherwise whichever sheet could be read at all
        var kindToUse = considered.Any(s => s.Kind == want) ? want : considered.Select(s => s.Kind).FirstOrDefault();
        // With nothing considered, no sheet has the fallback kind either, so the method returns
        // null.
        var available = considered.Where(s => s.Kind == kindToUse).ToList();
        if (available.Count == 0) return null;

        // Merge all available sheets: first-wins per key so every FAT found in any report is marked
        Dictionary<string, string> mergedValues = new(StringComparer.OrdinalIgnoreCase);
        // Sheets are merged in the order the PDFs were given, and keys compare case-insensitively,
        // so "A01" and "a01" are one FAT.
        foreach (var s in available)
            foreach (var kv in s.Values)
                if (!mergedValues.ContainsKey(kv.Key))
                    mergedValues[kv.Key] = kv.Value;

        // The skipped lists are concatenated, so an entry skipped in two reports appears twice.
        return new Sheet(kindToUse, mergedValues, [.. available.SelectMany(s => s.Skipped)]);
    }

    /// <summary>
    /// The newest Excel, CSV or (for OPM) PDF file in the FDT folder whose name holds <paramref name="kind"/> — for the
    /// annotation dialog to pre-fill, or report that it couldn't find one &lt;br/&gt;
    /// Looked for in the folder's report subfolder <paramref name="kind"/> and in the folder itself: a sheet left beside
    /// the drawing is found too, and the newest file of both wins
    /// </summary>
    private static string GuessSheet(string drawing, string kind)
    {
        var folder = Path.GetDirectoryName(drawing);
        // An unsaved drawing has no folder, so nothing is guessed.
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;

        // *.pdf only counts for OPM: an OTDR is sent as an .sor, so a stray PDF must not stand in for the report.
        return new[] { Path.Combine(folder, kind), folder }.Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*.xlsx")
                .Concat(Directory.EnumerateFiles(d, "*.csv"))
                .Concat(kind == "OPM" ? Directory.EnumerateFiles(d, "*.pdf") : Enumerable.Empty<string>()))
            .Where(f => Path.GetFileName(f).IndexOf(kind, StringComparison.OrdinalIgnoreCase) >= 0
                        && !Path.GetFileName(f).StartsWith("~$"))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Every FDT gets its own sheets in the drawing: <see cref="ToolProfile.AbdSheet"/> / <see cref="ToolProfile.AbdLayout"/>
    /// for one FDT, "&lt;sheet&gt; &lt;n&gt;" for several. Sheets that already exist are left alone, or replaced when asked
    /// (for a single FDT only those <see cref="MadeSheets">made before</see>). Each sheet is a copy of the FDT's summary
    /// layout when the drawing has it, else of the drawing's summary sheet, with its viewport framed on that FDT's area and
    /// INFO blocks. In the layout copy the design summary is erased and the background layers are hidden in its view
    /// </summary>
    private static void AbdSldSheets(CommandScope scope, ToolProfile p, Core.Export.ExportModel model, List<Core.Export.ExportEntity> fdts, Vector3d shift, ReplaceChoice choice)
    {
        var db = scope.Document.Database;
        var lorriria = IsLorriria(model);
        // Which sheets the drawing already holds — to leave alone, or to replace if asked. Only the made-on-purpose ones
        // (what "made before" adds up) when there is a single FDT: a bare sheet of that name is somebody's drawing.
        var existing = LayoutNames(db);
        var several = fdts.Count > 1;
        var made = MadeSheets(db);
        // With several FDTs the names carry the number, e.g. "<AbdSheet> 3"; with one FDT they are
        // the plain profile names.
        var replace = fdts.SelectMany(f => new[] { p.AbdSheet, p.AbdLayout }.Select(n => several ? $"{n} {f.FdtNum}" : n))
                          .Where(n => existing.Contains(n) && (several || made.Contains(n)))
                          .ToList();
        // When the user declines, nothing is deleted and those names stay in existing, so the loop
        // below reports them as left alone.
        if (replace.Count > 0 && AskReplace(scope, choice, replace))
            foreach (var name in replace)
            {
                DeleteSheet(db, p, name, false);
                // Dropped from existing so the loop below makes the sheet again.
                existing.Remove(name);
            }

        // The sheet to copy: the one holding the design summary, else one whose view shows the FDT/FAT points
        var abd = SheetWithSummary(db, p) ?? MasterSheet(db, model);
        // The command stops only when no FDT has any sheet to copy; an FDT without one is passed
        // over below without a notice.
        if (abd == null && !fdts.Any(f => existing.Contains(SummaryLayout.LayoutName(p, f.FdtNum!.Value, lorriria))))
        {
            scope.Write(L.T(
                $"No FDT sheet in the drawing - sheets \"{p.AbdSheet}\" / \"{p.AbdLayout}\" not made (make one with KJTSUMMARY first).",
                $"Tidak ada sheet FDT di drawing - sheet \"{p.AbdSheet}\" / \"{p.AbdLayout}\" tidak dibuat (buat dulu dengan KJTSUMMARY)."));
            return;
        }

        foreach (var fdt in fdts)
        {
            var num = fdt.FdtNum!.Value;
            var spec = SummaryLayout.LayoutName(p, num, lorriria);
            // the copy's label layout must match the plan: an LORRIRIA ABD copies the LORRIRIA sheet, a plain ABD the plain one
            var baseSheet = existing.Contains(spec) ? spec : abd;
            if (baseSheet == null) continue;

            // The area to frame: this FDT's own area, or the whole drawing when there is only the one FDT
            List<XY> pts = [.. model.Entities.Where(e => !several || e.FdtNum == num).SelectMany(e => e.Point is { } pt ? e.Vertices.Append(pt) : e.Vertices)];
            // An FDT with no vertices or points gets no sheets and no notice.
            if (pts.Count == 0) continue;
            // Widened to take in the FDT's INFO blocks (a variable-length name pushes them outside its labels/area)
            var (x0, y0, x1, y1) = WithInfoBlocks(db, p,
                (pts.Min(q => q.X) + shift.X - p.AnnotationMargin, pts.Min(q => q.Y) + shift.Y - p.AnnotationMargin,
                 pts.Max(q => q.X) + shift.X + p.AnnotationMargin, pts.Max(q => q.Y) + shift.Y + p.AnnotationMargin));

            // Only the AbdLayout copy loses the summary and background layers; the AbdSheet copy
            // keeps them and only gets its view reframed.
            foreach (var (template, isSkeleton) in new[] { (p.AbdSheet, true), (p.AbdLayout, false) })
            {
                var name = several ? $"{template} {num}" : template;
                if (existing.Contains(name))
                {
                    scope.Write(L.T($"Sheet \"{name}\" is already there - left as it is.", $"Sheet \"{name}\" sudah ada - dibiarkan."));
                    continue;
                }

                // The new name is recorded and saved before the sheet is set up, so a sheet whose
                // setup later fails still counts as made and can be replaced on the next run.
                KopLayout.CopyLayout(baseSheet, name);
                existing.Add(name);
                made.Add(name);
                SaveMadeSheets(db, made);

                var erased = 0;
                var zoom = 0;
                List<string> hidden = [];
                // the layout copy is made the current layout
                if (!isSkeleton)
                    LayoutManager.Current.CurrentLayout = name;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var layout = (Layout)tr.GetObject(LayoutManager.Current.GetLayoutId(name), OpenMode.ForRead);
                    if (!isSkeleton)
                        erased = EraseSummary(tr, layout.BlockTableRecordId, p);

                    var vp = KopLayout.MainViewport(tr, layout.BlockTableRecordId, OpenMode.ForWrite);
                    if (vp != null)
                    {
                        // Stays 0 when the sheet has no main viewport, and the notice then reads
                        // 1:0.
                        zoom = KopLayout.ZoomTo(vp, x0, y0, x1, y1);
                        // Hide background layers (DENAH / DENAH LOT / HOMEPASS / FAT AREAS) in the copy's viewport only.
                        if (!isSkeleton)
                            hidden = HideBackground(tr, db, p, vp);
                    }
                    // Erasing, reframing and freezing are committed together.
                    tr.Commit();
                }
                scope.Write(L.T($"Sheet \"{name}\" made (copy of \"{baseSheet}\", view on the ABD copy at 1:{zoom}",
                    $"Sheet \"{name}\" dibuat (salinan \"{baseSheet}\", view ke salinan ABD pada 1:{zoom}")
                    + (erased > 0 ? L.T(", DESIGN SUMMARY left out", ", DESIGN SUMMARY tidak diikutkan") : "")
                    + (hidden.Count > 0 ? L.T($", layers {string.Join(" / ", hidden)} hidden in its view", $", layer {string.Join(" / ", hidden)} disembunyikan di view-nya") : "") + ").");
            }
        }
    }

    /// <summary>
    /// Freeze background DWG layers (DENAH / DENAH LOT / HOMEPASS / FAT AREAS) in <paramref name="vp"/>'s viewport.
    /// The viewport freeze is a per-viewport override stored on the viewport entity, so the model-space view is unaffected.
    /// Layers that don't exist on the drawing are silently skipped so the tool keeps working on drawings that don't have all four.
    /// </summary>
    private static List<string> HideBackground(Transaction tr, Database db, ToolProfile p, Viewport vp)
    {
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Only the layers the drawing has, each once
        var hidden = new[] { p.DenahLayer, p.DenahLotLayer, p.HomepassLayer, p.FatAreaLayer }
            .Where(n => !string.IsNullOrWhiteSpace(n) && layers.Has(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (hidden.Count > 0)
            vp.FreezeLayersInViewport(hidden.Select(n => layers[n]).GetEnumerator()!);
        return hidden;
    }

    /// <summary>True when this ExportModel is the LORRIRIA summary scheme</summary>
    private static bool IsLorriria(Core.Export.ExportModel model) => model.Summary.Scheme == Core.Ids.IdScheme.Mti;

    /// <summary>
    /// Widen the framing box so every FDT INFO block (FAT INFO / FDT INFO — the tool's own output, at any
    /// <c>&lt;FAT&gt;</c> / <c>&lt;FDT&gt;</c> name) that sits near the FDT's area is fully inside the ABD sheet's
    /// viewport — those blocks' width depends on how many FAT dots the name has, so no fixed page position
    /// can cover them &lt;br/&gt;
    /// "Near" is <see cref="ToolProfile.AnnotationInfoDistance"/> + 100 mm around the given box: a block whose centre is
    /// farther away (about a second FDT's blocks) is left out, so the view doesn't zoom out to fit some other FDT's block
    /// </summary>
    private static (double X0, double Y0, double X1, double Y1) WithInfoBlocks(Database db, ToolProfile p, (double X0, double Y0, double X1, double Y1) box)
    {
        // With AnnotationInfoDistance 50, a block's centre may lie up to 150 units outside the
        // box.
        var reach = p.AnnotationInfoDistance + 100;
        var (x0, y0, x1, y1) = box;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in CadUtil.ModelSpace(tr, db))
            {
                // Checked from the id's class before opening, so only block references are opened.
                if (id.ObjectClass.DxfName != "INSERT") continue;
                if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference br)) continue;
                // The effective name lets an anonymous copy of a dynamic block still match the
                // INFO block name.
                var name = CadUtil.EffectiveName(tr, br);
                if (!name.Equals(p.FatInfoBlock, StringComparison.OrdinalIgnoreCase)
                    && !name.Equals(p.FdtInfoBlock, StringComparison.OrdinalIgnoreCase)) continue;
                if (KopLayout.Extents(br) is not { } ext) continue;
                // The block belongs with this FDT only when it sits around this FDT's area — another FDT's block
                // stays out, however close it is
                var (bx, by) = ((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
                // The nearness test uses the box as passed in, not the one being widened, so one
                // taken block can't pull in a further block beyond it.
                if (bx < box.X0 - reach || bx > box.X1 + reach || by < box.Y0 - reach || by > box.Y1 + reach) continue;
                x0 = Math.Min(x0, ext.MinPoint.X);
                y0 = Math.Min(y0, ext.MinPoint.Y);
                x1 = Math.Max(x1, ext.MaxPoint.X);
                y1 = Math.Max(y1, ext.MaxPoint.Y);
            }

            // 5 units of padding on every side: a box of 0..100 becomes -5..105.
            return (x0 - 5, y0 - 5, x1 + 5, y1 + 5);
        }
    }

    /// <summary>
    /// The first paper-space sheet whose main viewport shows any FDT or FAT point of the model — the sheet to copy
    /// when no sheet holds the design summary
    /// </summary>
    private static string MasterSheet(Database db, Core.Export.ExportModel model)
    {
        List<XY> pts = [.. model.Entities.Where(e => e.Type is "FDT" or "FAT" && e.Point.HasValue).Select(e => e.Point!.Value)];
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        // The layout dictionary's order is used, which need not be the tab order.
        foreach (DBDictionaryEntry dictEntry in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
        {
            var dl = tr.GetObject(dictEntry.Value, OpenMode.ForRead);
            // The model layout is never a candidate.
            if (dl is not Layout layout || layout.ModelType) continue;
            var vp = KopLayout.MainViewport(tr, layout.BlockTableRecordId, OpenMode.ForRead);
            if (vp == null || !pts.Any(pt => KopLayout.Shows(vp, pt.X, pt.Y))) continue;
            return layout.LayoutName;
        }
        // Null when no sheet's main viewport shows any FDT or FAT point.
        return null!;
    }

    /// <summary>
    /// Erase the design summary from the copied layout &lt;br/&gt;
    /// Every entity of the sheet on the configured <see cref="ToolProfile.SummaryLayer"/> goes (glob match), and so do
    /// the other entities lying inside the summary's own box — the box lines, the house hatch, the bill table — leaving
    /// the viewport and what lies outside that box &lt;br/&gt;
    /// Returns how many entities were erased (0 = no summary layer on the sheet)
    /// </summary>
    private static int EraseSummary(Transaction tr, ObjectId space, ToolProfile p)
    {
        // The ids are taken before anything is erased, so the two passes below see the same set.
        List<ObjectId> ids = [.. ((BlockTableRecord)tr.GetObject(space, OpenMode.ForRead)).Cast<ObjectId>()];

        // The summary layer's entities, and the box around them
        Extents3d? box = null;
        List<ObjectId> picked = [];
        foreach (var id in ids)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || !Wildcard.IsMatch(e.Layer, p.SummaryLayer)) continue;
            picked.Add(id);
            // An entity on the summary layer without extents is still erased but doesn't shape the
            // box.
            if (KopLayout.Extents(e) is not { } ext)
                continue;
            if (box is { } b)
            {
                // Extents3d is a struct, so AddExtents grows only the local copy; writing it back
                // to box is what keeps the growth.
                b.AddExtents(ext);
                box = b;
            }
            else
                box = ext;
        }

        // Other entities lying inside that box, give or take 5 units, go too; entities further out (plot, labels)
        // are left alone
        if (box is { } summary)
            foreach (var id in ids.Except(picked))
            {
                // The viewport is kept even when it lies inside the box.
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || e is Viewport) continue;
                if (KopLayout.Extents(e) is not { } ext)
                    continue;
                // Only entities wholly inside the widened box go; one that crosses its edge stays.
                if (ext.MinPoint.X < summary.MinPoint.X - 5 || ext.MinPoint.Y < summary.MinPoint.Y - 5
                    || ext.MaxPoint.X > summary.MaxPoint.X + 5 || ext.MaxPoint.Y > summary.MaxPoint.Y + 5) continue;
                picked.Add(id);
            }

        foreach (var id in picked)
            tr.GetObject(id, OpenMode.ForWrite, false, true).Erase();
        // The count includes summary-layer entities without extents.
        return picked.Count;
    }

    /// <summary>The saved list of sheets this command made (for a single FDT only these are replaced)</summary>
    private static HashSet<string> MadeSheets(Database db)
        => new((DrawingStore.Read(db, AbdSheetsKey) ?? "").Split('|').Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);

    /// <summary>Saves the list of made sheets in the drawing (<see cref="DrawingStore"/>)</summary>
    private static void SaveMadeSheets(Database db, HashSet<string> names)
        => DrawingStore.Write(db, AbdSheetsKey, string.Join("|", names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)));
}
