using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Annotation;
using JalteRo.Core.Export;
#if false
using JalteRo.Core.Otdr;
#endif
using JalteRo.Core.Text;
using JalteRo.Export;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>
/// The ABD annotation command and the copying of an area of the drawing next to it,
/// with the cleanup applied to such a copy.
/// </summary>
public partial class AnnotateCommands
{
    const string OtdrSourceKey = "ABD_OTDR_SOURCE";

    const string AbdSheetsKey = "ABD_SHEETS";

    const string FatInfoOnKey = "ABD_FATINFO_ON";

    const string FatInfoFromKey = "ABD_FATINFO_FROM";

    const string App = "ZALMEREL_ANNO";
    const double CopyMinDistance = 50;

    const string SfArea = "SFAREA";

    const string SfCopy = "SFCOPY";

    const string SfSheetTag = "SFSHEET";

    [CommandMethod("KJTABDANNOTATE", CommandFlags.Modal)]
    public static void AbdAnnotate() => CommandScope.Run("ABD annotation", AbdAnnotate);
#if false
    public static void AbdAnnotate() => CommandScope.Run("ABD annotation", scope =>
    {
        var db = scope.Document.Database;
        var profile = ToolProfiles.Load(scope.Editor);

        foreach (string warning in AbdItemEngine.BlockReferenceWarnings(db, profile))
            scope.Write(warning);

        bool hasSpliceBox = CleanupEngine.SpliceBoxLayers(AbdItemEngine.Bounds(db, profile).Value, profile) is not null;
        // Replace mode is used only when splice-box layers are found inside the bounds.
        var mode = hasSpliceBox ? CleanupMode.Replace : CleanupMode.Copy;
        var withSpliceBox = hasSpliceBox && mode == CleanupMode.Replace;
        scope.Write(L.T(
            withSpliceBox
                ? "The MASTER FAT already carries the INFO blocks - the sheet gets the FAT, the nearest INFO, the poles and the labels with the INFO block in the middle."
                : (hasSpliceBox
                    ? "The MASTER has no FAT INFO blocks and no free INFO position to copy from - FATs go above the pole without a block, labels below the pole."
                    : "The MASTER has no FAT INFO blocks (not cleaned up) - the FATs go above the pole without a block, labels below the pole."),
            withSpliceBox
                ? "MASTER FAT sudah ada blok FAT INFO - lembar mendapat FAT, INFO terdekat, tiang dan label dengan blok INFO di tengah."
                : (hasSpliceBox
                    ? "MASTER belum punya blok FAT INFO dan tidak ada posisi INFO kosong untuk disalin - FAT di atas tiang tanpa blok, label di bawah tiang."
                    : "MASTER belum punya blok FAT INFO (belum dirapikan) - FAT di atas tiang tanpa blok, label di bawah tiang.")));

        var kit = new SheetKit[] {
            new(ZalmerelLotCommands.Next(scope.Editor, gui.Default), ZalmerelLotCommands.Next(scope.Editor, gui.BelowDefault)),
            new(ZalmerelLotCommands.Next(scope.Editor, gui.Below), ZalmerelLotCommands.Next(scope.Editor, gui.BelowDefault)),
            new(ZalmerelLotCommands.Next(scope.Editor, gui.Default), ZalmerelLotCommands.Next(scope.Editor, gui.Below)),
            new(AbdItemEngine.AttributeDefaults(db, profile), AbdItemEngine.AttributeDefaults(db, profile))};

        var sheets = AbdDrawn(db);

        db.TryGetOtdr(out var current);

        var source = AskOtdrSource(scope);

        bool did = AskLabels(scope, source, current?.Source, gui.History(),
            kit, sheets,
            hasSpliceBox, mode, AbdItemEngine.Scale(db, profile),
            AbdItemEngine.FatLetterHeight(db, profile), AbdItemEngine.Automatic(db, profile, AbdItemEngine.ArrowValues(db, profile), AbdItemEngine.SpliceBoxLayer(db, profile)),
            (labels, what, anchor) =>
            {
                using (Transaction tx = db.TransactionManager.StartTransaction())
                {
                    // clearExisting replaces labels left from an earlier run instead of adding to
                    // them.
                    LabelResult res = AbdItemEngine.Place(tx, db, profile, labels, what, anchor, clearExisting: true);
                    tx.Commit();

                    // The sheet outline is stored after the commit, under the sheets key.
                    DrawingStore.Write(db, AbdSheetsKey, HashSheets.OutlineString(res.Outline));

                    scope.Write(L.T(
                        $"ABD sheet {res.Index + 1} finished: {res.Pole} pole(s), {res.Arrows} arrow(s), {res.Texts} label(s), {res.Splices} INFO block(s), {res.Fats} FAT(s), {res.Homepasses} homepass(es).",
                        $"Lembar ABD {res.Index + 1} selesai: {res.Pole} tiang, {res.Arrows} arrow, {res.Texts} label, {res.Splices} blok INFO, {res.Fats} FAT, {res.Homepasses} homepass."));
                }
            });

        // OTDR data is read only when the ABD was drawn and a source other than None was chosen.
        if (did && source == OtdrSource.None)
            scope.Write(L.T(
                "There is no OTDR data file - the BREAK, ST, DP and ONT path ST UNIT labels stay as they are.",
                "Tidak ada file OTDR - label BREAK, ST, DP dan ONT path ST UNIT tidak diubah."));
        else if (!did)
            scope.Write(L.T(
                "The ABD was not drawn - the OTDR labels were not changed.",
                "ABD tidak digambar - label OTDR tidak diubah."));
        else
        try
        {
            var files = new OtdrController(db).SelectSources(new DialogAndConsoleOtdrUi(scope.Editor), DefaultContext(scope), source);
            if (files.Count == 0)
            {
                scope.Write(L.T(
                    "No OTDR file was chosen - the BREAK, ST, DP and ONT path labels stay as they are.",
                    "File OTDR tidak dipilih - label break, ST, DP dan ONT path tidak diubah."));
                // This return ends the command, leaving the labels as placed.
                return;
            }

            var data = new OtdrController(db).ReadSources(files);

            // A null choice applies nothing.
            var chosen = JalteRo.Cli.ConsoleOtdrUi.Choose(data);
            if (chosen is not null)
                scope.Write(JalteRo.Cli.ConsoleOtdrUi.Apply(db, chosen));
        }
        catch (System.Exception ex)
        {
            scope.Write(L.T(
                $"{ex.Message} - the ABD labels were still drawn; the BREAK, ST, DP and ONT path labels were not changed.",
                $"{ex.Message} - label ABD tetap digambar; label BREAK, ST, DP dan ONT path tidak diubah."));
        }
    });
#endif

