using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Abd;
using JalteRo.Core.Annotation;
using JalteRo.Core.Export;
using JalteRo.Core.Text;
using JalteRo.Profiles;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace JalteRo.Tools;

/// <summary>ABD diagram drawing, annotation sheets and FAT / FDT INFO values.</summary>
public partial class AnnotateCommands
{
#if false
    [CommandMethod("KJTANNOTATE")]
    public static void Annotate() => CommandScope.Run("Annotation copy", scope =>
    {
        var p = ProfileSelector.Pick("annotation copy");
        // The command stops unless at least one drawing in the resources folder has a name the
        // profile recognises as a master.
        bool anyAbd = Directory.EnumerateFiles(ZalmerelSettings.Current.EffectiveResourcesRoot, "*.dwg").Any(f =>
            p.MasterStem(Path.GetFileNameWithoutExtension(f)) != null);
        if (!anyAbd)
        {
            scope.Write(L.T($"This drawing page can only be used to make an {p.Name} annotation sheet (from a {p.MasterOf("*")} file)", $"Lembar ini hanya bisa dipakai membuat lembar anotasi {p.Name} (dari file {p.MasterOf("*")})"));
            return;
        }
        var c = ZalmerelSettings.LoadResourcesFrom(ZalmerelSettings.Current.EffectiveResourcesRoot);
        var activeFile = scope.Document.Name;
        // Falls back to the drawing's own file name when it is not recognised as a master name.
        var source = p.MasterStem(Path.GetFileNameWithoutExtension(activeFile)) ?? Path.GetFileNameWithoutExtension(activeFile);
        c.MasterDwgList = $"{source}, {source}";

        var model = ExportModel.LoadDwg(DwgDocx.FindDocx(DwgDocx.WorkingFolder(activeFile) ?? ""), c);
        try
        {
            // A mismatch throws FointException, and its message is shown before stopping.
            DwgDocx.FointChecker.Check(model);
        }
        catch (FointException ex)
        {
            scope.Write(L.T($"Annotation copy stopped - node A on the map doesn't match the drawing: {ex.Message}", $"Salinan anotasi dihentikan - node A pada peta tidak cocok dengan gambar: {ex.Message}"));
            return;
        }
        // This is only a warning; the copy carries on.
        if (scope.Document.Database.Dimclrd.IsNull)
        {
            scope.Write(L.T("Warning - the drawing has no dimension settings with colour (\"Dimclrd\"), such as Template\\!ABD MASTERFILE.dwt: the size numbers in the index table keep the colours they were inserted with and may not be white as the master's.", $"Peringatan - gambar ini tidak memiliki pengaturan dimensi dengan warna (\"Dimclrd\"), seperti Template\\!ZALMEREL MASTERFILE.dwt: angka-angka ukuran pada tabel indeks mempertahankan warna saat dimasukkan dan mungkin tidak putih seperti master."));
        }

        var diagram = ExportModel.LoadDefinitionDwg(DwgDocx.DefinitionFile(p, DwgDocx.DefinitionDir()));
        // Which id is the fat and which the fdt - do not trust the drawing number: read it from the ZALMEREL table both pages share.
        ZalmerelIndex.Correct(model, ReadTable(FindTableFile(source)));
        // Table sheets are rows 1..N; double-counted stacked tables are merged up front.
        var rows = ReadAnnotInstances(scope.Document.Database, c, p).Where(r => r.Id > 0).GroupBy(r => r.Id)
            .Select(g => g.First()).OrderBy(r => r.Id).ToList();
        if (rows.Count == 0)
        {
            scope.Write(L.T("No numbered rows found on ABD_DIAGRAM (index 0 is the master row).", "Tidak ada baris bernomor pada ABD_DIAGRAM (indeks 0 adalah baris master)."));
            return;
        }

        // The ABD_DIAGRAM on this (masterfile) page is what identifies the diagram: is this a FDT or FAT page?
        FatInfoChoice? choice;
        try
        {
            choice = WhichSheet(ReadTable(FindTableFile(source)), rows);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            choice = null;     // bilingual instead of throwing: an in-host command exception terminates acad.exe.
        }
        if (choice == null)
        {
            scope.Write(L.T($"Neither in the {p.DiagramName}: no {p.FatName} number and no {p.FdtName} number is there (not a ZALMEREL PA page, or not suitable - {p.FatName} before {p.FdtName})", $"Tidak ada di {p.DiagramName} diagram: tidak ada nomor {p.FatName} dan tidak ada nomor {p.FdtName} (bukan halaman ZALMEREL PA, atau tidak cocok - {p.FatName} sebelum {p.FdtName})"));
            return;
        }
        var label = choice.Value.IsFdt ? "FDT" : "FAT";
        // The FDT or FAT entities the rows are built from. Entries with the same number and
        // trimmed text collapse to one, but the same number with different text is kept twice.
        var fdts = model.Entities.Where(e => e.Type == label && e.FdtNum != null && e.Text.Trim().Length > 0)
            .OrderBy(e => e.FdtNum).GroupBy(e => (e.FdtNum, e.Text.Trim())).Select(g => g.First()).ToList();
        // An OnlyId above zero narrows the list to that single number.
        if (choice.Value.OnlyId > 0)
            fdts = fdts.Where(f => f.FdtNum == choice.Value.OnlyId).ToList();

        FillWithWindow(scope, p, model, fdts);
    });
#endif

