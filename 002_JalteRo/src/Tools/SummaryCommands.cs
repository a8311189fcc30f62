/*
 * Builds a per-FDT design summary on paper-space layouts from the drawing's cables, FATs, FDTs and
 * JC blocks, or subfeeder map sheets with a KEYMAP and one route summary when the selection has
 * cables but no FAT. Each command first settles a selection (the implied one, the saved MASTER
 * area, or a prompt) and routes it through IsSf. The FDT path runs Collect (model read, closures
 * per FDT, existing sheets) and Context (template KOP, view offsets, annotation boxes), then gets
 * choices from the window or the command line and hands them to WriteAll. WriteAll audits, creates
 * missing layouts, writes values through WriteOne, fills the KOP and zooms viewports.
 * KopStyleEditor.Resume carries the document and selection across a KOP style edit so the next
 * KJTSUMMARY reruns on the same objects.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.IO;
using System.Windows;
using JalteRo.Cad;
using JalteRo.Core.Ids;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Export;
using JalteRo.Core.Summary;
using JalteRo.Profiles;
using JalteRo.Ui;
using KAcad = Autodesk.AutoCAD.ApplicationServices.Application;
using JalteRo.Core.Text;
using AcadDb = Autodesk.AutoCAD.DatabaseServices;

namespace JalteRo.Tools
{
    /// <summary>KJTSUMMARY / -KJTSUMMARY: the design summary of an AT or SF drawing, per FDT, with its
    /// sheets, KOP and views of the ANNOTATION copy.</summary>
    public class SummaryCommands
    {
        /// <summary>
        /// KJTSUMMARY: the window-driven run, which can end early in a KOP style action instead of
        /// writing anything.
        /// </summary>
        [CommandMethod("KJTSUMMARY", CommandFlags.Modal)]
        public static void Summary()
        {
            CommandScope.Run("Design summary", scope =>
            {
            // The window cannot be shown without the AutoCAD UI, so the run stops with a pointer
            // to the command-line variant.
            if (!PluginEntry.HasUi)
            {
                scope.Write(L.T("KJTSUMMARY needs the AutoCAD window - use -KJTSUMMARY in scripts.", "KJTSUMMARY perlu window AutoCAD - pakai -KJTSUMMARY di script."));
                return;
            }
            var doc = scope.Document;
            // The resumed pass keeps the selection it was started with, even one made just before
            // clicking OPTIONS (that selection can be only the KOP block, which is no drawing).
            var resume = KopStyleEditor.Resume.Doc == doc && KopStyleEditor.Resume.HasSelection;
            // Stored ids are filtered for erasure because objects may have been deleted during the
            // KOP edit; a stored null selection stays null.
            var selection = resume ? KopStyleEditor.Resume.Selection?.Where(id => !id.IsErased).ToList() : MasterSelection(scope);
            var selectKop = resume ? KopStyleEditor.Resume.Select : null;
            // Resume is cleared as soon as it is read, so only the run right after a KOP style
            // action reuses it; it is set again only in the style-action branch below.
            KopStyleEditor.Resume.Clear();
            // A resumed run always takes the FDT path, because only the FDT window can start a
            // style action.
            if (!resume && IsSf(scope, selection)) { SfSheetsRun(scope, selection, false); return; }
            // selectKop reaches the window through the context's SelectKop, so the KOP picked in
            // the editor can be preselected.
            var fdts = Collect(scope, selection, out var drawing, out var profile, out var ctx, selectKop);
            if (fdts.Count == 0) { return; }
            // ShowWindow returns either rows to write with a KOP choice, or a style action with an
            // empty row list, never both.
            var (writes, kop, styleAction, styleDwg) = ShowWindow(fdts, drawing, ctx);
            // The style editor takes over and nothing is written; Resume stores this document and
            // selection so the next KJTSUMMARY comes back to the same objects.
            if (styleAction != KopStyleAction.None)
            {
                KopStyleCommands.Start(doc, styleAction, styleDwg, "KJTSUMMARY");
                KopStyleEditor.Resume.Doc = doc;
                KopStyleEditor.Resume.HasSelection = true;
                KopStyleEditor.Resume.Selection = selection;
                return;
            }
            // kop cannot be null here: ShowWindow returns a non-empty row list only together with
            // the window's KopChoice.
            if (writes.Count > 0) { WriteAll(scope, profile, fdts, ctx, writes, kop!); }
            }); // CommandScope.Run / KJTSUMMARY
        }

        /// <summary>-KJTSUMMARY: the same without the window - a FDT number asked on the command line.</summary>
        [CommandMethod("-KJTSUMMARY", CommandFlags.Modal)]
        public static void SummaryScript()
        {
            CommandScope.Run("Design summary", scope =>
            {
            // Unlike KJTSUMMARY, no implied selection or saved MASTER area is used; the objects
            // are always asked for.
            var selection = ExportService.PromptSelection(scope.Editor, L.T("the design summary", "design summary"));
            if (IsSf(scope, selection)) { SfSheetsRun(scope, selection, false); return; }
            var fdts = Collect(scope, selection, out var drawing, out var profile, out var ctx);
            if (fdts.Count == 0) { return; }
            var ed = scope.Editor;
            // AllowNone lets Enter answer "all"; zero and negatives are refused by the prompt
            // itself.
            var num = ed.GetInteger(new PromptIntegerOptions(
                L.T("\nFDT number <all>: ", "\nNomor FDT <semua>: "))
            {
                AllowNone = true, AllowZero = false, AllowNegative = false,
            });
            CommandScope.Check(num.Status);
            // Any non-OK status, such as Enter, keeps every FDT; a number that matches no FDT
            // leaves the list empty, and the remaining prompts and WriteAll still run with nothing
            // to write.
            var selected = fdts.Where(f => num.Status != PromptStatus.OK || f.Num == num.Value).ToList();
            // FDT numbers are unique here because Collect keeps one entity per number. Navigator
            // cable values are passed as PRE ABD only when the navigator changed at least one row.
            var finals = selected.ToDictionary(f => f.Num, f => SummaryValues.Final(f.Calculated, f.NavigatorCable.Count > 0, f.NavigatorCable));
            foreach (var f in selected)
            {
                foreach (var row in DesignSummary.Rows)
                {
                    // Label left-aligned in 32 characters, value right-aligned in 7; rows taken
                    // from the navigator are marked so the printout shows which values are typed
                    // rather than calculated.
                    scope.Write($"  FDT {f.Num} {row.Label.Trim(),-32} {finals[f.Num][row.Key],7} {row.Unit}" +
                        (f.NavigatorCable.ContainsKey(row.Key) ? "  (PRE ABD, navigator)" : ""));
                }
                if (f.Note.Length > 0) { scope.Write("  " + f.Note); }
            }
            // Keyword returns the default on Enter, so Enter means Yes: make missing layouts and
            // fill the KOP.
            var keyword = Keyword(ed, L.T("\nMake missing FDT layouts and fill the KOP [Yes/No] <Yes>: ", "\nBuat layout FDT yang belum ada dan isi KOP [Yes/No] <Yes>: "), "Yes No", "Yes");
            if (keyword == null) { return; }
            // AskStyle returns null on cancel and an empty string for "keep the template's style";
            // only null stops the command.
            var style = AskStyle(ed, ctx);
            if (style == null) { return; }
            // The default follows the context's AsBuilt, which comes from the template sheet's KOP
            // or the value saved in the drawing.
            var asBuilt = Keyword(ed, "\nDrawing [Plan/Built] <" + (ctx.AsBuilt ? "Built" : "Plan") + ">: ", "Plan Built", ctx.AsBuilt ? "Built" : "Plan");
            // Zoom is only offered when Context found an annotation box for at least one FDT;
            // otherwise it is fixed at No.
            var zoom = ctx.AnnotationBoxes.Count > 0 ? Keyword(ed, L.T("\nZoom every FDT layout to its ANNOTATION copy [Yes/No] <Yes>: ", "\nZoom setiap layout FDT ke salinan ANNOTATION-nya [Yes/No] <Yes>: "), "Yes No", "Yes") : "No";
            // The date is today's, formatted by Kop.Date; MakeLayouts and ZoomToCopy come from the
            // Yes/No answers.
            var kop = new KopChoice(ctx.Area, asBuilt == "Built", style, Kop.Date(DateTime.Today), keyword == "Yes", zoom == "Yes");
            // One write per selected FDT, with the title built from the drawing area, the FDT
            // number and the MTI flag, and the address collected from its sheet.
            var writes = selected.Select(f => new SummaryWrite(f, finals[f.Num], Kop.Title(kop.Area, f.Num, f.Mti), f.Address)).ToList();
            WriteAll(scope, profile, fdts, ctx, writes, kop);
            });
        }

        /// <summary>KJTSUMMARYUPDATE: rewrite the values on the drawing's FDT layouts from the
        /// current calculation - no window, no choices.</summary>
        [CommandMethod("KJTSUMMARYUPDATE", CommandFlags.Modal)]
        public static void SummaryUpdate() => CommandScope.Run("Update design summary", scope =>
        {
            // Same selection rule as KJTSUMMARY, but with no resume handling, because this command
            // never opens the window.
            var selection = MasterSelection(scope);
            // valuesOnly is true, so the SF path only rewrites sheets that already exist.
            if (IsSf(scope, selection)) { SfSheetsRun(scope, selection, true); return; }
            // The KOP context is discarded: this command neither fills the KOP nor zooms.
            var fdts = Collect(scope, selection, out var drawing, out var profile, out _);
            if (fdts.Count == 0) { return; }
            // Sheets are never created here; FDTs without a layout are only reported at the end.
            var done = fdts.Where(f => f.LayoutExists).ToList();
            if (done.Count == 0) {
                scope.Write(L.T("No FDT sheet in the drawing yet - run KJTSUMMARY first (it makes the sheets).", "Belum ada sheet FDT di drawing - jalankan KJTSUMMARY dulu (perintah itu membuat sheet-nya)."));
                return;
            }
            // The audit runs only once at least one sheet will be written.
            RepairDrawing(scope);
            foreach (var f in done)
            {
                // The values last chosen for this drawing and FDT come from SummaryCache, or from
                // an empty entry when none are cached, and are merged with the current FDT by
                // SummaryValues.Prepare.
                var entry = SummaryValues.Prepare(SummaryCache.Get(drawing, f.Num) ?? new SummaryEntry(), f);
                // A null title tells WriteOne to leave the sheet's title alone, except when it has
                // to draw a new table.
                var title = entry.Title.Length > 0 ? Kop.Title(entry.Title, f.Num, f.Mti) : null;
                WriteOne(scope, profile, f, SummaryValues.Final(f.Calculated, entry.PreAbd, entry.Values), title, entry.Address.Length > 0 ? entry.Address : null);
            }
            // Notes such as the orphan-JC count repeat on every FDT, so they are split into lines
            // and de-duplicated before printing.
            foreach (var note in done.SelectMany(f => f.Note.Split('\n')).Where(n => n.Length > 0).Distinct())
            {
                scope.Write(L.T("NOTE: ", "CATATAN: ") + note);
            }
            // FDTs whose layout is missing are only reported, because creating sheets is left to
            // KJTSUMMARY.
            foreach (var f in fdts.Where(f => !f.LayoutExists))
            {
                scope.Write(L.T($"FDT {f.Num} has no sheet \"{f.Layout}\" yet - KJTSUMMARY makes it.", $"FDT {f.Num} belum punya sheet \"{f.Layout}\" - KJTSUMMARY yang membuatnya."));
            }
        });

        /// <summary>The master selection (drawing or KOP block) or, lost with an exported-and-reopened
        /// drawing, the MASTER area saved in it (by KJTNAVAREA or the ZALMEREL NAVIGATOR) - asked once.</summary>
        private static List<ObjectId>? MasterSelection(CommandScope scope)
        {
            var ed = scope.Editor;
            var db = scope.Document.Database;
            // A pickfirst selection made before the command wins over any saved area.
            var implied = ed.SelectImplied();
            if (implied.Status == PromptStatus.OK) { return implied.Value.GetObjectIds().ToList(); }
            // The saved area is a point list; three or more points form a polygon, fewer stand for
            // the whole drawing, as the message below states.
            var saved = SiteStore.ReadArea(db);
            if (saved != null)
            {
                scope.Write(saved.Count >= 3
                    ? L.T("Counting the MASTER area saved in the drawing (KJTNAVAREA changes it).", "Menghitung area MASTER yang tersimpan di drawing (KJTNAVAREA untuk mengubahnya).")
                    : L.T("Counting the whole drawing, as chosen for the ZALMEREL NAVIGATOR (KJTNAVAREA changes it).", "Menghitung seluruh drawing, sesuai pilihan di ZALMEREL NAVIGATOR (KJTNAVAREA untuk mengubahnya)."));
            }
            else
            {
                // Asked only when the drawing has no saved area; the answer is used the same way
                // as a saved one.
                saved = NavigatorCommands.AskArea(scope,
                    L.T("\nMASTER area of the design summary - given once, saved in the drawing [Boundary/Draw polygon/Whole drawing] <Boundary>: ", "\nArea MASTER untuk design summary - cukup sekali, disimpan di drawing [Boundary/Draw polygon/Whole drawing] <Boundary>: "));
                scope.Write(L.T("Saved: the next KJTSUMMARY / Update design summary and the ZALMEREL NAVIGATOR use this area.", "Disimpan: KJTSUMMARY / Update design summary berikutnya dan ZALMEREL NAVIGATOR memakai area ini."));
            }
            // Fewer than three points give a null selection, the whole-drawing case; otherwise the
            // objects inside the polygon are returned.
            return saved.Count < 3 ? null : AreaInput.ObjectsIn(db, saved);
        }

        /// <summary>Asks for the KOP style (Enter keeps the current one).</summary>
        private static string? AskStyle(Editor ed, KopContext ctx)
        {
            // With a template sheet, Enter keeps its current style, shown after "Keep"; without
            // one, Enter gives the default style, so that style is shown instead.
            var keep = ctx.Template != null ? L.T("Keep", "Tetap") + (ctx.CurrentStyle.Length > 0 ? " " + ctx.CurrentStyle : "") : ctx.DefaultStyle;
            ed.WriteMessage(L.T("\nKOP styles: " + string.Join(", ", ctx.Styles), "\nStyle KOP: " + string.Join(", ", ctx.Styles)));
            while (true)
            {
                var s = ed.GetString(new PromptStringOptions(L.T("\nKOP style <" + keep + ">: ", "\nStyle KOP <" + keep + ">: ")) { AllowSpaces = true });
                CommandScope.Check(s.Status);
                // A cancelled prompt returns null, which SummaryScript treats as stopping the
                // command.
                if (s.Status != PromptStatus.OK) { return null; }
                var v = s.StringResult.Trim();
                // Enter returns "" (keep the template's style) when there is a template, else the
                // default style name.
                if (v.Length == 0) { return ctx.Template == null ? ctx.DefaultStyle : ""; }
                // The comparison is case-insensitive on the cleaned name, and the cleaned form is
                // returned; an unknown name prints a message and the prompt repeats.
                if (ctx.Styles.Contains(KopStyleNames.Clean(v), StringComparer.OrdinalIgnoreCase)) { return KopStyleNames.Clean(v); }
                ed.WriteMessage(L.T("\nNo KOP style \"" + v + "\".", "\nTidak ada style KOP \"" + v + "\"."));
            }
        }

        /// <summary>A keyword question with the given keywords and the default picked on Enter.</summary>
        private static string Keyword(Editor ed, string message, string keywords, string @default)
        {
            var opts = new PromptKeywordOptions(message, keywords) { AllowNone = true };
            var r = ed.GetKeywords(opts);
            CommandScope.Check(r.Status);
            // Enter (status None) or an empty answer yields the default, e.g. "<Yes>" with Enter
            // returns "Yes".
            return r.Status == PromptStatus.OK && r.StringResult.Length > 0 ? r.StringResult : @default;
        }

        /// <summary>Shows the summary window: the rows to write with the KOP choice, or a KOP style
        /// action to start first.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static (List<SummaryWrite> Result, KopChoice? Kop, KopStyleAction Action, string ActionName) ShowWindow(List<SummaryFdt> fdts, string drawing, KopContext ctx)
        {
            // The window gets a callback that looks up an address from latitude and longitude
            // through the HPDB generator.
            var window = new SummaryWindow(fdts, drawing, ctx, (lat, lon) => JalteRo.Hpdb.HpdbHost.Generator.LookupAddress(lat, lon));
            // ShowModalWindow returns a nullable bool, so only an explicit true counts as OK.
            var ok = KAcad.ShowModalWindow(window) == true;
            // A KOP style action takes precedence over any rows, so the KOP is edited before
            // anything is written.
            if (ok && window.KopAction != KopStyleAction.None)
            {
                return (new List<SummaryWrite>(), null, window.KopAction, window.KopActionName);  // nothing written: the KOP is edited first
            }
            // A cancelled window, or one with no KOP choice, yields no rows and no action.
            return ok && window.Kop != null
                ? (window.Result, window.Kop, KopStyleAction.None, "")
                : (new List<SummaryWrite>(), null, KopStyleAction.None, "");
        }

        /// <summary>The FDT blocks with their calculated values, sheets, titles and notes.</summary>
        private static List<SummaryFdt> Collect(CommandScope scope, List<ObjectId>? selection, out string drawing, out ToolProfile profile, out KopContext ctx, string? selectKop = null)
        {
            var doc = scope.Document;
            var db = doc.Database;
            // A DS-mode export read supplies the drawing name, the profile, the model entities,
            // the raw data and the ID scheme used below.
            var run = ExportService.Read(doc, ExportMode.DS, selection: selection);
            drawing = run.DrawingName;
            profile = run.Profile;
            var p = profile;
            var model = run.Model;
            var preset = Presets.Load(p.KmlPreset);
            // MTI drawings use their own layout names and titles, and their old sheets must be
            // renamed before the layouts are looked up.
            var mti = run.Scheme == IdScheme.Mti;
            // Old sheets of an MTI drawing are renamed first.
            if (mti)
            {
                // Each FDT entity with a number is passed as its number and text; every rename
                // message returned is printed.
                foreach (var renamed in FdtLayouts.RenameOldSheets(db, p, model.Entities
                    .Where(e => e.Type == "FDT" && e.FdtNum != null)
                    .Select(e => (e.FdtNum!.Value, e.Text)).ToList()))
                {
                    scope.Write(renamed);
                }
            }
            // The JC blocks come from a subfeeder read of the drawing.
            var jcs = DwgReader.Read(db, p, selection, ExportMode.SF).Jcs;
            var cables = model.Entities.Where(e => e.Type == "CABLE").ToList();
            var closures = new Dictionary<int, List<ClosureInfo>>();
            var orphanJcs = 0;
            // Each JC is matched to the nearest cable within BlockOnPathTolerance, once in the raw
            // cables (for the layer) and once in the model CABLE entities (for the FDT number).
            // With tolerance 1, a JC 0.4 from a cable of FDT 2 and 0.8 from one of FDT 3 becomes a
            // closure of FDT 2.
            foreach (var jc in jcs)
            {
                var cable = run.Data.Cables
                    .Select(c => (c, d: DistanceTo(jc.Point, c.Vertices)))
                    .Where(x => x.d <= p.BlockOnPathTolerance)
                    .OrderBy(x => x.d).Select(x => x.c).FirstOrDefault();
                var ent = cables
                    .Select(c => (c, d: DistanceTo(jc.Point, c.Vertices)))
                    .Where(x => x.d <= p.BlockOnPathTolerance)
                    .OrderBy(x => x.d).Select(x => x.c).FirstOrDefault();
                // No model cable within tolerance, or one without an FDT number, makes the JC an
                // orphan; orphans are counted for the notes.
                if (ent?.FdtNum is not int num) { orphanJcs++; continue; }
                if (!closures.TryGetValue(num, out var list)) { closures[num] = list = new List<ClosureInfo>(); }
                // The core count comes from the raw cable's layer, or from the model cable's layer
                // when no raw cable was within tolerance.
                list.Add(new ClosureInfo(jc.Point, DesignSummary.CoresOf(cable?.Layer ?? ent.Layer)));
            }
            // Geodesic length when the cable has at least two WGS84 vertices, else planar length
            // of the drawing vertices.
            double Length(ExportEntity c) => c.VerticesWgs84.Count > 1 ? Geodesy.PathLength(c.VerticesWgs84) : Planar.Length(c.Vertices);
            var preAbd = SiteStore.PreAbdValuesOf(db, doc.Name);
            // Navigator quantities are only built when PRE ABD is switched on for this drawing;
            // otherwise no navigator rows exist.
            var quantities = preAbd.On ? Quantities.From(model, preset, Length) : null;
            var matchedTexts = model.Entities.Count(e => e.Type == "HOMEPASS_TEXT");
            // HOMEPASS texts in the raw data that did not become HOMEPASS_TEXT model entities lie
            // outside every FAT AREA; a positive difference produces a note.
            var unmatchedAbove = run.Data.HomepassTexts.Count - matchedTexts;

            var result = new List<SummaryFdt>();
            string? first = null;
            // One open-close transaction serves every layout lookup in the loop.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            foreach (var fdt in model.Entities.Where(e => e.Type == "FDT" && e.FdtNum != null)
                .GroupBy(e => e.FdtNum!.Value).Select(g => g.First()).OrderBy(e => e.FdtNum))
            {
                var num = fdt.FdtNum!.Value;
                var fats = model.Entities.Count(e => e.Type == "FAT" && e.FdtNum == num);
                // The capacity follows the FAT count; a PRE ABD type typed in the navigator can
                // replace it, which the notes then report.
                var capacity = preset.CapacityFor(fats);
                var type = preAbd.FdtType(num, capacity);
                // FDTs without closures get an empty list rather than a missing entry.
                var calculated = DesignSummary.Compute(model, num, preset, Length, type,
                    closures.GetValueOrDefault(num) ?? new List<ClosureInfo>());
                var navigator = new Dictionary<string, string>();
                var rows = quantities?.SummaryCableRows(num, preAbd);
                if (rows != null)
                {
                    foreach (var (key, value) in rows)
                    {
                        // A navigator value is kept only when it rounds to a different whole
                        // number. Navigator 120.4 against calculated 119.6 both round to 120 and
                        // is dropped; 125 against 119.6 is kept, formatted.
                        if (Math.Round(value) != Math.Round(calculated[key])) { navigator[key] = DesignSummary.Format(value); }
                    }
                }
                var layout = SummaryLayout.LayoutName(p, num, mti);
                var space = SummaryLayout.Space(tr, db, layout);
                // The template is FDT 1's sheet when it exists, else the lowest-numbered existing
                // sheet, because the loop runs in number order and num == 1 overrides an earlier
                // pick.
                if (space != null && (first == null || num == 1)) { first = layout; }
                var hasTable = space != null && SummaryLayout.HasTable(tr, space.Value, p);
                // An existing sheet supplies the title and address already written on it; a
                // missing sheet gives (null, null).
                var entry = space == null ? (null, null) : SummaryLayout.ReadTitle(tr, space.Value, p);
                var notes = new List<string>();
                // The design-copy and unmatched-text notes describe the whole drawing, so every
                // FDT carries the same text.
                if (DesignCopies.Detect(run.Data.Fats) is var copies && copies != null) { notes.Add(DesignCopies.Message(copies.Value, "FAT IDs")); }
                if (unmatchedAbove > 0) { notes.Add(L.T($"{unmatchedAbove} HOMEPASS text(s) in the drawing are not inside any FAT AREA and are not counted (KJTCHECK lists them).", $"{unmatchedAbove} teks HOMEPASS di drawing tidak berada di FAT AREA mana pun dan tidak dihitung (KJTCHECK menampilkannya).")); }
                if (orphanJcs > 0) { notes.Add(L.T($"{orphanJcs} JC block(s) are not on a cable of any FDT - not counted as closures.", $"{orphanJcs} blok JC tidak berada di kabel FDT mana pun - tidak dihitung sebagai closure.")); }
                if (navigator.Count > 0) { notes.Add(L.T("FO CABLE: the PRE ABD values typed in the ZALMEREL NAVIGATOR are filled in (change them there).", "FO CABLE: nilai PRE ABD yang diketik di ZALMEREL NAVIGATOR sudah diisikan (ubah di sana).")); }
                if (type != capacity) { notes.Add(L.T($"FDT TYPE {type}: the PRE ABD type typed in the ZALMEREL NAVIGATOR ({fats} FAT would give {capacity}).", $"FDT TYPE {type}: tipe PRE ABD yang diketik di ZALMEREL NAVIGATOR ({fats} FAT akan memberi {capacity}).")); }
                // The FDT's box spans all vertices and points of the entities with its number;
                // with none, Box stays null and the FDT is left out of the view-offset and zoom
                // steps.
                var box = model.Entities.Where(e => e.FdtNum == num)
                    .SelectMany(e => e.Point is XY pt ? e.Vertices.Append(pt) : e.Vertices).ToList();
                // With no title on the sheet, the file name without extension in upper case is
                // used.
                result.Add(new SummaryFdt
                {
                    Num = num, FdtId = fdt.Text, Layout = layout, LayoutExists = space != null, HasTable = hasTable,
                    Calculated = calculated,
                    Title = entry.Item1 ?? Path.GetFileNameWithoutExtension(doc.Name).ToUpperInvariant(),
                    Address = entry.Item2 ?? "",
                    Location = fdt.LonLat is LonLat c ? (c.Lat, c.Lon) : null,
                    Note = string.Join("\n", notes),
                    Box = box.Count > 0 ? (box.Min(q => q.X), box.Min(q => q.Y), box.Max(q => q.X), box.Max(q => q.Y)) : null,
                    FdtPoint = fdt.Point,
                    Mti = mti,
                    PreAbdOn = preAbd.On,
                    NavigatorCable = navigator,
                });
            }
            // The context is built only after the loop, because it needs the chosen template and
            // every FDT's box.
            ctx = Context(db, p, first, doc.Name, result, selectKop);
            foreach (var f in result.Where(f => !f.LayoutExists))
            {
                // The note for a missing layout depends on whether a template exists to copy from
                // or a KOP style must create the first sheet.
                f.Note = (f.Note.Length > 0 ? f.Note + "\n" : "") + (ctx.Template != null
                    ? L.T($"There is no layout \"{f.Layout}\" yet - it will be made as a copy of \"{ctx.Template}\".", $"Belum ada layout \"{f.Layout}\" - akan dibuat sebagai salinan \"{ctx.Template}\".")
                    : L.T($"There is no FDT sheet yet - \"{f.Layout}\" will be made from the KOP style you choose.", $"Belum ada sheet FDT - \"{f.Layout}\" akan dibuat dari style KOP yang dipilih."));
            }
            // An empty result ends the command in every caller, which return on zero FDTs.
            if (result.Count == 0) { scope.Write(L.T("No FDT block in the drawing - the summary is per FDT.", "Tidak ada blok FDT di drawing - summary dibuat per FDT.")); }
            return result;
        }

        /// <summary>The KOP of the template layout - its style and banner - with the KOP styles and the
        /// offsets and boxes of the ANNOTATION copy.</summary>
        private static KopContext Context(Database db, ToolProfile p, string? template, string file, List<SummaryFdt> fdts, string? selectKop)
        {
            var style = "";
            var asBuilt = false;
            bool hasKop = false;
            var offsets = new Dictionary<int, (double, double)>();
            // A full-drawing read (no selection) is needed so that annotation copies outside the
            // selection are found.
            var drawing = DwgReader.Read(db, p, null);
            // own: where an FDT ID shows on two blocks (the master and its copy), how far the copy's
            // FDT block sits from the master's.
            var own = new Dictionary<int, (double, double)>();
            // Only an FDT ID shown on exactly two blocks counts as a master and a copy.
            foreach (var f in fdts)
            {
                var matches = drawing.Fdts.Where(x => x.ShownId.Trim() == f.FdtId.Trim()).ToList();
                // The copy is the block farther from this FDT's point. Master at (100,50) and copy
                // at (600,50) give an offset of (500,0); blocks within 1 unit of each other are
                // treated as the same place.
                if (matches.Count == 2 && f.FdtPoint is XY b)
                {
                    var block = matches.OrderByDescending(x => Planar.Distance(x.Point, b)).First();
                    if (Planar.Distance(block.Point, b) > 1) { own[f.Num] = (block.Point.X - b.X, block.Point.Y - b.Y); }
                }
            }
            Dictionary<int, (double, double, double, double)> boxes;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Annotation boxes are built in the same transaction, using the copy offsets found
                // above.
                boxes = AnnotationBoxes(tr, db, p, fdts, own);
                if (template != null && SummaryLayout.Space(tr, db, template) is ObjectId space)
                {
                    if (KopLayout.FindKop(tr, space, p) is BlockReference kop)
                    {
                        hasKop = true;
                        // The style comes from the KOP block's name and the as-built flag from its
                        // drawing field; both stay at their defaults when the template has no KOP.
                        style = KopStyleNames.StyleOf(KopLayout.BlockName(tr, kop));
                        asBuilt = Kop.IsAsBuilt(KopLayout.DrawingField(tr, kop));
                    }
                    var boxed = fdts.Where(f => f.Box.HasValue).ToList();
                    if (KopLayout.MainViewport(tr, space, OpenMode.ForRead) is Viewport vp && boxed.Count > 0)
                    {
                        // The template's view shows the master, the FDTs' own copies or the whole design
                        // copy: the offset that brings the boxes nearest to the view's centre is kept.
                        var center = KopLayout.ViewCenterWorld(vp);
                        (double, double)? whole = DesignCopies.Detect(drawing.Fats) is { } copy ? (copy.Item2.X, copy.Item2.Y) : null;
                        (double, double) Offset(SummaryFdt f, string kind) => kind switch
                        {
                            "own" => own.TryGetValue(f.Num, out var o) ? o : whole ?? (0, 0),
                            "whole+" => whole ?? (0, 0),
                            "whole-" => whole is { } w ? (-w.Item1, -w.Item2) : (0, 0),
                            _ => (0, 0),
                        };
                        // The candidates are the master itself, the per-FDT copy offsets, and the
                        // whole-design copy offset in both directions.
                        var kinds = new List<string> { "master" };
                        if (own.Count > 0) { kinds.Add("own"); }
                        if (whole.HasValue) { kinds.AddRange(new[] { "whole+", "whole-" }); }
                        // Each candidate is scored by the smallest distance from any shifted FDT
                        // box centre to the view centre. With the view centre at (600,50), a box
                        // centre at (100,50) and an own offset of (500,0), master scores 500 and
                        // own scores 0, so own wins.
                        var best = kinds.MinBy(kind => boxed.Min(f =>
                        {
                            var fb = f.Box!.Value;
                            var (dx, dy) = Offset(f, kind);
                            return Math.Sqrt(Math.Pow((fb.Item1 + fb.Item3) / 2 + dx - center.X, 2) + Math.Pow((fb.Item2 + fb.Item4) / 2 + dy - center.Y, 2));
                        }));
                        // best cannot be null because "master" is always a candidate; without a
                        // template, viewport or box, offsets stay empty and later lookups fall
                        // back to (0,0).
                        foreach (var f in fdts) { offsets[f.Num] = Offset(f, best!); }
                    }
                }
            }
            // An empty style is passed on as null, meaning no current style to match.
            var current = style.Length > 0 ? style : null;
            var placement = KopStyleCommands.Match(db, current);
            var saved = SheetTextStore.Read(db);
            // The KOP list is only built with the UI, while ReloadKops repeats the placement match
            // each time it is called, so it reflects changes made while the window is open.
            // DefaultStyle is the profile's style when set, else BLANK.
            return new KopContext
            {
                Template = template,
                Area = SheetTextStore.Area(db, file),
                // The banner switch follows the template sheet's KOP, else the value saved in the drawing.
                AsBuilt = hasKop ? asBuilt : saved.AsBuilt ?? false,
                Date = saved.Date,
                CurrentStyle = style,
                CurrentOnPc = placement.Item1,
                CurrentNewer = placement.Item2,
                Styles = StyleNames(),
                Kops = PluginEntry.HasUi ? KopStyleCommands.Items(db, current, placement.Item1) : new List<KopItem>(),
                ReloadKops = () => KopStyleCommands.Items(db, current, KopStyleCommands.Match(db, current).Item1),
                RenameKop = KopStyleCommands.RenameFor(db),
                DeleteKop = KopStyleCommands.DeleteFor(),
                SaveKopToMine = KopStyleCommands.SaveToMineFor(db),
                EditorAllowed = PluginEntry.HasUi && KopStyleEditor.Allowed(),
                SelectKop = selectKop,
                DefaultStyle = p.KopStyle.Trim().Length > 0 ? KopStyleNames.Clean(p.KopStyle) : "BLANK",
                HasKop = hasKop,
                ViewOffsets = offsets,
                AnnotationBoxes = boxes,
            };
        }

        /// <summary>Each FDT's box in the annotation copy - its copy outline, else its model box moved
        /// by the FDT block's copy offset - grown by the FAT/FDT info blocks near it.</summary>
        private static Dictionary<int, (double, double, double, double)> AnnotationBoxes(AcadDb.Transaction tr, Database db, ToolProfile p, List<SummaryFdt> fdts, Dictionary<int, (double, double)> own)
        {
            var boxes = new Dictionary<int, (double, double, double, double)>();
            // A drawn copy outline, keyed by FDT number, takes precedence over the shifted model
            // box.
            var outlines = AnnotateCommands.CopyOutlineBoxes(tr, db);
            foreach (var f in fdts)
            {
                if (outlines.TryGetValue(f.Num, out var o)) { boxes[f.Num] = o; continue; }
                // Without an outline, the model box is moved by the FDT block's copy offset; an
                // FDT with neither gets no annotation box.
                if (own.TryGetValue(f.Num, out var off) && f.Box is { } mb)
                {
                    boxes[f.Num] = (mb.Item1 + off.Item1, mb.Item2 + off.Item2, mb.Item3 + off.Item1, mb.Item4 + off.Item2);
                }
            }
            // With no boxes there is nothing to grow, so model space is not scanned.
            if (boxes.Count == 0) { return boxes; }
            // The info blocks beside a copy grow the box of the nearest FDT within reach.
            var blockExtents = new List<Extents3d>();
            // The DXF name is checked before opening, so only block references are opened; only
            // the FAT and FDT info blocks, compared case-insensitively by effective name, are
            // kept.
            foreach (var id in JalteRo.Cad.CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
            {
                if (id.ObjectClass.DxfName != "INSERT") { continue; }
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference b) { continue; }
                var name = JalteRo.Cad.CadUtil.EffectiveName(tr, b);
                if (!name.Equals(p.FatInfoBlock, StringComparison.OrdinalIgnoreCase) &&
                    !name.Equals(p.FdtInfoBlock, StringComparison.OrdinalIgnoreCase)) { continue; }
                if (KopLayout.Extents(b) is Extents3d e) { blockExtents.Add(e); }
            }
            // Blocks up to AnnotationInfoDistance + 100 from a box still count as near it.
            var reach = p.AnnotationInfoDistance + 100.0;
            // Growth goes into a copy, so distances are always measured against the original boxes
            // and the result does not depend on block order.
            var grown = boxes.ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (var b in blockExtents)
            {
                var cx = (b.MinPoint.X + b.MaxPoint.X) / 2; var cy = (b.MinPoint.Y + b.MaxPoint.Y) / 2;
                // Distance from the block centre to the box, zero inside it. Box (0,0,10,10) and
                // centre (13,14) give 3 and 4, so 5.
                double DistanceOf((double, double, double, double) o) =>
                    Math.Sqrt(Math.Pow(Math.Max(0, Math.Max(o.Item1 - cx, cx - o.Item3)), 2) + Math.Pow(Math.Max(0, Math.Max(o.Item2 - cy, cy - o.Item4)), 2));
                // The block joins only the single nearest box; on a tie MinBy takes the first.
                var near = boxes.MinBy(kv => DistanceOf(kv.Value));
                if (DistanceOf(near.Value) > reach) { continue; }
                var (l, bo, r, t) = grown[near.Key];
                grown[near.Key] = (Math.Min(l, b.MinPoint.X), Math.Min(bo, b.MinPoint.Y),
                    Math.Max(r, b.MaxPoint.X), Math.Max(t, b.MaxPoint.Y));
            }
            return grown;
        }

        /// <summary>Distance from a point to a polyline or a bare point (the FDT or the JC).</summary>
        private static double DistanceTo(XY p, IReadOnlyList<XY> v)
        {
            var best = double.PositiveInfinity;
            // The loop finds the nearest segment; a single vertex falls back to point distance,
            // and no vertices give infinity, which never passes a tolerance check.
            for (var i = 0; i + 1 < v.Count; i++) { best = Math.Min(best, Planar.DistanceToSegment(p, v[i], v[i + 1])); }
            return v.Count == 1 ? Planar.Distance(p, v[0]) : best;
        }

        /// <summary>The names of the KOP styles - BLANK when they cannot be read.</summary>
        private static List<string> StyleNames()
        {
            // Any failure to read the styles leaves BLANK as the only choice.
            try { return KopStyles.All().Select(s => s.Name).ToList(); }
            catch (System.Exception) { return new List<string> { "BLANK" }; }
        }

        /// <summary>Builds the selected sheets (copies of the template before the first writing) and
        /// writes them.</summary>
        private static void WriteAll(CommandScope scope, ToolProfile p, List<SummaryFdt> fdts, KopContext ctx, List<SummaryWrite> writes, KopChoice kop)
        {
            var db = scope.Document.Database;
            // The audit runs before any layout is created or written.
            RepairDrawing(scope);
            // Area, date and as-built flag are saved in the drawing, where Context and the SF
            // sheets read them back on later runs.
            SheetTextStore.Write(db, kop.Area, kop.Date, kop.AsBuilt);
            // Layout names are compared case-insensitively, like the layout lookups.
            var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var template = ctx.Template;
            var drawingKop = false;
            // With no template, the first write whose layout is missing gets a sheet built from
            // the chosen KOP style, and that sheet becomes the template for the others.
            if (kop.MakeLayouts && template == null && writes.FirstOrDefault(w => !w.Fdt.LayoutExists && !made.Contains(w.Fdt.Layout)) is SummaryWrite firstWrite)
            {
                // An empty style (Keep, with nothing to keep) falls back to the default style.
                var style = kop.Style.Length > 0 ? kop.Style : ctx.DefaultStyle;
                var note = KopStyles.CreateSheet(db, firstWrite.Fdt.Layout, style, p, firstWrite.Title ?? firstWrite.Fdt.Title, firstWrite.Address ?? "");
                made.Add(firstWrite.Fdt.Layout);
                template = firstWrite.Fdt.Layout;
                // drawingKop marks that the style is already in the new sheet, so the Apply step
                // below is skipped.
                drawingKop = true;
                scope.Write(L.T($"Layout \"{firstWrite.Fdt.Layout}\" made from KOP style {KopStyleNames.Clean(style)}", $"Layout \"{firstWrite.Fdt.Layout}\" dibuat dari style KOP {KopStyleNames.Clean(style)}") + (note.Length > 0 ? " - " + note : "."));
            }
            // Every other missing layout is copied from the template; layouts that already exist
            // are left as they are.
            if (kop.MakeLayouts && template != null)
            {
                foreach (var w in writes.Where(w => !w.Fdt.LayoutExists && !made.Contains(w.Fdt.Layout)))
                {
                    KopLayout.CopyLayout(template, w.Fdt.Layout);
                    made.Add(w.Fdt.Layout);
                    scope.Write(L.T($"Layout \"{w.Fdt.Layout}\" made (copy of \"{template}\").", $"Layout \"{w.Fdt.Layout}\" dibuat (salinan \"{template}\")."));
                }
            }
            // Apply covers every FDT sheet that exists or was just made, including FDTs not being
            // written in this run.
            if (kop.MakeLayouts && kop.Style.Length > 0 && !drawingKop)
            {
                scope.Write(KopStyles.Apply(db, kop.Style, fdts.Where(f => f.LayoutExists || made.Contains(f.Layout)).Select(f => f.Layout).ToList(), p));
            }
            // Each FDT number maps to its formatted coordinate, or "-" when it has no location;
            // the whole map goes to every KOP.
            var coordinates = fdts.GroupBy(f => f.Num).ToDictionary(g => g.Key, g => g.First().Location is var c && c != null ? Kop.Coordinate(c.Value.Item1, c.Value.Item2) : "-");
            var site = SiteStore.Read(db);
            var navigatorFields = site != null ? Kop.SiteFields(site) : null;
            // Pages are numbered over all FDTs in number order, not just the selected ones: FDTs
            // 1, 2 and 5 make FDT 5 page 3 of 3.
            var order = fdts.OrderBy(f => f.Num).Select(f => f.Num).ToList();
            foreach (var w in writes)
            {
                // When layouts are not made, an FDT without a sheet is skipped with a message.
                if (!(w.Fdt.LayoutExists || made.Contains(w.Fdt.Layout))) { scope.Write(L.T($"FDT {w.Fdt.Num}: no layout \"{w.Fdt.Layout}\" - skipped.", $"FDT {w.Fdt.Num}: tidak ada layout \"{w.Fdt.Layout}\" - dilewati.")); continue; }
                WriteOne(scope, p, w.Fdt, w.Values, w.Title, string.IsNullOrWhiteSpace(w.Address) ? null : w.Address);
                if (kop.MakeLayouts)
                {
                    // KOP filling and zoom use their own transaction, after WriteOne has committed
                    // the values.
                    using var tr = db.TransactionManager.StartTransaction();
                    var space = SummaryLayout.Space(tr, db, w.Fdt.Layout)!.Value;
                    var done = new List<string>();
                    if (KopLayout.FindKop(tr, space, p) is BlockReference k) { KopLayout.FillKop(tr, db, space, k, Kop.Page(order.IndexOf(w.Fdt.Num) + 1, order.Count), kop.Date, kop.AsBuilt, coordinates, navigatorFields); done.Add(L.T("KOP filled", "KOP diisi")); }
                    else { done.Add(L.T("no KOP block (" + p.KopBlock + ") on it", "tidak ada blok KOP (" + p.KopBlock + ") di sana")); }
                    // The zoom goes to the ANNOTATION copy when chosen and a box exists; otherwise
                    // only newly made sheets are zoomed to the FDT's model box.
                    if (kop.ZoomToCopy && ctx.AnnotationBoxes.TryGetValue(w.Fdt.Num, out var aBox) && KopLayout.MainViewport(tr, space, AcadDb.OpenMode.ForWrite) is Viewport avp)
                    {
                        var zoom = KopLayout.ZoomTo(avp, aBox.Item1, aBox.Item2, aBox.Item3, aBox.Item4);
                        done.Add(L.T($"viewport zoomed to its ANNOTATION copy at 1:{zoom}", $"viewport di-zoom ke salinan ANNOTATION-nya pada 1:{zoom}"));
                    }
                    else if (made.Contains(w.Fdt.Layout) && w.Fdt.Box is { } fb && KopLayout.MainViewport(tr, space, AcadDb.OpenMode.ForWrite) is Viewport vp)
                    {
                        // The view offset picked in Context moves the model box onto what the
                        // template's view shows; a missing entry gives (0,0).
                        var (ox, oy) = ctx.ViewOffsets.GetValueOrDefault(w.Fdt.Num);
                        var zoom = KopLayout.ZoomTo(vp, fb.Item1 + ox, fb.Item2 + oy, fb.Item3 + ox, fb.Item4 + oy);
                        done.Add(L.T($"viewport zoomed to the FDT at 1:{zoom}", $"viewport di-zoom ke FDT pada 1:{zoom}"));
                    }
                    tr.Commit();
                    scope.Write($"FDT {w.Fdt.Num}: {string.Join(", ", done)}.");
                }
            }
        }

        /// <summary>Checks the drawing for damage and repairs it before sheets are written into
        /// it - a damaged drawing can take AutoCAD down while the sheets are written.</summary>
        private static void RepairDrawing(CommandScope scope)
        {
            scope.Write(L.T("Checking the drawing for damage first (AUDIT, fix = Yes) - a damaged drawing can close AutoCAD while sheets are made.",
                "Memeriksa kerusakan drawing dulu (AUDIT, perbaiki = Yes) - drawing yang rusak bisa menutup AutoCAD saat sheet dibuat."));
            // AUDIT with the Yes answer runs inside this command; if it throws, the message
            // suggests a manual AUDIT and the writing continues.
            try { scope.Editor.Command("_.AUDIT", "_Y"); }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                scope.Write(L.T("AUDIT could not run (" + ex.Message + ") - if AutoCAD closes, run AUDIT (Yes) yourself first.",
                    "AUDIT tidak bisa dijalankan (" + ex.Message + ") - kalau AutoCAD tertutup, jalankan AUDIT (Yes) sendiri dulu."));
            }
        }

        /// <summary>
        /// Draws the summary table when a sheet has none, then writes the values into it.
        /// </summary>
        private static void WriteOne(CommandScope scope, ToolProfile p, SummaryFdt f, Dictionary<string, string> values, string? title, string? address)
        {
            var db = scope.Document.Database;
            Point3d? origin = null;
            // A read-only first pass decides whether a table must be drawn: only for an existing
            // sheet without one, placed at the KOP's insertion point, or at the origin when there
            // is no KOP.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                if (SummaryLayout.Space(tr, db, f.Layout) is { } space && !SummaryLayout.HasTable(tr, space, p))
                {
                    var kop = KopLayout.FindKop(tr, space, p);
                    origin = kop != null ? Point3d.Origin.TransformBy(kop.BlockTransform) : Point3d.Origin;
                }
            }
            using var tr2 = db.TransactionManager.StartTransaction();
            // A missing layout ends the method silently; callers filter for existing layouts
            // first.
            if (SummaryLayout.Space(tr2, db, f.Layout) is not { } space2) { return; }
            // A new table takes the given title and address, falling back to the FDT's own.
            if (origin != null) { SummaryLayout.DrawTemplate(tr2, db, space2, origin.Value, p, title ?? f.Title, address ?? f.Address); }
            var done = SummaryLayout.Write(tr2, space2, p, values, title, address);
            // Standardize runs in both cases, but the style change is reported only for sheets
            // that already had a table.
            var styled = SummaryLayout.Standardize(tr2, space2, p) && origin == null;
            tr2.Commit();
            scope.Write(L.T($"FDT {f.Num}: DESIGN SUMMARY on layout {f.Layout} {(origin != null ? "drawn" : "updated")}",
                    $"FDT {f.Num}: DESIGN SUMMARY di layout {f.Layout} {(origin != null ? "digambar" : "diperbarui")}")
                + (styled ? L.T(", text style set to the standard", ", text style diganti ke standar") : "")
                + (done.Count > 0 ? L.T(" - rows not found: " + string.Join(", ", done) + ".", " - baris tidak ditemukan: " + string.Join(", ", done) + ".") : "."));
        }

        // ---------------------------------------------------------------------
        // SF SUMMARY - no FAT in the drawing: subfeeder map sheets along the route, a KEYMAP and
        // one SF DESIGN SUMMARY for the whole route.
        // ---------------------------------------------------------------------

        private static bool IsSf(CommandScope scope, List<ObjectId>? selection)
        {
            // The profile chosen for this command decides how the drawing is read for the SF
            // check.
            var db = scope.Document.Database;
            var dwg = DwgReader.Read(db, JalteRo.Profiles.ProfileStore.ForCommand(db), selection);
            // SF means no FAT and at least one cable; an empty selection is not SF and goes down
            // the FDT path.
            return dwg.Fats.Count == 0 && dwg.Cables.Count > 0;
        }

        private static void SfSheetsRun(CommandScope scope, List<ObjectId>? selection, bool valuesOnly)
        {
            var doc = scope.Document;
            var db = doc.Database;
            scope.Write(L.T("No FAT in the selection - SUBFEEDER (SF) sheets: map sheets along the route, a KEYMAP and one SF DESIGN SUMMARY.", "Tidak ada FAT di pilihan - sheet SUBFEEDER (SF): sheet peta sepanjang rute, KEYMAP dan satu DESIGN SUMMARY SF."));
            var run = ExportService.Read(doc, ExportMode.SF, selection: selection);
            var p = run.Profile;
            var model = run.Model;
            // When pole labels show a design copy inside the selection, nothing is written and the
            // audit does not run.
            var copies = DesignCopies.Detect(run.Data.Poles.Select(x => (x.Text, x.Point)));
            if (copies is var dup && dup != null)
            {
                scope.Write(DesignCopies.Message(dup.Value, "pole labels") +
                    L.T(" - the SF sheets are made from the MASTER only (select it, or set the MASTER area with KJTNAVAREA).", " - sheet SF dibuat dari MASTER saja (pilih MASTER, atau atur area MASTER dengan KJTNAVAREA)."));
                return;
            }
            RepairDrawing(scope);
            var preset = Presets.Load(p.KmlPreset);
            double Length(ExportEntity c) => c.VerticesWgs84.Count > 1 ? Geodesy.PathLength(c.VerticesWgs84) : Planar.Length(c.Vertices);
            var calculated = SfSummary.Compute(model, SfQuantities.From(model, preset, Length));
            var formatted = SfSummary.Format(calculated);
            // Only rows with a value above zero are printed.
            foreach (var r in SfSummary.Rows.Where(r => calculated[r.Key] > 0))
            {
                scope.Write($"  SF {r.Label.Trim(),-34} {formatted[r.Key],7} {r.Unit}");
            }
            // The profile's sheet pattern with {N} replaced by the number: "SF-{N}" gives "SF-3";
            // an empty pattern gives just "3".
            string Num(int n) => (p.SfSheetName.Trim().Length > 0 ? p.SfSheetName.Trim() : "{N}").Replace("{N}", n.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var keymap = p.SfKeymapSheet.Trim().Length > 0 ? p.SfKeymapSheet.Trim() : "KEYMAP";
            if (valuesOnly)
            {
                var existing = new List<string>();
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // Existing sheets are counted from 1 up to the first gap, stopping at 999.
                    for (var n = 1; n < 1000 && SummaryLayout.Space(tr, db, Num(n)) != null; n++) { existing.Add(Num(n)); }
                }
                // The KEYMAP is rewritten too when it exists; only values are written, with no KOP
                // filling or zoom.
                if (LayoutExists(db, keymap)) { existing.Add(keymap); }
                if (existing.Count == 0) { scope.Write(L.T("No SF sheet in the drawing yet - run KJTSUMMARY first (it makes the sheets).", "Belum ada sheet SF di drawing - jalankan KJTSUMMARY dulu (perintah itu membuat sheet-nya).")); return; }
                foreach (var layout in existing) { WriteSfSummary(scope, p, layout, formatted, null); }
                return;
            }
            // The copy offset is found by comparing the selection's cables with those of the whole
            // drawing; when none is found, the annotation copy is made and the search is repeated.
            var o = SfSheets.CopyOffset(run.Data.Cables, DwgReader.Read(db, p, null, ExportMode.SF).Cables, 0.05);
            if (o == null)
            {
                scope.Write(L.T("No SF annotation copy yet - it is made first (as KJTANNOTATE).", "Belum ada salinan anotasi SF - dibuat dulu (seperti KJTANNOTATE)."));
                AnnotateCommands.AnnotateSf(scope, selection);
                o = SfSheets.CopyOffset(run.Data.Cables, DwgReader.Read(db, p, null, ExportMode.SF).Cables, 0.05);
            }
            scope.Write(o != null
                ? L.T($"Annotation copy {o.Value.X:0.0}, {o.Value.Y:0.0} m from the MASTER.", $"Salinan anotasi {o.Value.X:0.0}, {o.Value.Y:0.0} m dari MASTER.")
                : L.T("No annotation copy - the sheets show the MASTER.", "Tidak ada salinan anotasi - sheet menampilkan MASTER."));
            // Without a copy the sheets show the MASTER, so the offset is zero.
            var offset = o ?? new XY(0, 0);
            var area = SheetTextStore.Area(db, doc.Name);
            // An empty area leaves just "SUBFEEDER".
            var title = ("SUBFEEDER " + area).Trim().ToUpperInvariant();
            // The template: sheet 1 or the KEYMAP, else the first layout with a KOP and a map viewport.
            string? template;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Sheet 1 is preferred, then the KEYMAP.
                template = new[] { Num(1), keymap }.FirstOrDefault(n => SummaryLayout.Space(tr, db, n) != null);
                if (template == null)
                {
                    // Otherwise layouts are tried in tab order for one with both a KOP and a main
                    // viewport.
                    foreach (var n in LayoutNames(tr, db))
                    {
                        var id = SummaryLayout.Space(tr, db, n);
                        if (id != null && KopLayout.FindKop(tr, id.Value, p) != null && KopLayout.MainViewport(tr, id.Value, AcadDb.OpenMode.ForRead) != null) { template = n; break; }
                    }
                }
            }
            var createdHere = new List<string>();
            if (template == null)
            {
                // No sheet to copy yet: sheet 1 is made from the profile's KOP style.
                var style = p.KopStyle.Trim().Length > 0 ? KopStyleNames.Clean(p.KopStyle) : "BLANK";
                // The new sheet is drawn with the SF summary rows, so it can serve as the template
                // for every other sheet.
                var note = KopStyles.CreateSheet(db, Num(1), style, p, title, "", SfSummary.Rows);
                template = Num(1);
                createdHere.Add(template);
                scope.Write(L.T($"Sheet \"{template}\" made from KOP style {style}", $"Sheet \"{template}\" dibuat dari style KOP {style}") + (note.Length > 0 ? " - " + note : "."));
            }
            // The map area of a sheet is the template's main viewport; the KEYMAP corner keeps the
            // summary table free.
            var scale = p.SfSheetScale > 0 ? p.SfSheetScale : 1000.0;
            double mapW;
            double mapH;
            double keyW;
            double keyH;
            using (var sizeTr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var tplSpace = SummaryLayout.Space(sizeTr, db, template)!.Value;
                if (KopLayout.MainViewport(sizeTr, tplSpace, AcadDb.OpenMode.ForRead) is not Viewport vp)
                {
                    scope.Write(L.T($"Sheet \"{template}\" has no map viewport - no SF sheets made.", $"Sheet \"{template}\" tidak punya viewport peta - sheet SF tidak dibuat."));
                    return;
                }
                mapW = vp.Width;
                mapH = vp.Height;
                var kop = KopLayout.FindKop(sizeTr, tplSpace, p);
                var tablePos = kop?.Position ?? Point3d.Origin;
                var (tableW, tableH) = SummaryLayout.TableSize;
                const double edge = 1.0;
                // The keymap corner reaches from the viewport's left or bottom edge to the table's
                // right or top plus one paper unit, clamped at zero. Table at x 10, width 80,
                // viewport centre 150, width 200: left edge 50, keyW = 10 + 80 + 1 − 50 = 41.
                keyW = Math.Max(0, tablePos.X + tableW + edge - (vp.CenterPoint.X - mapW / 2));
                keyH = Math.Max(0, tablePos.Y + tableH + edge - (vp.CenterPoint.Y - mapH / 2));
            }
            // Scale defaults to 1:1000 when the profile's is not positive; scaleM turns paper
            // sizes into the ground sizes reported in metres, so a 400-wide viewport covers 400 at
            // 1:1000 and 800 at 1:2000.
            var scaleM = scale / 1000.0;
            // FDT points carry their parsed numbers so route points can be placed.
            var entities = model.Entities.Where(e => e.Type == "FDT" && e.Point != null)
                .Select(e => (e.Point!.Value, FdtId: JalteRo.Core.Ids.IdParser.ParseFdtNumber(e.Text, run.Scheme))).ToList();
            // Each JC carries the core count derived from its capacity value.
            var jcs = run.Data.Jcs.Select(j => (j.Point, JalteRo.Core.Annotation.SfAnnotation.Cores(JalteRo.Core.Export.SfAssembler.JcCapacity(j.Value)))).ToList();
            // Route points are shifted onto the annotation copy before tiling, so the tiles cover
            // the copy and not the MASTER.
            var tiles = SfSheets.Tiles(
                SfSheets.RoutePoints(run.Data.Cables, entities, jcs, 5)
                    .Select(v => new XY(v.X + offset.X, v.Y + offset.Y)).ToList(),
                mapW * scaleM, mapH * scaleM, p.SfSheetMargin, keyW * scaleM, keyH * scaleM);
            if (tiles.Count == 0) { scope.Write(L.T("No cable in the selection - no SF sheets.", "Tidak ada kabel di pilihan - tidak ada sheet SF.")); return; }
            scope.Write(L.T($"{tiles.Count} map sheet(s) at 1:{scale:0} along the route ({mapW * scaleM:0} x {mapH * scaleM:0} m each).", $"{tiles.Count} sheet peta pada 1:{scale:0} sepanjang rute (masing-masing {mapW * scaleM:0} x {mapH * scaleM:0} m)."));
            // One sheet per tile, named in order, then the KEYMAP last.
            var names = Enumerable.Range(1, tiles.Count).Select(Num).Append(keymap).ToList();
            // Missing sheets are copied from the template; existing ones are reused.
            foreach (var n in names.Where(n => !LayoutExists(db, n)))
            {
                KopLayout.CopyLayout(template, n);
                createdHere.Add(n);
                scope.Write(L.T($"Sheet \"{n}\" made (copy of \"{template}\").", $"Sheet \"{n}\" dibuat (salinan \"{template}\")."));
            }
            // Numbered sheets beyond the tile count are reported and left in place, checking up to
            // 99 extras.
            for (var extra = tiles.Count + 1; extra < tiles.Count + 100 && LayoutExists(db, Num(extra)); extra++)
            {
                scope.Write(L.T($"Sheet \"{Num(extra)}\" is not needed any more ({tiles.Count} sheets now) - left as it is, delete it if it is old.", $"Sheet \"{Num(extra)}\" tidak diperlukan lagi (sekarang {tiles.Count} sheet) - dibiarkan, hapus kalau sudah lama."));
            }
            // The sheet frames for the tiles are drawn in the drawing.
            AnnotateCommands.DrawSfSheetFrames(db, p, tiles);
            var saved = SheetTextStore.Read(db);
            // The saved date wins when it is non-empty, else today.
            var date = saved.Date is { Length: > 0 } d ? d : Kop.Date(DateTime.Today);
            // Coordinates are keyed by parsed FDT number, using the first FDT entity of each
            // number.
            var coordinates = model.Entities
                .Where(e => e.Type == "FDT" && e.LonLat != null)
                .GroupBy(e => JalteRo.Core.Ids.IdParser.ParseFdtNumber(e.Text, run.Scheme))
                .ToDictionary(g => g.Key, g => Kop.Coordinate(g.First().LonLat!.Value.Lat, g.First().LonLat!.Value.Lon));
            var site = SiteStore.Read(db);
            var navigatorFields = site != null ? Kop.SiteFields(site) : null;
            // The combined extent of all tiles is what the KEYMAP zooms to.
            var minX = tiles.Min(t => t.X);
            var minY = tiles.Min(t => t.Y);
            var maxX = tiles.Max(t => t.Right);
            var maxY = tiles.Max(t => t.Top);
            for (var i = 0; i < names.Count; i++)
            {
                var name = names[i];
                // Every sheet, the KEYMAP included, carries the same SF summary table.
                WriteSfSummary(scope, p, name, formatted, null);
                using var tr = db.TransactionManager.StartTransaction();
                var space = SummaryLayout.Space(tr, db, name)!.Value;
                var lines = new List<string>();
                if (KopLayout.MainViewport(tr, space, AcadDb.OpenMode.ForWrite) is Viewport vp)
                {
                    // Tile sheets are centred on their tile at the fixed scale; the KEYMAP zooms
                    // to the whole route.
                    if (i < tiles.Count)
                    {
                        KopLayout.CenterAt(vp, tiles[i].Center.X, tiles[i].Center.Y, scale);
                        lines.Add(L.T($"map sheet {i + 1} at 1:{scale:0}", $"sheet peta {i + 1} pada 1:{scale:0}"));
                    }
                    else
                    {
                        var zoom = KopLayout.ZoomTo(vp, minX, minY, maxX, maxY);
                        lines.Add(L.T($"whole route at 1:{zoom}", $"seluruh rute pada 1:{zoom}"));
                    }
                }
                if (KopLayout.FindKop(tr, space, p) is BlockReference kop)
                {
                    // The KEYMAP counts as the last page, so with 3 tiles it is page 4 of 4.
                    KopLayout.FillKop(tr, db, space, kop, Kop.Page(i + 1, names.Count), date, saved.AsBuilt ?? false, coordinates, navigatorFields);
                    lines.Add(L.T("KOP filled", "KOP diisi"));
                }
                tr.Commit();
                scope.Write(name + ": " + string.Join(", ", lines) + ".");
            }
        }

        /// <summary>WriteOne for an SF sheet (the SF rows).</summary>
        private static void WriteSfSummary(CommandScope scope, ToolProfile p, string layout, Dictionary<string, string> values, string? title)
        {
            var db = scope.Document.Database;
            Point3d? origin = null;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Same two-pass pattern as WriteOne with the SF rows: a table is drawn only when
                // the sheet has none, at the KOP's insertion point or the origin.
                if (SummaryLayout.Space(tr, db, layout) is { } space && !SummaryLayout.HasTable(tr, space, p, SfSummary.Rows))
                {
                    var kop = KopLayout.FindKop(tr, space, p);
                    origin = kop != null ? Point3d.Origin.TransformBy(kop.BlockTransform) : Point3d.Origin;
                }
            }
            using var tr2 = db.TransactionManager.StartTransaction();
            if (SummaryLayout.Space(tr2, db, layout) is not { } space2) { return; }
            if (origin != null) { SummaryLayout.DrawTemplate(tr2, db, space2, origin.Value, p, title ?? "", "", SfSummary.Rows); }
            var done = SummaryLayout.Write(tr2, space2, p, values, title, null, SfSummary.Rows);
            // Standardize runs on every SF sheet, but its result is not reported.
            SummaryLayout.Standardize(tr2, space2, p);
            tr2.Commit();
            scope.Write(L.T(layout + ": SF DESIGN SUMMARY " + (origin != null ? "drawn" : "updated"), layout + ": DESIGN SUMMARY SF " + (origin != null ? "digambar" : "diperbarui")) + (done.Count > 0 ? L.T(" - rows not found: " + string.Join(", ", done) + ".", " - baris tidak ditemukan: " + string.Join(", ", done) + ".") : "."));
        }

        private static bool LayoutExists(Database db, string name)
        {
            // Each call opens its own short transaction, so it can be used between other
            // transactions.
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            return SummaryLayout.Space(tr, db, name) != null;
        }

        /// <summary>All paper layouts (tab order = dictionary order).</summary>
        private static List<string> LayoutNames(Transaction tr, Database db)
        {
            // The layout dictionary's order is not the tab order, so entries are sorted by
            // TabOrder.
            var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            var entries = new List<(int order, string name)>();
            foreach (DBDictionaryEntry e in dict)
            {
                // Only paper layouts are listed; the model layout is skipped.
                if (tr.GetObject(e.Value, OpenMode.ForRead) is Layout lay && !lay.ModelType)
                {
                    entries.Add((lay.TabOrder, lay.LayoutName));
                }
            }
            return entries.OrderBy(x => x.order).Select(x => x.name).ToList();
        }
    }
}
