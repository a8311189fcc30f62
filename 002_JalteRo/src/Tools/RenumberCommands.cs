/*
 * Renumbers the NEW poles and the FATs of one FDT route in the order of the cables the user picks,
 * without touching the drawing until the user agrees. Renumber reads the FDT block and the
 * collected route data once, in a read-only transaction, then works out the ID scheme and the pole
 * name format and asks for the first number. PickSegments supplies the cables, and
 * RouteRenumber.Plan computes every new name from that data alone. Warnings reports what the walk
 * left out, and Confirm previews the names as transient text before asking. Only then does one
 * transaction rewrite labels and FAT attributes; missing labels are added after it commits.
 */
using Autodesk.AutoCAD.ApplicationServices;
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
using Autodesk.AutoCAD.Colors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Tools;

/// <summary>
/// KJTRENUMBER - renumbers the NEW poles and the FATs of an FDT route in the order the
/// cable runs. The user picks the FDT block, answers the first pole number and picks
/// the cables of the route segment by segment (S01, S02 ...). The planned names are
/// shown on screen before one question; then pole labels are rewritten in place,
/// missing labels are added and changed FAT IDs are written to the FAT blocks (one
/// transaction). With LORRIRIA IDs, feeder poles keep their name. EXISTING poles, FAT/FDT
/// INFO blocks and the ANNOTATION copy are not touched - re-run KJTANNOTATE for the copy.
/// </summary>
public class RenumberCommands
{
    [CommandMethod("KJTRENUMBER", CommandFlags.Modal)]
    public static void Renumber()
    {
        // Every early return inside this lambda ends the command with the drawing unchanged,
        // because the only writes happen in step 7.
        CommandScope.Run("Renumber route", scope =>
        {
            var profile = ProfileStore.ForCommand(scope.Document.Database);
            var db = scope.Document.Database;
            var ed = scope.Editor;

            // 1. The FDT - its position is where the route walk starts.
            var fdtPick = ed.GetEntity(
                new PromptEntityOptions(L.T("\nSelect the FDT block: ", "\nPilih blok FDT: ")));
            // Check sees the status first; any status other than OK that gets past it ends the
            // command quietly.
            CommandScope.Check(fdtPick.Status);
            if (fdtPick.Status != PromptStatus.OK) { return; }

            XY fdtPos;
            string fdtId;
            PoleCommands.RouteData data;
            // This transaction only reads. Everything later steps need leaves it as fdtPos, fdtId
            // and data, and data is used for planning, counting and writing alike.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // The as-cast gives null for any entity that is not a block reference, so a wrong
                // pick prints a message instead of throwing.
                var fdt = tr.GetObject(fdtPick.ObjectId, OpenMode.ForRead) as BlockReference;
                if (fdt is null)
                {
                    scope.Write(L.T("That is not a block.", "Itu bukan blok."));
                    return;
                }
                fdtPos = CadUtil.XY(fdt.Position);
                // A missing attribute gives null and a blank one gives an empty string after Trim;
                // both are caught by the IsNullOrEmpty test below.
                fdtId = CadUtil.Attribute(tr, fdt, profile.FdtIdTag)?.Trim();
                data = PoleCommands.Collect(tr, db, profile);
            }
            if (string.IsNullOrEmpty(fdtId))
            {
                scope.Write(L.T(
                    $"The picked block has no {profile.FdtIdTag} attribute - pick the FDT block.",
                    $"Blok yang dipilih tidak punya atribut {profile.FdtIdTag} - pilih blok FDT."));
                return;
            }

            // A stacked FDT: the names follow the FDT's own ID.
            var stacked = ExtFdtStore.PickStacked(db, ed, profile, fdtPick.ObjectId, fdtId);
            fdtId = ExtFdtStore.OwnIdOf(db, ed, profile, stacked);
            // The note is printed only when the naming ID differs from the picked block's ID.
            if (stacked != fdtId)
            {
                scope.Write(L.T(
                    $"Poles and FATs of {stacked} are named after {fdtId}.",
                    $"Tiang dan FAT {stacked} dinamai menurut {fdtId}."));
            }

            // An ID already in LORRIRIA form decides the scheme by itself. Otherwise the drawing's
            // scheme is used, and if that says LORRIRIA the ID is rejected below.
            var scheme = IdParser.IsMtiFdtId(fdtId)
                ? IdScheme.Mti
                : DwgReader.ResolveScheme(db, profile);
            if (scheme == IdScheme.Mti && !IdParser.IsMtiFdtId(fdtId))
            {
                scope.Write(L.T(
                    $"FDT ID \"{fdtId}\" is not in the LORRIRIA format (like SIT-KAP-D06) - " +
                    $"fix the FDT block's {profile.FdtIdTag} first.",
                    $"ID FDT \"{fdtId}\" bukan format LORRIRIA (seperti SIT-KAP-D06) - " +
                    $"betulkan {profile.FdtIdTag} blok FDT dulu."));
                return;
            }

            var format = scheme == IdScheme.Mti
                ? profile.RenumberMtiPoleFormat
                : profile.RenumberStdPoleFormat;
            // The number is parsed according to the chosen scheme and is bound into Pole below, so
            // all pole names share it.
            var fdtNum = IdParser.ParseFdtNumber(fdtId, scheme);
            // The sample always shows segment 1, number 1, not the first number asked for next.
            scope.Write(L.T(
                $"FDT {fdtId}: poles {Pole(1, 1)} ..., FATs " +
                $"{RouteRenumber.FatId(scheme, fdtId, 1, 1)} ...",
                $"FDT {fdtId}: tiang {Pole(1, 1)} ..., FAT " +
                $"{RouteRenumber.FatId(scheme, fdtId, 1, 1)} ..."));
            // A local function, so the summary above can call it before this line. The plan gets
            // it as the pole namer, with the format, FDT number and FDT ID bound here.
            string Pole(int segment, int n) => profile.FormatPole(format, n, fdtNum, segment, fdtId);

            // 2. The first pole number.
            var first = ed.GetInteger(new PromptIntegerOptions(
                L.T("\nFirst pole number <1>: ", "\nNomor tiang pertama <1>: "))
            {
                AllowNone = true,
                AllowZero = false,
                AllowNegative = false
            });
            CommandScope.Check(first.Status);
            // Enter gives status None and so the default 1; zero and negatives are refused by the
            // prompt, so the number is at least 1.
            var firstNumber = first.Status == PromptStatus.OK ? first.Value : 1;

            // 3. The route, segment by segment - an empty pick (Enter) ends it.
            var segments = PickSegments(ed, data);
            if (segments.Count == 0)
            {
                scope.Write(L.T("No cable picked - nothing changed.", "Tidak ada kabel dipilih - tidak ada yang diubah."));
                return;
            }

            // 4. LORRIRIA feeder poles: the NEW pole block at a feeder label keeps its name
            // (treated as EXISTING).
            var feeder = new Dictionary<object, string>();
            // Each feeder label claims the nearest NEW block, but only within
            // BlockOnPathTolerance. With a tolerance of 1.0, a block 0.4 away is claimed and one
            // 1.5 away is not. MinBy gives null when there is no NEW block at all.
            if (scheme == IdScheme.Mti)
            {
                foreach (var label in data.Labels
                             .Where(bh => IdParser.GetMtiPoleKind(bh.Text) == MtiPoleKind.Feeder))
                {
                    var block = data.Blocks
                        .Where(b => b.Kind == PoleKind.New)
                        .MinBy(b => Planar.Distance(b.Position, label.Position));
                    if (block is not null &&
                        Planar.Distance(block.Position, label.Position) < profile.BlockOnPathTolerance)
                    {
                        // If two feeder labels claim the same block, the later label's text wins.
                        feeder[block.Id] = label.Text;
                    }
                }
            }

            // 5. The plan - computed on the data, no drawing change.
            var blocks = data.Blocks
                .Select(b => feeder.ContainsKey(b.Id) ? b with { Kind = PoleKind.Existing } : b)
                .ToList();
            // The FAT block's ObjectId goes in as the key, which is cast back to ObjectId in
            // Warnings and at write time, and its current ID text goes in as Id.
            var fats = data.FatBlocks.Select(f => new FatInfo(f.Id, f.Text, f.Position)).ToList();
            var plan = RouteRenumber.Plan(fdtPos, segments, blocks, data.Slings, data.Cables, fats, scheme, fdtId,
                Pole, firstNumber, profile.BlockOnPathTolerance, profile.SlingJoinTolerance, profile.FatRadius);

            // Walked holds the blocks the walk reached, which lets a feeder pole on the route be
            // reported even though it gets no number.
            foreach (var w in plan.Walked.Where(b => feeder.ContainsKey(b.Id)))
            {
                scope.Write(L.T(
                    $"Feeder pole {feeder[w.Id]} kept (no distribution number).",
                    $"Tiang feeder {feeder[w.Id]} tetap (tanpa nomor distribusi)."));
            }
            // With no NEW pole on the route the command stops here, even if some FAT IDs would
            // differ.
            if (plan.Poles.Count == 0)
            {
                scope.Write(L.T(
                    "No NEW pole block along the picked cables - nothing changed.",
                    "Tidak ada blok tiang NEW di sepanjang kabel yang dipilih - tidak ada yang diubah."));
                return;
            }

            // One summary line per segment. For example, segment 2 with poles 5 to 9 prints "S02
            // (LINE …): 5 pole(s) 005-009". The first and last entries are taken in the plan's
            // order.
            for (var s = 1; s <= segments.Count; s++)
            {
                var poles = plan.Poles.Where(p => p.Segment == s).ToList();
                var fatCount = plan.Fats.Count(f => f.Segment == s);
                scope.Write(
                    L.T($"S{s:00} (LINE {RouteRenumber.SegmentLetter(s)}): {poles.Count} pole(s)",
                       $"S{s:00} (LINE {RouteRenumber.SegmentLetter(s)}): {poles.Count} tiang") +
                    (poles.Count > 0
                        ? $" {poles[0].Number:000}-{poles[^1].Number:000}"
                        : "") +
                    $", {fatCount} FAT(s)" +
                    (fatCount > 0
                        ? " " + plan.Fats.First(f => f.Segment == s).NewId + " ... " +
                          plan.Fats.Last(f => f.Segment == s).NewId
                        : "") +
                    ".");
            }

            // 6. What would actually change.
            var namesChanged = 0;
            // These counts use the same tests as step 7 (no label means add, different text means
            // rename), so the question matches what will be written. The comparison is ordinal and
            // case-sensitive.
            var labelsAdded = 0;
            // Labels already attached to route poles; Warnings treats any other label of this FDT
            // as left out.
            var usedLabels = new HashSet<ObjectId>();
            foreach (var p in plan.Poles)
            {
                if (!data.LabelOf.TryGetValue(p.Block.Id, out var label))
                {
                    labelsAdded++;
                    continue;
                }
                usedLabels.Add(label.Id);
                if (label.Text != p.Name)
                {
                    namesChanged++;
                }
            }
            // A FAT counts as changed when its current ID text differs from its planned ID.
            var fatsChanged = plan.Fats.Count(f => f.Fat.Id != f.NewId);

            Warnings(scope, plan, data, fdtId, scheme, usedLabels);

            if (namesChanged + labelsAdded + fatsChanged == 0)
            {
                scope.Write(L.T(
                    "Every pole name and FAT ID already follows the picked route - nothing to change.",
                    "Semua nama tiang dan ID FAT sudah mengikuti rute yang dipilih - tidak ada yang diubah."));
                return;
            }

            var question = L.T(
                       $"\nChange {namesChanged} pole name(s)",
                       $"\nUbah {namesChanged} nama tiang") +
                   (labelsAdded > 0 ? L.T($", add {labelsAdded} missing label(s)", $", tambah {labelsAdded} label yang hilang") : "") +
                   L.T($" and {fatsChanged} FAT ID(s)? [Yes/No] <Yes>: ",
                      $" dan {fatsChanged} ID FAT? [Yes/No] <Yes>: ");
            // A No answer returns before any transaction is started.
            if (!Confirm(ed, profile, plan, question))
            {
                return;
            }

            // 7. Write: rename in place + attribute edits on FAT blocks.
            var toAdd = new List<PlannedLabel>();
            // Nothing is committed until every rename and attribute edit has succeeded; an
            // exception before Commit leaves the transaction uncommitted.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var p in plan.Poles)
                {
                    if (!data.LabelOf.TryGetValue(p.Block.Id, out var label))
                    {
                        toAdd.Add(new PlannedLabel(p.Block, p.Name, p.Segment));
                        continue;
                    }
                    if (label.Text == p.Name)
                    {
                        continue;
                    }
                    var dbText = (DBText)tr.GetObject(label.Id, OpenMode.ForWrite);
                    dbText.TextString = p.Name;
                    // Text that is not base-left justified needs AdjustAlignment after its string
                    // changes, so that its position is recomputed from the alignment point.
                    if (dbText.Justify != AttachmentPoint.BaseLeft)
                    {
                        dbText.AdjustAlignment(db);
                    }
                }
                foreach (var f in plan.Fats.Where(f => f.Fat.Id != f.NewId))
                {
                    var block = (BlockReference)tr.GetObject((ObjectId)f.Fat.Key, OpenMode.ForRead);
                    CadUtil.SetAttribute(tr, block, profile.FatIdTag, f.NewId);
                }
                tr.Commit();
            }

            if (toAdd.Count > 0)
            {
                // Missing labels are written in their own call, after the rename transaction has
                // committed.
                PoleCommands.WriteLabels(db, profile, toAdd, true);
            }

            scope.Write(
                L.T($"Done: {namesChanged} pole name(s) changed, {labelsAdded} label(s) added, " +
                       $"{fatsChanged} FAT ID(s) changed. ",
                   $"Selesai: {namesChanged} nama tiang diubah, {labelsAdded} label ditambah, " +
                       $"{fatsChanged} ID FAT diubah. ") +
                L.T("EXISTING poles, FAT/FDT INFO blocks and the ANNOTATION copy were not touched - run KJTANNOTATE again for the copy.",
                   "Tiang EXISTING, blok INFO FAT/FDT dan salinan ANNOTATION tidak disentuh - jalankan KJTANNOTATE lagi untuk salinannya."));
        });
    }

    /// <summary>
    /// Picks one cable per SEGMENT of the route. Enter ends the loop; Esc cancels the command.
    /// </summary>
    static List<List<XY>> PickSegments(Editor ed, PoleCommands.RouteData data)
    {
        // Each entry is the vertex list of one picked cable, in segment order; the index plus 1 is
        // the segment number.
        var segments = new List<List<XY>>();
        // Object IDs already used, so the same cable cannot become two segments.
        var done = new HashSet<ObjectId>();
        while (true)
        {
            var number = segments.Count + 1;
            var options = new PromptEntityOptions(
                L.T($"\nSelect the cable of SEGMENT {number} (S{number:00} = LINE {RouteRenumber.SegmentLetter(number)})",
                   $"\nPilih kabel SEGMEN {number} (S{number:00} = LINE {RouteRenumber.SegmentLetter(number)})") +
                (number > 1 ? L.T(" (Enter = done)", " (Enter = selesai)") : "") + ": ")
            {
                // Enter is accepted from the very first pick even though the hint appears only
                // from segment 2 on. An Enter at once returns an empty list, and Renumber reports
                // that nothing changed.
                AllowNone = true
            };
            options.SetRejectMessage(L.T("\nSelect a cable polyline.", "\nPilih polyline kabel."));
            // Passing false allows classes derived from Curve, so any curve type can be picked;
            // the cable test below narrows it down.
            options.AddAllowedClass(typeof(Curve), false);
            var pick = ed.GetEntity(options);
            // Esc leaves the whole command through an exception, not just the loop.
            if (pick.Status == PromptStatus.Cancel)
            {
                throw new System.OperationCanceledException();
            }
            // Any other non-OK status, such as None from Enter, ends the route.
            if (pick.Status != PromptStatus.OK)
            {
                break;
            }
            // The curve must be known to the collected data and be the very same list instance as
            // one of data.Cables, so a known curve that is not a cable is refused.
            if (!data.Curves.TryGetValue(pick.ObjectId, out var poly) ||
                !data.Cables.Any(c => ReferenceEquals(c, poly)))
            {
                ed.WriteMessage(L.T("\nThat is not a cable (FO layer) - pick the cable of this segment.",
                    "\nItu bukan kabel (layer FO) - pilih kabel segmen ini."));
                continue;
            }
            if (!done.Add(pick.ObjectId))
            {
                ed.WriteMessage(L.T("\nThat cable is already a segment.", "\nKabel itu sudah jadi segmen."));
                continue;
            }
            segments.Add(poly);
        }

        return segments;
    }

    /// <summary>
    /// Tells the user what the walk could not decide: FATs left out, FAT blocks of
    /// another FDT dragged in, pole labels left out, and names that will be in the
    /// drawing twice.
    /// </summary>
    static void Warnings(
        CommandScope scope, RenumberPlan plan, PoleCommands.RouteData data, string fdtId, IdScheme scheme,
        HashSet<ObjectId> usedLabels)
    {
        // ObjectIds of the FAT blocks the walk reached, used to find this FDT's FATs it missed.
        var reached = plan.Fats.Select(f => (ObjectId)f.Fat.Key).ToHashSet();
        // Only FATs whose current ID belongs to this FDT are reported as missed; FATs of other
        // FDTs off the route are ignored.
        foreach (var f in data.FatBlocks.Where(
                     f => !reached.Contains(f.Id) && RouteRenumber.FatOf(f.Text, fdtId, scheme)))
        {
            scope.Write(L.T(
                $"WARNING: FAT {f.Text} is not at a pole on the picked cables - its ID is kept (check it).",
                $"PERINGATAN: FAT {f.Text} tidak berada di tiang pada kabel yang dipilih - ID-nya tetap (periksa)."));
        }
        // A FAT on the route whose ID names another FDT is still renamed; this only tells the
        // user.
        foreach (var f in plan.Fats.Where(f => !RouteRenumber.FatOf(f.Fat.Id, fdtId, scheme)))
        {
            scope.Write(L.T(
                $"Note: FAT {f.Fat.Id} (named for another FDT) is on this route - it becomes {f.NewId}.",
                $"Catatan: FAT {f.Fat.Id} (bernama FDT lain) ada di rute ini - menjadi {f.NewId}."));
        }

        // Labels of this FDT that no route pole uses keep their text, so they can clash with new
        // names.
        var orphanLabels = data.Labels
            .Where(l => !usedLabels.Contains(l.Id) && RouteRenumber.PoleOf(l.Text, fdtId, scheme))
            .ToList();
        foreach (var l in orphanLabels)
        {
            scope.Write(L.T(
                $"WARNING: pole label {l.Text} is not on the picked cables - kept (check it).",
                $"PERINGATAN: label tiang {l.Text} tidak berada di kabel yang dipilih - tetap (periksa)."));
        }
        // This set ignores case, so a left-out label differing from a planned name only in case is
        // still reported as a duplicate.
        var names = plan.Poles.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var l in orphanLabels.Where(l => names.Contains(l.Text)))
        {
            scope.Write(L.T(
                $"WARNING: {l.Text} will be in the drawing twice (a pole on the route gets it too).",
                $"PERINGATAN: {l.Text} akan ada dua kali di drawing (tiang di rute juga mendapatkannya)."));
        }
    }

    /// <summary>Shows the planned name on every pole and FAT of the plan, asks for the go-ahead.</summary>
    static bool Confirm(Editor ed, ToolProfile p, RenumberPlan plan, string question)
    {
        var transients = new List<DBText>();
        // Without a UI there is no transient manager; the question is asked with no preview.
        var tm = PluginEntry.HasUi ? TransientManager.CurrentTransientManager : null;
        try
        {
            if (tm is not null)
            {
                // Poles on their block, FATs two text heights above theirs.
                foreach (var (spot, name, color) in
                         plan.Poles.Select(x => (x.Block.Position, x.Name, (short)2))
                             .Concat(plan.Fats.Select(f => (new XY(f.Fat.Point.X, f.Fat.Point.Y + 2 * p.PoleTextHeight), f.NewId, (short)4))))
                {
                    var text = new DBText
                    {
                        TextString = name,
                        Height = p.PoleTextHeight,
                        Justify = AttachmentPoint.MiddleCenter,
                        AlignmentPoint = CadUtil.P3(spot),
                        Position = CadUtil.P3(spot),
                        Color = Color.FromColorIndex(ColorMethod.ByAci, color)
                    };
                    transients.Add(text);
                    tm.AddTransient(text, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                }
                ed.UpdateScreen();
            }

            // The keyword list allows only Yes or No, and Enter gives None.
            var result = ed.GetKeywords(new PromptKeywordOptions(question, "Yes No") { AllowNone = true });
            CommandScope.Check(result.Status);
            // Enter and any keyword other than No count as yes.
            return result.Status == PromptStatus.None ||
                   (result.Status == PromptStatus.OK && result.StringResult != "No");
        }
        finally
        {
            // This runs on cancel too, so previews never stay on screen. The list can only be
            // non-empty when tm was set, because texts are added only in that branch.
            foreach (var text in transients)
            {
                tm.EraseTransient(text, new IntegerCollection());
                // The texts belong only to this method, so each one is disposed once it has been
                // erased.
                text.Dispose();
            }
            if (tm is not null)
            {
                ed.UpdateScreen();
            }
        }
    }
}