    /// <summary>Draws the diagram's primitives into model space, offset by <paramref name="at"/>, on the ABD diagram layer.</summary>
    private static void Draw(Database db, ToolProfile p, Diagram d, XY at)
    {
        // Every primitive is shifted by the same offset and flattened onto Z = 0, so one diagram
        // can be placed anywhere in model space.
        Point3d At(XY xy) => new Point3d(xy.X + at.X, xy.Y + at.Y, 0);

        using var tr = db.TransactionManager.StartTransaction();
        CadUtil.EnsureLayer(tr, db, p.AbdDiagramLayer);
        var styles = new Dictionary<TextFont, ObjectId>();
        var ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (var prim in d.Items)
        {
            Entity? shape = prim switch
            {
                PLine l => Poly(l, At),
                PCircle circle => new Circle(At(circle.Center), Vector3d.ZAxis, circle.Radius) { LineWeight = Weight(circle.Weight) },
                PBlock block when blocks.Has(block.Name) => new BlockReference(At(block.At), blocks[block.Name]),
                _ => null,
            };

            // Text and fills are built here; the switch above leaves shape null for them.
            if (prim is PText t)
            {
                var text = new DBText { TextString = t.Text, Height = t.Height, Rotation = t.Rotation, Layer = p.AbdDiagramLayer };
                text.SetDatabaseDefaults(db);
                if (!styles.TryGetValue(t.Font, out var style))
                    styles[t.Font] = style = DiagramTextStyle(tr, db, t.Font);
                text.TextStyleId = style;
                // A width factor of zero or less falls back to the fourth value of the font's
                // entry in DiagramStyles.
                text.WidthFactor = t.WidthFactor > 0 ? t.WidthFactor : DiagramStyles[t.Font].Item4;
                text.LineWeight = Weight(t.Weight);
                text.Layer = p.AbdDiagramLayer;
                text.Color = AcColor.FromColorIndex(ColorMethod.ByAci, t.Color);
                text.HorizontalMode = t.Align switch
                {
                    Align.Center => TextHorizontalMode.TextCenter,
                    Align.Right => TextHorizontalMode.TextRight,
                    _ => TextHorizontalMode.TextLeft,
                };
                text.VerticalMode = TextVerticalMode.TextVerticalMid;
                // Both points are set because left-aligned text is placed by Position and centred
                // or right text by AlignmentPoint.
                text.Position = text.AlignmentPoint = At(t.At);
                ms.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                // Called only after the text is in the database; the alignment is then recomputed
                // from AlignmentPoint.
                text.AdjustAlignment(db);
                // Text wider than its cell is scaled down to fit.
                if (t.MaxWidth > 0 && KopLayout.Extents(text) is { } ext)
                {
                    // A sine above 0.7 means the text is turned more than about 44° from
                    // horizontal, so its on-screen width is the height of its extents. For
                    // example, rotation π/2 gives sine 1, and the Y span is measured.
                    var width = Math.Abs(Math.Sin(t.Rotation)) > 0.7
                        ? ext.MaxPoint.Y - ext.MinPoint.Y
                        : ext.MaxPoint.X - ext.MinPoint.X;
                    if (width > t.MaxWidth)
                    {
                        // Shrinks the height in proportion to the overflow. For example, MaxWidth
                        // 20 and a measured width of 25 scale the height by 0.8.
                        text.Height *= t.MaxWidth / width;
                        // Realigns after the height change so the text stays anchored on its
                        // alignment point.
                        text.AdjustAlignment(db);
                    }
                }
            }
            else if (prim is PFill fill)
            {
                var hatch = new Hatch();
                hatch.SetDatabaseDefaults(db);
                hatch.Layer = p.AbdDiagramLayer;
                hatch.Color = AcColor.FromColorIndex(ColorMethod.ByAci, fill.Color);
                ms.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                var vertices = new Point2dCollection();
                var bulges = new DoubleCollection();
                // The first point is repeated so the loop is closed. A fill needs at least one
                // point, or the [0] index throws.
                foreach (var pt in fill.Points.Append(fill.Points[0]))
                {
                    vertices.Add(new Point2d(pt.X + at.X, pt.Y + at.Y));
                    bulges.Add(0);
                }
                hatch.AppendLoop(HatchLoopTypes.Polyline, vertices, bulges);
                hatch.EvaluateHatch(true);
            }
            else if (shape is not null)
            {
                // SetDatabaseDefaults overwrites LineWeight, so the weight set by Poly or the
                // circle initialiser is kept and put back.
                var weight = shape.LineWeight;
                shape.SetDatabaseDefaults(db);
                shape.LineWeight = weight;
                shape.Layer = p.AbdDiagramLayer;
                // Block references keep the colours defined in their block.
                if (prim is not PBlock)
                    shape.Color = AcColor.FromColorIndex(ColorMethod.ByAci, prim.Color);
                ms.AppendEntity(shape);
                tr.AddNewlyCreatedDBObject(shape, true);
            }
        }
        // Nothing is drawn unless every primitive gets through, because the transaction is
        // committed only at the end.
        tr.Commit();
    }