    /// <summary>KJTKEYMAP: one copy of the whole MASTER beside the drawing (the key map), made as the ABD copy is:
    /// no ARROW; a MASTER not cleaned up gets POLE blocks and labels, FATs above poles and INFO blocks.</summary>
    [CommandMethod("KJTKEYMAP", CommandFlags.Modal)]
    public static void Keymap() => CommandScope.Run("Keymap", scope =>
    {
        var run = ExportService.Read(scope.Document, ExportMode.DS, null,
            ExportService.PromptSelection(scope.Editor, L.T("the MASTER design", "desain MASTER")), false);
        var copy = AbdCopy(scope.Document.Database, run.Profile, run.Model);
        if (copy.Count == 0) { scope.Write(L.T("Nothing to copy in the selection.", "Tidak ada yang disalin di pilihan.")); return; }
        scope.Write(L.T($"Keymap: {copy.Count} object(s) copied {copy.Shift:0} m to the right, {copy.Trimmed} DENAH line(s) trimmed at the outline.",
            $"Keymap: {copy.Count} objek disalin {copy.Shift:0} m ke kanan, {copy.Trimmed} garis DENAH dipotong di garis batas."));
        scope.Write(copy.Fitted);
        // A MASTER that already has INFO blocks is cleaned up, and so is its copy.
        if (!copy.HasInfo) FinishCopy(scope, run.Profile, copy.Outline);
        EraseOutline(scope.Document.Database, copy.Outline);
    });

