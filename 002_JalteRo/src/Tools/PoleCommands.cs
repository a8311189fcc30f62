using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using JalteRo.Core.Poles;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

public class PoleCommands
{
    private const string OptionsKey = "AUTOPOLE";

    /// <summary>
    /// In drawing units. A label belongs to a block only when it lies strictly closer than this.
    /// </summary>
    internal const double LabelSearchRadius = 4.0;

    [CommandMethod("KJTAUTOPOLE")]
    public static void AutoPole() => CommandScope.Run("Pole numbering", scope =>
    {
        var db = scope.Document.Database;
        var ed = scope.Editor;
        var profile = ProfileStore.ForCommand(db);
        var o = LoadOptions(db, profile);

        var sel = ed.GetEntity(new PromptEntityOptions(L.T("\nSelect the FDT block: ", "\nPilih blok FDT: ")) { AllowNone = false });
        CommandScope.Check(sel.Status);
        if (sel.Status != PromptStatus.OK)
        {
            return;
        }

        XY fdtPos;
        string? ownFdtId;
        RouteData data;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            if (tr.GetObject(sel.ObjectId, OpenMode.ForRead) is not BlockReference fdt)
            {
                scope.Write(L.T("That is not a block.", "Itu bukan blok."));
                return;
            }
            fdtPos = CadUtil.XY(fdt.Position);
            // FAT and pole numbers carry the FDT's own ID, even inside a stack.
            ownFdtId = CadUtil.Attribute(tr, fdt, profile.FdtIdTag)?.Trim();
            data = Collect(tr, db, profile);
        }

        string? parentId = null;
        if (!string.IsNullOrEmpty(ownFdtId))
        {
            var picked = ExtFdtStore.PickStacked(db, ed, profile, sel.ObjectId, ownFdtId);
            ownFdtId = ExtFdtStore.OwnIdOf(db, ed, profile, picked);
            if (picked != ownFdtId)
            {
                // Numbering drops into the stack below the roof, so the poles and FATs carry
                // that inner FDT's ID - e.G. D02 at the first floor of a block whose roof is
                // LORRIRIA-16-…-16-01D. The name comes out the same as a block picked directly.
                parentId = ownFdtId;
                // This value can be overwritten again just below when the inner ID is an LORRIRIA
                // one.
                o.Fdt = IdParser.ParseFdtNumber(ownFdtId, DwgReader.ResolveScheme(db, profile));
                scope.Write(L.T($"Poles and FATs of {picked} are named after {ownFdtId} (FDT {o.Fdt}).",
                    $"Tiang dan FAT {picked} dinamai menurut {ownFdtId} (FDT {o.Fdt})."));
            }
        }
        o.FdtId = ownFdtId ?? "";

        // An LORRIRIA FDT ID carries its own FDT number, which takes the place of the saved one.
        if (ownFdtId is not null && IdParser.IsMtiFdtId(ownFdtId))
        {
            o.Fdt = IdParser.ParseFdtNumber(ownFdtId, IdScheme.Mti);
        }

        // The continuation point is where the last finished run actually stopped - found
        // from the numbers already on the drawing. When none are found it falls back to 1.
        string? narrowTo = parentId ?? (string.IsNullOrEmpty(ownFdtId) ? null : ownFdtId);
        o.NewStart = NextFree(db, profile, o.NewFormat, o.Fdt, o.Segment, narrowTo);
        o.ExistingStart = NextFree(db, profile, o.ExistingFormat, o.Fdt, o.Segment, narrowTo);

        // Without a UI the dialog is skipped and the saved options are used.
        if (PluginEntry.HasUi && !ShowDialog(profile, o))
        {
            return;
        }

        // This is checked after the dialog because the formats can be changed there.
        if (UsesFdtId(o) && string.IsNullOrEmpty(ownFdtId))
        {
            scope.Write(L.T($"The picked block has no {profile.FdtIdTag} attribute, but the pole format uses {{FDTID}}.",
                $"Blok yang dipilih tidak punya atribut {profile.FdtIdTag}, padahal format tiang memakai {{FDTID}}."));
            return;
        }
        // After the LORRIRIA override above, a mismatch can only come from a number changed in the
        // dialog.
        WarnFdtMismatch(scope, ownFdtId, o);

        var route = PickRoute(ed, data.Curves);
        if (route.Count == 0)
        {
            scope.Write(L.T("No polylines picked.", "Tidak ada polyline dipilih."));
            return;
        }

        var parts = RouteParts(scope, db, profile, o,
            route.ConvertAll(id => data.Curves[id]), data.Fats);
        var planner = new AutoPolePlanner(data.Blocks, data.Slings, data.Cables,
            (kind, n, seg) => profile.FormatPole(kind == PoleKind.New ? o.NewFormat : o.ExistingFormat, n, o.Fdt, seg, o.FdtId),
            o.NewStart, o.ExistingStart, o.NumberNew, o.NumberExisting)
        {
            BlockTolerance = profile.BlockOnPathTolerance,
            SlingTolerance = profile.SlingJoinTolerance,
            AlreadyLabeled = o.SkipLabeled ? data.Labeled : new HashSet<object>(),
            CrossSlingOwner = s => RouteRenumber.SlingOwner(s, data.Cables, profile.SlingJoinTolerance),
            TrueOrder = true,
        };
        var plan = planner.Plan(fdtPos, parts);

        if (planner.SkippedLabeled > 0)
        {
            scope.Write(L.T($"Skipped {planner.SkippedLabeled} pole(s) that already have a label.", $"{planner.SkippedLabeled} tiang yang sudah berlabel dilewati."));
        }

        var fats = FatChanges(scope, db, profile, o, data, planner, ownFdtId);
        if (plan.Count == 0 && fats.Count == 0)
        {
            scope.Write(planner.SkippedLabeled > 0
                ? L.T("Every pole along the picked route already has a label.", "Semua tiang di sepanjang rute yang dipilih sudah berlabel.")
                : L.T("No pole blocks found along the picked route.", "Tidak ada blok tiang di sepanjang rute yang dipilih."));
            return;
        }

        if (!ConfirmWithPreview(ed, db, profile, plan, fats))
        {
            return;
        }

        // WriteLabels creates layers even for an empty plan, so it is not called when there are no
        // poles.
        var n = plan.Count > 0 ? WriteLabels(db, profile, plan, o.Classify) : 0;
        var (fdtIds, hpCounts) = WriteFats(db, profile, fats);
        // Options are saved only after a confirmed write; a refused preview leaves the stored
        // options as they were.
        SaveOptions(db, o);
        scope.Write(L.T(
            $"Numbered {plan.Count(p => p.Block.Kind == PoleKind.New)} NEW and {plan.Count(p => p.Block.Kind == PoleKind.Existing)} EXISTING poles ({n} labels)" +
                (plan.Count > 0 ? ". Last: " + plan[^1].Name : "") + $"; {fdtIds} FAT ID(s) and {hpCounts} FAT HP count(s) written.",
            $"{plan.Count(p => p.Block.Kind == PoleKind.New)} tiang NEW dan {plan.Count(p => p.Block.Kind == PoleKind.Existing)} tiang EXISTING dinomori ({n} label)" +
                (plan.Count > 0 ? ". Terakhir: " + plan[^1].Name : "") + $"; {fdtIds} ID FAT dan {hpCounts} jumlah HP FAT ditulis."));
    });

    /// <summary>
    /// The FAT changes to make, in road order. Nothing is written here - the plan is shown
    /// before it is applied.
    /// </summary>
    private static List<FatChange> FatChanges(CommandScope scope, Database db, ToolProfile profile,
        AutoPoleOptions o, RouteData data, AutoPolePlanner planner, string? fdtId)
    {
        var changes = new List<FatChange>();
        if (!o.NumberFats && !o.FatHp)
        {
            return changes;
        }

        var numbering = o.NumberFats;
        if (numbering && string.IsNullOrEmpty(fdtId))
        {
            scope.Write(L.T($"The picked FDT has no {profile.FdtIdTag} - FAT IDs are not numbered.",
                $"FDT yang dipilih tidak punya {profile.FdtIdTag} - ID FAT tidak dinomori."));
            numbering = false;
        }
        // The fdtId! is only evaluated when numbering is still true, which the check above allows
        // only for a non-empty ID.
        var scheme = numbering && IdParser.IsMtiFdtId(fdtId!) ? IdScheme.Mti : IdScheme.Std;

        var fts = data.FatBlocks.Select(f => new FatInfo(f.Id, f.Text, f.Position)).ToList();
        var renumbered = RouteRenumber.NumberFats(planner.Walked, data.Blocks, fts, scheme, fdtId ?? "", profile.FatRadius);

        // The HP a FAT covers, counted once for the whole drawing and kept by its handle.
        var counts = FatPolePlanner.HomepassCounts(
            data.FatBlocks.Select(f => new FatBlock(f.Text, f.Position, f.Id.Handle.ToString())).ToList(),
            data.Homepass, data.Arrows, data.FatAreas, 1)
            .ToDictionary(kv => kv.Key.Handle, kv => kv.Value);

        var missing = 0;
        // This transaction only reads and is never committed.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var fat in renumbered)
        {
            var id = (ObjectId)fat.Fat.Key;
            // A new ID is proposed only when it differs from the current one, so unchanged FATs
            // produce no ID change.
            var newId = numbering && fat.NewId != fat.Fat.Id ? fat.NewId : null;
            string? hp = null;
            if (o.FatHp)
            {
                if (counts.TryGetValue(id.Handle.ToString(), out var n))
                {
                    var current = CadUtil.Attribute(tr, (BlockReference)tr.GetObject(id, OpenMode.ForRead), profile.FatHpTag);
                    // An HP count is proposed only when the block has the HP attribute and its
                    // trimmed text differs. A block without the tag is not counted as missing.
                    if (current is not null && current.Trim() != n.ToString())
                    {
                        hp = n.ToString();
                    }
                }
                else
                {
                    // No ARROW line on this FAT, so no HP - it is left as it is.
                    missing++;
                }
            }
            // One change record per FAT carries both the ID and the HP, and FATs needing neither
            // are left out.
            if (newId is not null || hp is not null)
            {
                changes.Add(new FatChange(id, fat.Fat.Point, fat.Fat.Id, newId, hp));
            }
        }

        if (renumbered.Count > 0)
        {
            scope.Write(L.T($"{renumbered.Count} FAT(s) on the route", $"{renumbered.Count} FAT di rute")
                + (numbering ? ": " + renumbered[0].NewId + " ... " + renumbered[^1].NewId : "") + "."
                + (missing > 0
                    ? L.T($" {missing} FAT(s) have no ARROW line - their HP is kept.", $" {missing} FAT tidak punya garis ARROW - HP-nya tetap.")
                    : ""));
        }

        var withNewId = changes.Where(f => f.NewId is not null).ToList();
        if (withNewId.Count > 0)
        {
            scope.Write(L.T("FAT IDs that change: ", "ID FAT yang berubah: ") + string.Join(", ",
                withNewId.Take(8).Select(f => f.OldId + " -> " + f.NewId)) + (withNewId.Count > 8 ? " ..." : ""));
        }

        return changes;
    }

    private static (int fdtIds, int hpCounts) WriteFats(Database db, ToolProfile p, List<FatChange> fats)
    {
        if (fats.Count == 0)
        {
            return (0, 0);
        }

        var idCount = 0;
        var hpCount = 0;
        // All FAT edits share one transaction. The counts include only attributes that
        // SetAttribute reports as written.
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var f in fats)
        {
            var block = (BlockReference)tr.GetObject(f.Block, OpenMode.ForRead);
            if (f.NewId is not null && CadUtil.SetAttribute(tr, block, p.FatIdTag, f.NewId))
            {
                idCount++;
            }
            if (f.NewHp is not null && CadUtil.SetAttribute(tr, block, p.FatHpTag, f.NewHp))
            {
                hpCount++;
            }
        }
        tr.Commit();
        return (idCount, hpCount);
    }

    /// <summary>The FAT changes behind the confirmation preview - all of them, not a slice.</summary>
    internal sealed record FatChange(ObjectId Block, XY Point, string OldId, string? NewId, string? NewHp);

    /// <summary>
    /// Preview the labels about to be written, then ask. Transients are erased in a finally block.
    /// </summary>
    private static bool ConfirmWithPreview(Editor ed, Database db, ToolProfile p, List<PlannedLabel> plan, List<FatChange> fats)
    {
        // Yellow text for new poles / cyan for existing (ACI 2 and 4).
        var tm = TransientManager.CurrentTransientManager;
        // The texts are kept here so the finally block can erase them even when the prompt is
        // cancelled or throws.
        var transients = new List<DBText>();
        try
        {
            var items = plan.Select(l => (l.Block.Position, l.Name, (short)(l.Block.Kind == PoleKind.New ? 2 : 4)))
                // FAT IDs and HP counts appear above their block in magenta (ACI 6).
                .Concat(fats.Select(f => (
                    new XY(f.Point.X, f.Point.Y + 2 * p.PoleTextHeight),
                    (f.NewId ?? f.OldId) + (f.NewHp is null ? "" : " (" + f.NewHp + " HP)"),
                    (short)6)));
            foreach (var (position, text, color) in items)
            {
                var txt = new DBText
                {
                    TextString = text,
                    Height = p.PoleTextHeight,
                    Justify = AttachmentPoint.MiddleCenter,
                    AlignmentPoint = CadUtil.P3(position),
                    Position = CadUtil.P3(position),
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color)
                };
                transients.Add(txt);
                tm.AddTransient(txt, TransientDrawingMode.Contrast, 128, new IntegerCollection());
            }
            ed.UpdateScreen();

            var summary = (plan.Count > 0
                ? L.T($"these {plan.Count} labels ({plan[0].Name} ... {plan[^1].Name})", $"{plan.Count} label ini ({plan[0].Name} ... {plan[^1].Name})")
                : "")
                + (plan.Count > 0 && fats.Count > 0 ? L.T(" and ", " dan ") : "")
                + (fats.Count > 0
                    ? L.T($"{fats.Count(f => f.NewId is not null)} FAT ID(s) / {fats.Count(f => f.NewHp is not null)} HP count(s)",
                        $"{fats.Count(f => f.NewId is not null)} ID FAT / {fats.Count(f => f.NewHp is not null)} jumlah HP")
                    : "");
            var kw = ed.GetKeywords(new PromptKeywordOptions(L.T("\nWrite " + summary + "? [Yes/No]", "\nTulis " + summary + "? [Yes/No]"), "Yes No") { Keywords = { Default = "Yes" } });
            CommandScope.Check(kw.Status);
            // Only an explicit or default "Yes" writes; Enter takes the default "Yes".
            return kw.Status == PromptStatus.OK && kw.StringResult == "Yes";
        }
        finally
        {
            foreach (var t in transients)
            {
                tm.EraseTransient(t, new IntegerCollection());
                // The preview texts were never added to the database, so they are disposed here.
                t.Dispose();
            }
            ed.UpdateScreen();
        }
    }

    private static List<ObjectId> PickRoute(Editor ed, Dictionary<ObjectId, List<XY>> curves)
    {
        var picked = new List<ObjectId>();
        while (true)
        {
            var opts = new PromptEntityOptions(L.T($"\nSelect polyline {picked.Count + 1} of the route in order (Enter to finish): ",
                $"\nPilih polyline ke-{picked.Count + 1} rute secara berurutan (Enter untuk selesai): "))
            {
                AllowNone = true
            };
            opts.SetRejectMessage(L.T("\nSelect a polyline.", "\nPilih polyline."));
            opts.AddAllowedClass(typeof(Curve), false);
            var r = ed.GetEntity(opts);
            // Esc aborts the whole command, while Enter (a non-OK status) ends the route.
            if (r.Status == PromptStatus.Cancel) throw new OperationCanceledException();
            if (r.Status != PromptStatus.OK)
            {
                break;
            }
            // Only curves that Collect stored with at least one vertex can join the route.
            if (!curves.ContainsKey(r.ObjectId))
            {
                ed.WriteMessage(L.T("\nNot a polyline with vertices - skipped.", "\nBukan polyline dengan titik - dilewati."));
                continue;
            }
            // A polyline picked twice would be walked twice, so repeats are refused.
            if (picked.Contains(r.ObjectId))
            {
                ed.WriteMessage(L.T("\nAlready picked.", "\nSudah dipilih."));
                continue;
            }
            picked.Add(r.ObjectId);
            ed.WriteMessage(L.T($"\n  {picked.Count} polyline(s) in the route.", $"\n  {picked.Count} polyline di rute."));
        }
        return picked;
    }

    /// <summary>
    /// Write the pole numbers, in the order they would be written, to a file - one line
    /// per label with its name, position and layer. Changes nothing in the drawing and
    /// takes no dialog options; the FDT and the route are given as handles.
    /// </summary>
    [CommandMethod("-KJTAUTOPOLEPLAN")]
    public static void AutoPolePlan() => CommandScope.Run("-KJTAUTOPOLEPLAN", scope =>
    {
        var db = scope.Document.Database;
        var ed = scope.Editor;
        var profile = ProfileStore.ForCommand(db);

        string Ask(string msg)
        {
            var r = ed.GetString(new PromptStringOptions(msg) { AllowSpaces = true });
            CommandScope.Check(r.Status);
            return r.StringResult;
        }

        // Handles are read as hexadecimal. Text that is not hex makes Convert throw, which ends
        // the command.
        ObjectId FromHandle(string h) => db.GetObjectId(false, new Handle(Convert.ToInt64(h, 16)), 0);

        var fdtHandle = Ask("\nFDT handle");
        // Empty entries, such as one left by a trailing comma, are dropped.
        var routeHandles = Ask("\nRoute handles (comma separated)").Split(',').Select(h => h.Trim()).Where(h => h.Length > 0).ToArray();
        var outputPath = Ask("\nOutput file");

        XY fdtPos;
        RouteData data;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            fdtPos = CadUtil.XY(((BlockReference)tr.GetObject(FromHandle(fdtHandle), OpenMode.ForRead)).Position);
            data = Collect(tr, db, profile);
        }

        var planner = new AutoPolePlanner(data.Blocks, data.Slings, data.Cables,
            (kind, n, _) => (kind == PoleKind.New ? "N.P" : "E.P") + n.ToString("000"),
            1, 1, true, true)
        {
            BlockTolerance = profile.BlockOnPathTolerance,
            SlingTolerance = profile.SlingJoinTolerance,
            CrossSlingOwner = s => RouteRenumber.SlingOwner(s, data.Cables, profile.SlingJoinTolerance),
            TrueOrder = true
        };

        // Every part is given segment 1. A handle that is not a stored curve makes the dictionary
        // lookup throw.
        var plan = planner.Plan(fdtPos, routeHandles.Select(h => new RoutePart(data.Curves[FromHandle(h)], 1)));
        using var tr2 = db.TransactionManager.StartOpenCloseTransaction();
        var classifier = new PoleClassifier(tr2, db, profile);
        // Each line reads "name;x;y;layer". Only NEW poles go through the classifier.
        File.WriteAllLines(outputPath, plan.Select(l =>
            $"{l.Name};{ExportCsv.Num(l.Block.Position.X)};{ExportCsv.Num(l.Block.Position.Y)};" +
            (l.Block.Kind == PoleKind.New ? classifier.LayerFor(l.Block.Position) : profile.ExistingPoleLayer)));
        scope.Write($"-KJTAUTOPOLEPLAN: {plan.Count} labels -> " + outputPath);
    });

    // --- collection ---------------------------------------------------------

    internal sealed class RouteData
    {
        public readonly List<PoleBlockInfo> Blocks = [];
        public readonly List<List<XY>> Slings = [];
        public readonly List<List<XY>> Cables = [];

        /// <summary>
        /// The vertices of every curve in model space, keyed by id. The route is picked
        /// from these.
        /// </summary>
        public readonly Dictionary<ObjectId, List<XY>> Curves = new();

        /// <summary>Every FAT's ID and position, used to split the route into its lines.</summary>
        public readonly List<(string Id, XY Position)> Fats = [];
        /// <summary>
        /// This holds the ids of blocks that have a label within LabelSearchRadius, stored as
        /// objects.
        /// </summary>
        public readonly HashSet<object> Labeled = [];

        /// <summary>
        /// The one label nearest each block. Kept alongside <see cref="Labeled"/> so the
        /// EXISTING classification can follow the layer of the label the block carries
        /// rather than the one that happened to be drawn first on the same spot.
        /// </summary>
        public readonly Dictionary<object, (ObjectId Id, string Text)> LabelOf = [];
        public readonly List<(ObjectId Id, string Text, XY Position)> Labels = [];
        public readonly List<(ObjectId Id, string Text, XY Position)> FatBlocks = [];

        // Map objects, read once. The ARROW lines also measure how much HP each FAT covers.
        public readonly List<Segment> Arrows = [];
        public readonly List<PointText> Homepass = [];
        public readonly List<PolylineData> FatAreas = [];
    }

    /// <summary>Read everything the auto pole number tool needs from the drawing.</summary>
    internal static RouteData Collect(Transaction tr, Database db, ToolProfile profile)
    {
        var d = new RouteData();
        var existingPoleBlocks = profile.ExistingPoleBlockList.ToList();
        var slingLayers = profile.SlingLayerList.ToList();

        // Labels decide which block is EXISTING (no name attribute to go on).
        var existingLabelIds = new HashSet<ObjectId>();

        // One pass over model space, newest entities first.
        foreach (var id in CadUtil.ModelSpace(tr, db).Cast<ObjectId>().OrderByDescending(i => i.Handle.Value))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e)
            {
                continue;
            }

            if (e is BlockReference br)
            {
                var name = CadUtil.EffectiveName(tr, br);
                if (name.Equals(profile.NewPoleBlock, StringComparison.OrdinalIgnoreCase))
                {
                    d.Blocks.Add(new PoleBlockInfo(id, CadUtil.XY(br.Position), PoleKind.New));
                }
                else if (existingPoleBlocks.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    d.Blocks.Add(new PoleBlockInfo(id, CadUtil.XY(br.Position), PoleKind.Existing));
                }
                else if (Wildcard.IsMatch(e.Layer, profile.FatLayer))
                {
                    var fatId = CadUtil.Attribute(tr, br, profile.FatIdTag);
                    if (fatId is not null)
                    {
                        d.Fats.Add((fatId.Trim(), CadUtil.XY(br.Position)));
                        d.FatBlocks.Add((id, fatId.Trim(), CadUtil.XY(br.Position)));
                    }
                }
                continue;
            }

            // A text on both the pole and homepass layers counts only as a pole label. A blank
            // text on the pole layer falls through to the homepass check.
            if (e is DBText t && Wildcard.IsMatch(e.Layer, profile.PoleLayerPattern) && !string.IsNullOrWhiteSpace(t.TextString))
            {
                d.Labels.Add((id, t.TextString.Trim(), CadUtil.XY(CadUtil.TextPoint(t))));
                if (PoleKinds.IsExistingLabelLayer(e.Layer, profile.ExistingPoleLayer))
                {
                    existingLabelIds.Add(id);
                }
                continue;
            }

            if (e is DBText homepass && Wildcard.IsMatch(e.Layer, profile.HomepassLayer))
            {
                d.Homepass.Add(new PointText(homepass.TextString, CadUtil.XY(CadUtil.TextPoint(homepass)), CadUtil.Handle(homepass)));
                continue;
            }

            if (e is Line arrowLine && Wildcard.IsMatch(e.Layer, profile.ArrowLayer))
            {
                d.Arrows.Add(new Segment(CadUtil.XY(arrowLine.StartPoint), CadUtil.XY(arrowLine.EndPoint), CadUtil.Handle(arrowLine)));
                continue;
            }

            // Lines on the ARROW layer were handled above. Any other Line is a Curve and is
            // handled here.
            if (e is Curve c)
            {
                var vertices = CadUtil.Vertices(tr, c);
                if (vertices is { Count: > 0 })
                {
                    d.Curves[id] = vertices;
                    // An ARROW curve is never also taken as a FAT area, but it can still count as
                    // a sling or cable below. A one-vertex curve is stored only for route picking.
                    if (vertices.Count >= 2 && Wildcard.IsMatch(e.Layer, profile.ArrowLayer))
                    {
                        d.Arrows.Add(new Segment(vertices[0], vertices[^1], CadUtil.Handle(c)));
                    }
                    else if (Wildcard.IsMatch(e.Layer, profile.FatAreaLayer) && CadUtil.IsClosed(c))
                    {
                        d.FatAreas.Add(new PolylineData(e.Layer, vertices, CadUtil.Handle(c)));
                    }
                    // Sling layers are matched by exact name, ignoring case, and take priority
                    // over the cable wildcard.
                    if (slingLayers.Any(l => l.Equals(e.Layer, StringComparison.OrdinalIgnoreCase)))
                    {
                        d.Slings.Add(vertices);
                    }
                    else if (Wildcard.IsMatch(e.Layer, profile.CableLayerPattern))
                    {
                        d.Cables.Add(vertices);
                    }
                }
            }
        }

        // The block each label is attached to - the nearest one, within LabelSearchRadius.
        if (d.Blocks.Count > 0)
        {
            foreach (var label in d.Labels)
            {
                // The MinBy result is never null here because the Count check above guarantees at
                // least one block.
                var nearest = d.Blocks.MinBy(b => Planar.Distance(b.Position, label.Position))!;
                var distance = Planar.Distance(nearest.Position, label.Position);
                // A label exactly LabelSearchRadius away is not attached to any block; only
                // strictly closer labels count.
                if (distance >= LabelSearchRadius)
                {
                    continue;
                }
                d.Labeled.Add(nearest.Id);
                // The label nearest this block is its own, whatever its layer says.
                // EXISTING is decided once below, from that label.
                if (!d.LabelOf.TryGetValue(nearest.Id, out var had) || distance < Planar.Distance(nearest.Position, d.Labels.First(l => l.Id == had.Id).Position))
                {
                    d.LabelOf[nearest.Id] = (label.Id, label.Text);
                }
            }
        }

        // A block becomes EXISTING only when its nearest label says so - checked here,
        // after every label has had its turn, rather than meanwhile.
        for (var i = 0; i < d.Blocks.Count; i++)
        {
            // This runs only after every label has been matched. A block therefore turns EXISTING
            // from its own nearest label, not from some other label drawn on the same spot.
            if (d.Blocks[i].Kind == PoleKind.New && d.LabelOf.TryGetValue(d.Blocks[i].Id, out var label) && existingLabelIds.Contains(label.Id))
            {
                // Blocks holds records, so the changed copy has to be stored back at the same
                // index.
                d.Blocks[i] = d.Blocks[i] with { Kind = PoleKind.Existing };
            }
        }

        return d;
    }

    // --- dialog glue --------------------------------------------------------

    private static bool UsesFdtId(AutoPoleOptions o) =>
        o.NumberNew && o.NewFormat.Contains("{FDTID}") || o.NumberExisting && o.ExistingFormat.Contains("{FDTID}");

    /// <summary>
    /// Cut the route into stretches wherever a FAT sits on it, each stretch carrying that
    /// FAT's A/B/C/D line. When segments are not numbered automatically, every polyline
    /// takes the single LINE number typed in the dialog.
    /// </summary>
    private static List<RoutePart> RouteParts(CommandScope scope, Database db, ToolProfile profile, AutoPoleOptions o,
        List<List<XY>> route, List<(string Id, XY Position)> fats)
    {
        // Automatic lines apply only when a numbered format uses {S} or FATs are numbered, and
        // AutoSegment is on.
        if (!((o.NumberNew && o.NewFormat.Contains("{S}")) || (o.NumberExisting && o.ExistingFormat.Contains("{S}")) || o.NumberFats) || !o.AutoSegment)
        {
            return route.Select(v => new RoutePart(v, o.Segment)).ToList();
        }

        var scheme = DwgReader.ResolveScheme(db, profile);
        var parts = new List<RoutePart>();

        // A polyline with no FAT on it has no line of its own, so it carries the line of
        // the stretch before it. Only the very first polyline, before any FAT, has nothing
        // to carry over and falls back to the typed LINE number.
        int? current = null;
        for (var i = 0; i < route.Count; i++)
        {
            var hit = RouteLine.FromFatsAnyScheme(route[i], fats, scheme, 5);
            string why;
            if (hit is not null)
            {
                // The line found here carries over to the following polylines that have no FAT.
                current = hit.Segment;
                why = L.T($"LINE {hit.Letter} ({hit.FatCount} FAT{(hit.FatCount == 1 ? "" : "s")} on it)",
                    $"LINE {hit.Letter} ({hit.FatCount} FAT di atasnya)");
                if (hit.HitsPerLine.Count > 1)
                {
                    why += L.T(" - also passes ",
                        " - juga melewati ")
                        + string.Join(", ", hit.HitsPerLine.Where(h => h.Key != hit.Letter).Select(h => L.T($"{h.Value} FAT(s) of LINE {h.Key}", $"{h.Value} FAT dari LINE {h.Key}")));
                }
            }
            else if (current is not null)
            {
                why = L.T("no FAT on it - same as the polyline before",
                    "tidak ada FAT - sama dengan polyline sebelumnya");
            }
            else
            {
                current = o.Segment;
                why = L.T("no FAT on it - using the typed LINE / segment number",
                    "tidak ada FAT - memakai nomor LINE / segmen yang diketik");
            }
            parts.Add(new RoutePart(route[i], current.Value));
            // The segment is padded to two digits, so 3 prints as S03.
            scope.Write($"Polyline {i + 1}: S{current.Value:00} - {why}.");
        }

        return parts;
    }

    /// <summary>
    /// Warn on the command line when the FDT number parsed from the picked block's ID
    /// disagrees with the {FDT} number in the dialog.
    /// </summary>
    private static void WarnFdtMismatch(CommandScope scope, string? fdtId, AutoPoleOptions o)
    {
        if (fdtId is null || !IdParser.IsMtiFdtId(fdtId))
        {
            return;
        }
        if (!o.NewFormat.Contains("{FDT}") && !o.ExistingFormat.Contains("{FDT}"))
        {
            return;
        }
        var compiled = IdParser.ParseFdtNumber(fdtId, IdScheme.Mti);
        if (compiled != o.Fdt)
        {
            scope.Write(L.T($"Note: the picked FDT is {fdtId} (D{compiled:00}) but {{FDT}} is {o.Fdt:00} - pole names use {o.Fdt:00}.",
                $"Catatan: FDT yang dipilih {fdtId} (D{compiled:00}) tetapi {{FDT}} = {o.Fdt:00} - nama tiang memakai {o.Fdt:00}."));
        }
    }

    // --- plan writing -------------------------------------------------------

    /// <summary>
    /// The number the next run starts from, read off the numbers already drawn. Found by
    /// matching the label text against <paramref name="format"/> itself, so only digits in
    /// the right place count - a comma, a segment code, a district number and a FAT ID are
    /// left alone instead of leaking into it. Falls back to 1 when the format has no number.
    /// </summary>
    public static int NextFree(Database db, ToolProfile p, string format, int fdt, int segment, string? ownFdtId = null)
    {
        // A format without {N} has no number to continue.
        if (!format.Contains("{N}"))
        {
            return 1;
        }

        // With the block picked, the pattern is narrowed to that FDT's own ID (e.G.
        // LORRIRIA-03-…-07-01D), its prefix and its number, so only the run of that FDT counts,
        // at any depth of the stack.
        if (ownFdtId is not null)
        {
            // The ID is substituted before escaping, so its own characters are matched literally.
            format = format
                .Replace("{FDTID}", ownFdtId)
                .Replace("{FDTPREFIX}", IdParser.ExtractFdtPrefix(ownFdtId))
                .Replace("{FDT}", fdt.ToString("00", CultureInfo.InvariantCulture));
        }

        // Regex.Escape escapes "{" but not "}", so the placeholders appear here as "\{N}" and so
        // on. Only {N} becomes a capturing group, which is why Groups[1] below is the number. For
        // example, "P{S}-{N}" becomes ^P\d{2}-(\d+)$, so "P03-017" yields 17.
        var pattern = new Regex("^" + Regex.Escape(format)
            .Replace(@"\{FDTID}", ".+?")
            .Replace(@"\{N}", @"(\d+)")
            .Replace(@"\{FDT}", @"\d{2}")
            .Replace(@"\{S}", @"\d{2}") + "$", RegexOptions.IgnoreCase);

        var highest = 0;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in CadUtil.ModelSpace(tr, db))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not DBText t || !Wildcard.IsMatch(t.Layer, p.PoleLayerPattern))
            {
                continue;
            }
            var match = pattern.Match(t.TextString.Trim());
            // A digit run too long for an int fails TryParse and is ignored.
            if (match is { Success: true } && int.TryParse(match.Groups[1].Value, out var n))
            {
                highest = Math.Max(highest, n);
            }
        }
        // With no matching label, highest stays 0 and the run starts at 1.
        return highest + 1;
    }

    internal static int WriteLabels(Database db, ToolProfile p, List<PlannedLabel> plan, bool classify)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        // When the profile's text style is missing, the drawing's current text style is used.
        var style = styles.Has(p.PoleTextStyle) ? styles[p.PoleTextStyle] : db.Textstyle;
        var classifier = classify ? new PoleClassifier(tr, db, p) : null;
        CadUtil.EnsureLayer(tr, db, p.NewPoleLayer);
        CadUtil.EnsureLayer(tr, db, p.ExistingPoleLayer);

        var written = 0;
        foreach (var l in plan)
        {
            // EXISTING poles always go to the existing layer. NEW poles use the classifier's layer
            // when classifying, and the NEW layer otherwise.
            var layer = l.Block.Kind == PoleKind.Existing ? p.ExistingPoleLayer : classifier?.LayerFor(l.Block.Position) ?? p.NewPoleLayer;
            CadUtil.EnsureLayer(tr, db, layer);
            var pos = CadUtil.P3(l.Block.Position);
            var text = new DBText
            {
                TextString = l.Name,
                Height = p.PoleTextHeight,
                TextStyleId = style,
                Layer = layer,
                Position = pos,
                Justify = AttachmentPoint.MiddleCenter,
                AlignmentPoint = pos
            };
            ms.AppendEntity(text);
            tr.AddNewlyCreatedDBObject(text, true);
            // Text that is not left-justified gets its final position only after AdjustAlignment
            // runs.
            text.AdjustAlignment(db);
            written++;
        }
        tr.Commit();
        return written;
    }

    /// <summary>
    /// Kept out of line so the window type is only resolved when the dialog is actually shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ShowDialog(ToolProfile p, AutoPoleOptions o) =>
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new AutoPoleWindow(p, o)) == true;

    private static AutoPoleOptions LoadOptions(Database db, ToolProfile p)
    {
        var raw = DrawingStore.Read(db, OptionsKey);
        AutoPoleOptions? o = null;
        if (raw is not null)
        {
            // Stored text that is not valid JSON falls back to defaults instead of failing the
            // command.
            try { o = JsonSerializer.Deserialize<AutoPoleOptions>(raw); }
            catch (JsonException) { }
        }
        o ??= new AutoPoleOptions();

        // This is true when the saved options were stamped with a different profile name. In that
        // case the saved formats below are replaced by this profile's defaults.
        var otherProfile = !o.Profile.Equals(p.Name, StringComparison.OrdinalIgnoreCase);
        if (otherProfile || string.IsNullOrWhiteSpace(o.NewFormat))
        {
            o.NewFormat = p.NewPoleFormat;
        }
        // Only the NEW format is upgraded on every load. The EXISTING format is used as it was
        // stored.
        o.NewFormat = ToolProfile.UpgradePoleFormat(o.NewFormat);
        if (otherProfile || string.IsNullOrWhiteSpace(o.ExistingFormat))
        {
            o.ExistingFormat = p.ExistingPoleFormat;
        }
        // The options are stamped with the current profile, so the next load can tell whether they
        // still belong to it.
        o.Profile = p.Name;
        return o;
    }

    private static void SaveOptions(Database db, AutoPoleOptions o) => DrawingStore.Write(db, OptionsKey, JsonSerializer.Serialize(o));
}