    /// <summary>Rows for every FDT and its FATs, edited in the FAT INFO window and then written to the INFO blocks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void FillWithWindow(CommandScope scope, ToolProfile p, ExportModel model, List<ExportEntity> fdts)
    {
        var db = scope.Document.Database;
        var rows = new List<FatInfoRow>();
        foreach (var f in fdts)
        {
            // Each FDT gets a header row, followed by its FATs. FAT texts are trimmed and
            // de-duplicated without regard to case. They are ordered by FatKey, or by the text
            // itself when FatKey gives null.
            rows.Add(new FatInfoRow(true, f.FdtNum!.Value, f.Text));
            rows.AddRange(model.Entities.Where(e => e.Type == "FAT" && e.FdtNum == f.FdtNum && e.Text.Trim().Length > 0)
                .Select(e => e.Text.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => AbdMeasurements.FatKey(t) ?? t, StringComparer.OrdinalIgnoreCase)
                .Select(t => new FatInfoRow(false, f.FdtNum!.Value, t)));
        }

        var current = ReadInfoBlocks(db, p);
        // Only non-empty block values are taken, so an empty attribute leaves the row as it was.
        foreach (var row in rows)
            if (current.TryGetValue(row.Id, out var vals))
            {
                if (vals.Distance.Length > 0) row.Set(true, vals.Distance, ValueFrom.Drawing);
                if (vals.Power.Length > 0) row.Set(false, vals.Power, ValueFrom.Drawing);
            }

        // Sources stored in the drawing are applied after the block values have been set on the
        // rows.
        FatInfoValues.LoadSources(rows, DrawingStore.Read(db, FatInfoFromKey));
        var drawing = scope.Document.Name;
        var folder = Path.GetDirectoryName(drawing) ?? "";
        bool onlyFdt = fdts.Count == 1;
        var dialog = new FatInfoWindow(rows, fdts.Select(f => (f.FdtNum!.Value, f.Text.Trim())).ToList(),
            DrawingStore.Read(db, FatInfoOnKey) == "1", ReadSheet, (otdr, fdt) =>
            {
                if (!otdr) return GuessSheet(drawing, "OPM");     // PA twin: read the OPM file beside the masterfile.
                // BD diagram: a folder with .sor files first, then a PDF if one is there.
                if (folder.Length > 0 && SorFolder.Guess(folder, fdt, onlyFdt) is { } sorFolder)
                    return SorFolder.FilesIn(sorFolder).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                return (folder.Length > 0 ? MeasurementPdf.GuessOtdr(folder, fdt, onlyFdt) : null)
                    ?? GuessSheet(drawing, "OTDR");               // PA twin: read the OTDR file beside the masterfile.
            });
        // Only an explicit true counts as OK; false and null both cancel.
        var ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog) == true;
        // The window's log is written out even when the user cancels.
        foreach (var line in dialog.Log) scope.Write(line);
        if (!ok)
            throw new OperationCanceledException();