    /// <summary>
    /// Copy what lies inside the model's annotation region (except arrows, annotation,
    /// OLE frames and images) to the right, shifting in 100-unit steps while the place
    /// is taken, at most to just past the drawing's extents; the copy is outlined and trimmed.
    /// </summary>
    private static AbdCopyResult AbdCopy(Database db, ToolProfile profile, ExportModel model)
    {
        // Homepass polygons go to Region apart from the other entities. The other entities give
        // their vertices, or their single point, or nothing.
        var region = new List<XY>(AnnotationPlan.Region(
            model.Entities.Where(e => e.Type != "HOMEPASS_POLYGON")
                .Select(e => e.Vertices.Count > 0 ? e.Vertices :
                    e.Point is { } at ? new List<XY> { at } : new List<XY>()),
            model.Entities.Where(e => e.Type == "HOMEPASS_POLYGON")
                .Select(e => e.Vertices), profile.AnnotationMargin));
        var no = new AbdCopyResult(0, 0, new List<ObjectId>(), false, false, ObjectId.Null, 0, "");
        // A region with fewer than three vertices has no area, so nothing is copied and the empty
        // result is returned.
        if (region.Count < 3)
            return no;
        bool hasInfo = false;
        bool hasDims = false;

        var copied = new ObjectIdCollection();
        var source = new HashSet<ObjectId>();

        // Everything else already drawn in model space, which the shift must pass over.
        var others = new List<Extents3d>();

        // This is a read-only pass, so the open-close transaction is never committed.
        using (var tx = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Entities on the arrow or annotation layers (wildcard match) are left out, as are OLE
            // frames and raster images.
            foreach (ObjectId id in AreaInput.ObjectsIn(db, region, default))
                if (tx.GetObject(id, OpenMode.ForRead) is Entity e
                    && e is not Ole2Frame and not RasterImage
                    && !Wildcard.IsMatch(e.Layer, profile.ArrowLayer) && !Wildcard.IsMatch(e.Layer, profile.AnnotationLayer))
                {
                    copied.Add(id);
                    source.Add(id);
                    hasDims |= e is Dimension;
                    // Set when any copied block's effective name equals the FAT INFO block name,
                    // ignoring case.
                    hasInfo |= tx.GetObject(id, OpenMode.ForRead) is BlockReference masterFat
                              && CadUtil.EffectiveName(tx, masterFat).Equals(profile.FatInfoBlock, StringComparison.OrdinalIgnoreCase);
                }

            // Visible model-space entities outside the source set that have extents are collected
            // here.
            foreach (ObjectId id in CadUtil.ModelSpace(tx, db))
                if (!source.Contains(id) && tx.GetObject(id, OpenMode.ForRead) is Entity e && e.Visible
                    && KopLayout.Extents(e) is { } at)
                    others.Add(at);
        }

        // Nothing passed the filters, so there is nothing to clone.
        if (copied.Count == 0)
            return no;

        double minX = region.Min(v => v.X), maxX = region.Max(v => v.X), minY = region.Min(v => v.Y), maxY = region.Max(v => v.Y);

        // Extents are refreshed first so that Extmax includes everything now in model space.
        db.UpdateExt(true);

        double gap = profile.AnnotationGap;
        double margin = gap / 2;
        // Rounded up to a multiple of 100, this shift puts the region's left edge at least one gap
        // past the drawing's right extent. For example, minX 1000, Extmax.X 1830 and gap 20 give
        // ceil(850 / 100) * 100 = 900.
        double tiled = Math.Ceiling((db.Extmax.X + gap - minX) / 100) * 100;

        // The first candidate is the region's width plus the gap, rounded up to 100. A width of
        // 430 and a gap of 20 give 500, so the copy never overlaps its source.
        double shift = Math.Ceiling((maxX - minX + gap) / 100) * 100;
        while (shift < tiled && Taken(shift))
            shift += 100;
        // Whether the region moved this far, grown by the margin, still overlaps something already drawn (the
        // step goes on while it does).
        bool Taken(double dx) => others.Any(o => o.MinPoint.X <= maxX + dx + margin && o.MaxPoint.X >= minX + dx - margin
                                                && o.MinPoint.Y <= maxY + margin && o.MaxPoint.Y >= minY - margin);
        // The shift never goes beyond the past-the-extents value.
        shift = Math.Min(shift, tiled);

        var lines = new List<ObjectId>();
        var homepassTexts = new List<ObjectId>();
        int count = CloneMoved(db, profile, copied,
            Matrix3d.Displacement(new Vector3d(shift, 0, 0)), out var denah, lines, homepassTexts);

        // The outline is the region moved by the same shift, and it is the boundary the clones are
        // trimmed to.
        var outline = DrawOutline(db, profile,
            region.Select(v => new XY(v.X + shift, v.Y)).ToList(), "ABDCOPY", 0);
        int trimmed = Trim(db, denah, outline);
        return new AbdCopyResult(count, shift, lines, hasInfo, hasDims, outline, trimmed, FitHomepasses(db, profile, homepassTexts));
    }