        // The tick state and the value sources are saved whenever the window is confirmed,
        // including when the blocks are not written.
        DrawingStore.Write(db, FatInfoOnKey, dialog.Fill ? "1" : "0");
        // Where each value came from is kept in the drawing for the next open.
        DrawingStore.Write(db, FatInfoFromKey, FatInfoValues.SaveSources(rows));
        if (!dialog.Fill)
        {
            scope.Write(L.T("FAT INFO values not ticked - the FAT INFO and FDT INFO blocks are left as they are.", "Nilai FAT INFO tidak dicentang - blok FAT INFO dan FDT INFO dibiarkan."));
            return;
        }
        WriteInfoBlocks(scope, p, rows);
    }

    /// <summary>Current distance/power on each FAT / FDT INFO block in the model, by its NAME / FDT_ID.</summary>
    private static Dictionary<string, (string Distance, string Power)> ReadInfoBlocks(Database db, ToolProfile p)
    {
        var values = new Dictionary<string, (string Distance, string Power)>(StringComparer.OrdinalIgnoreCase);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
            {
                // Checking the DXF name first avoids opening entities that are not block
                // references.
                if (id.ObjectClass.DxfName != "INSERT") continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                var effective = CadUtil.EffectiveName(tr, br);
                // A FAT INFO block is keyed by NAME and an FDT INFO block by FDT_ID. Any other
                // block yields null and is skipped.
                var num = effective.Equals(p.FatInfoBlock, StringComparison.OrdinalIgnoreCase) ? CadUtil.Attribute(tr, br, "NAME")
                    : effective.Equals(p.FdtInfoBlock, StringComparison.OrdinalIgnoreCase) ? CadUtil.Attribute(tr, br, "FDT_ID") : null;
                if (string.IsNullOrWhiteSpace(num)) continue;
                var distance = CadUtil.Attribute(tr, br, p.AbdDistanceTag)?.Trim() ?? "";
                var power = CadUtil.Attribute(tr, br, p.AbdLossTag)?.Trim() ?? "";
                // When several blocks share a key (trimmed, case-insensitive), each field keeps
                // the first non-empty value found.
                values[num.Trim()]
                    = values.TryGetValue(num.Trim(), out var seen)
                        ? (seen.Distance.Length > 0 ? seen.Distance : distance, seen.Power.Length > 0 ? seen.Power : power)
                        : (distance, power);
            }
            tr.Commit();     // read-only - just releases the reads.
        }
        return values;
    }

    /// <summary>FAT / FDT INFO blocks: NAME / FDT_ID matched against the rows, value written on the distance and power tag.</summary>
    private static void WriteInfoBlocks(CommandScope scope, ToolProfile p, List<FatInfoRow> rows)
    {
        var db = scope.Document.Database;
        // When rows share an id, the first row wins, so a FAT and an FDT with the same id cannot
        // both be written.
        var byId = rows.GroupBy(r => r.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        int fatBlocks = 0, fdtBlocks = 0;
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missingTag = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
            {
                if (id.ObjectClass.DxfName != "INSERT") continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                var effective = CadUtil.EffectiveName(tr, br);
                var isFat = effective.Equals(p.FatInfoBlock, StringComparison.OrdinalIgnoreCase);
                var isFdt = effective.Equals(p.FdtInfoBlock, StringComparison.OrdinalIgnoreCase);
                if (!isFat && !isFdt) continue;
                var num = CadUtil.Attribute(tr, br, isFat ? "NAME" : "FDT_ID")?.Trim() ?? "";
                // A block is written only when its kind matches the row's kind.
                if (!byId.TryGetValue(num, out var row) || row.IsFdt != isFdt) continue;
                // SetAttribute returning false means the tag is missing on that block; these are
                // collected and reported once at the end.
                if (!CadUtil.SetAttribute(tr, br, p.AbdDistanceTag, FatInfoValues.BlockText(row.Distance, true))) missingTag.Add(effective + " " + p.AbdDistanceTag);
                if (!CadUtil.SetAttribute(tr, br, p.AbdLossTag, FatInfoValues.BlockText(row.Power, false))) missingTag.Add(effective + " " + p.AbdLossTag);
                // Several blocks with the same id are each written and counted, but the id is
                // recorded once.
                written.Add(row.Id);
                if (isFat) fatBlocks++; else fdtBlocks++;
            }
            tr.Commit();
        }

        scope.Write(L.T($"FAT INFO values: {fatBlocks} FAT INFO and {fdtBlocks} FDT INFO block(s) written; {rows.Count(r => !r.IsFdt && r.Distance.Length == 0)} FAT(s) without distance, {rows.Count(r => !r.IsFdt && r.Power.Length == 0)} without power.", $"Nilai FAT INFO: {fatBlocks} blok FAT INFO dan {fdtBlocks} blok FDT INFO ditulis; {rows.Count(r => !r.IsFdt && r.Distance.Length == 0)} FAT tanpa jarak, {rows.Count(r => !r.IsFdt && r.Power.Length == 0)} tanpa daya."));
        // Ids for which no matching block was written, in row order.
        var noneFound = rows.Select(r => r.Id).Where(id => !written.Contains(id)).ToList();
        if (noneFound.Count > 0)
            scope.Write(L.T($"No {p.FatInfoBlock} / {p.FdtInfoBlock} block for {string.Join(", ", noneFound)} - add one in the MASTER (copy an INFO block and change its NAME / FDT_ID), then KJTABDANNOTATE again.", $"Tidak ada blok {p.FatInfoBlock} / {p.FdtInfoBlock} untuk {string.Join(", ", noneFound)} - tambahkan di MASTER (salin blok INFO lalu ganti NAME / FDT_ID), lalu KJTABDANNOTATE lagi."));
        if (missingTag.Count > 0)
            scope.Write(L.T($"Attribute missing: {string.Join(", ", missingTag)} - check the tags in KJTSETTINGS (ABD annotation).", $"Atribut tidak ada: {string.Join(", ", missingTag)} - cek tag di KJTSETTINGS (ABD annotation)."));
    }

    private static void MakeSheet(CommandScope scope, ToolProfile p, string template, string name, XY at, Diagram d)
    {
        var db = scope.Document.Database;
        // The layout is copied before the transaction starts, and is then looked up by name.
        KopLayout.CopyLayout(template, name);
        using var tr = db.TransactionManager.StartTransaction();
        var layout = (Layout)tr.GetObject(LayoutManager.Current.GetLayoutId(name), OpenMode.ForRead);
        EraseSummary(tr, layout.BlockTableRecordId, p);
        var vp = KopLayout.MainViewport(tr, layout.BlockTableRecordId, OpenMode.ForWrite);
        // Without a main viewport, the sheet is left unzoomed.
        if (vp is not null)
            KopLayout.ZoomTo(vp, at.X, at.Y, at.X + d.Width, at.Y + d.Height);
        tr.Commit();
    }

    /// <summary>The text style for a diagram font, created on first use.</summary>
    private static ObjectId DiagramTextStyle(Transaction tr, Database db, TextFont font)
    {
        var (name, file, typeface, xScale) = DiagramStyles[font];
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // An existing style of that name is returned unchanged; its file and X scale are not
        // updated.
        if (table.Has(name)) return table[name];
        // Opened for write only when a new record is added.
        table.UpgradeOpen();
        var record = new TextStyleTableRecord { Name = name, FileName = file, XScale = xScale };
        // With an empty typeface, the font comes from FileName alone.
        if (typeface.Length > 0) record.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(typeface, false, false, 0, 0);
        var id = table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return id;
    }

    private static Polyline Poly(PLine l, Func<XY, Point3d> at)
    {
        var pl = new Polyline();
        for (int i = 0; i < l.Points.Count; i++)
        {
            var pt = at(l.Points[i]);
            // A point with no matching bulge gets 0, which is a straight segment.
            pl.AddVertexAt(i, new Point2d(pt.X, pt.Y), l.Bulges is not null && i < l.Bulges.Count ? l.Bulges[i] : 0, 0, 0);
        }
        pl.Closed = l.Closed;
        pl.LineWeight = Weight(l.Weight);
        return pl;
    }

    /// <summary>The line weight for a width in mm: the nearest of AutoCAD's line weights; a width below 0 (unset) is ByLayer.</summary>
    private static LineWeight Weight(double width) => width < 0 ? LineWeight.ByLayer
        : (LineWeight)new[] { 0, 5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211 }.MinBy(w => Math.Abs(w - width * 100));
}