    /// <summary>
    /// Cleanup applied to a copy right away: POLE blocks replaced with their number
    /// labels below the pole, FATs moved above the pole and INFO blocks placed at the
    /// nearest position; pole blocks are then set to scale 1.
    /// </summary>
    private static void FinishCopy(CommandScope scope, ToolProfile profile, ObjectId outline)
    {
        var db = scope.Document.Database;
        scope.Write(L.T(
            "The MASTER has no FAT INFO blocks (not cleaned up) - the copy gets POLE blocks, labels below the pole, FATs above the pole and INFO blocks.",
            "MASTER tidak punya blok FAT INFO (belum dirapikan) - salinan mendapat blok POLE, label di bawah tiang, FAT di atas tiang dan blok INFO."));

        // These steps make up the whole cleanup a copy receives.
        var steps = new CleanupSteps { ReplacePoles = true, PlacePoleText = true, MoveFats = true, PlaceInfoBlocks = true, InfoNearest = true, LabelsBelowPole = true };
        // Ensure returns the block names it could not supply. The steps that need those blocks are
        // skipped.
        foreach (string unknown in ZalmerelBlockLibrary.Ensure(db, CleanupEngine.RequiredBlocks(profile, steps), log: scope.Write))
            scope.Write(L.T($"Block '{unknown}' is not in this drawing or the block library - that step is skipped.", $"Blok '{unknown}' tidak ada di drawing ini atau di library blok - langkah itu dilewati."));

        CleanupReport report;
        using (var tx = db.TransactionManager.StartTransaction())
        {
            // The run is limited to entities inside the copy's outline.
            report = new CleanupEngine(tx, db, profile).Run(new List<ObjectId> { outline }, steps);
            tx.Commit();
        }
        foreach (string note in report.Notes)
            scope.Write(note);

        // Poles are set to scale 1 only after the cleanup transaction is committed.
        int sized = PolesAtScaleOne(db, profile, new List<ObjectId> { outline });
        scope.Write(L.T(
            $"Copy finished: {report.PolesReplaced} pole block(s), {report.TextsMoved} label(s) below the pole, {report.FatsMoved} FAT(s) above the pole, {report.InfoPlaced} INFO block(s){(sized > 0 ? $", {sized} pole block(s) set to scale 1." : ".")}",
            $"Salinan selesai: {report.PolesReplaced} blok tiang, {report.TextsMoved} label di bawah tiang, {report.FatsMoved} FAT di atas tiang, {report.InfoPlaced} blok INFO{(sized > 0 ? $", {sized} blok tiang diset ke skala 1." : ".")}"));
    }

    /// <summary>
    /// Erase the outline, if it is still there.
    /// </summary>
    private static void EraseOutline(Database db, ObjectId outline)
    {
        // A null or already-erased id is skipped, so it is never opened for write.
        if (outline.IsNull || outline.IsErased)
            return;
        using (var tx = db.TransactionManager.StartTransaction())
        {
            tx.GetObject(outline, OpenMode.ForWrite).Erase();
            tx.Commit();
        }
    }

    private static OtdrSource AskOtdrSource(CommandScope scope)
    {
        var db = scope.Document.Database;                           // remembered per drawing
        // The last choice is stored in the drawing. A missing or unparsable value falls back to
        // Sor.
        var otdrDefault = Enum.TryParse<OtdrSource>(DrawingStore.Read(db, OtdrSourceKey), out var lastSource)
            ? lastSource : OtdrSource.Sor;

        var ask = new PromptKeywordOptions(L.T(
            $"\nOTDR data you have [Sor/Pdf/Excel/None] <{otdrDefault}>: ",
            $"\nData OTDR yang ada [Sor/Pdf/Excel/None] <{otdrDefault}>: "),
            "Sor Pdf Excel None") { AllowNone = true };
        var result = scope.Editor.GetKeywords(ask);
        CommandScope.Check(result.Status);

        // Enter, or a keyword that does not parse, keeps the default.
        var source = result.Status == PromptStatus.OK && Enum.TryParse<OtdrSource>(result.StringResult, out var picked)
            ? picked : otdrDefault;
        // The store is written only when the choice differs from the default.
        if (source != otdrDefault)
            DrawingStore.Write(db, OtdrSourceKey, source.ToString());
        return source;
    }
}
