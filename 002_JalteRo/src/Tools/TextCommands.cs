/*
 * Rotates and repositions texts and FAT blocks in the drawing based on the nearest line segment or
 * pole. RotateText reads its target and guide layers from two picked samples, gathers every
 * model-space curve segment on the guide layer, and rotates each matching text in place. AlignText
 * uses the pick-first set or a fresh selection and passes the ids to Align inside a single
 * committed transaction. Align sorts the selection into texts, cable polylines, FAT blocks and
 * poles, places the texts first, and then copies the nearest text's angle onto each FAT block. A
 * static field carries the last chosen direction from one RotateText run to the next.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>
/// Text readability. KJTROTTEXT rotates every text on a picked sample text's layer to follow the
/// nearest polyline on a picked sample polyline's layer, keeping each text's POSITION; KJTALIGNTEXT
/// places each pole text beside the nearest cable or below its pole, and turns FAT blocks to match.
/// </summary>
public class TextCommands
{
    /// <summary>
    /// Static, so the direction picked in one KJTROTTEXT run becomes the default keyword in the
    /// next run.
    /// </summary>
    private static string _lastRotMode = "Horizontal";

    [CommandMethod("KJTROTTEXT")]
    public static void RotateText()
    {
        CommandScope.Run("Rotate text", scope =>
        {
            var ed = scope.Editor;
            var db = scope.Document.Database;
            var textLayer = PickLayer(ed, L.T("\nSelect a sample TEXT (its layer is rotated): ", "\nPilih contoh TEXT (layer-nya yang diputar): "),
                typeof(DBText), typeof(MText));
            var lineLayer = PickLayer(ed, L.T("\nSelect a sample POLYLINE (texts follow the polylines on its layer): ", "\nPilih contoh POLYLINE (teks mengikuti polyline di layer-nya): "),
                typeof(Curve));
            var opts = new PromptKeywordOptions(L.T("\nText direction [Horizontal/Vertical]", "\nArah teks [Horizontal/Vertical]"), "Horizontal Vertical")
                { Keywords = { Default = _lastRotMode } };
            var mode = ed.GetKeywords(opts);
            CommandScope.Check(mode.Status);
            _lastRotMode = mode.StringResult;
            var vertical = mode.StringResult == "Vertical";

            int n = 0;
            using var tr = db.TransactionManager.StartTransaction();
            // Layer comparison ignores case; all segments are gathered once and then searched for
            // each text.
            var segments = Segments(tr, db, c => c.Layer.Equals(lineLayer, StringComparison.OrdinalIgnoreCase));
            // NearestSegment reads segments[0], so an empty list has to stop here; returning
            // without Commit leaves the drawing unchanged.
            if (segments.Count == 0)
            {
                scope.Write(L.T("No polylines on layer " + lineLayer + ".", "Tidak ada polyline di layer " + lineLayer + "."));
                return;
            }
            foreach (var id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e is not (DBText or MText) || !e.Layer.Equals(textLayer, StringComparison.OrdinalIgnoreCase)) continue;
                // Example: for a segment from (0,0) to (-1,-1), Atan2 gives -135°, and the loop
                // below adds 180° to give 45°. For a leftward segment, 180° becomes 0°.
                var near = NearestSegment(CadUtil.XY(TextLocation(e)), segments);
                // Vertical mode turns the text a further 90° near the segment direction.
                var angle = Math.Atan2(near.To.Y - near.From.Y, near.To.X - near.From.X)
                            + (vertical ? Math.PI / 2 : 0);
                while (angle <= -Math.PI / 2) angle += Math.PI;   // readable: keep angle in (-90, 90]
                while (angle > Math.PI / 2) angle -= Math.PI;
                // The entity was opened ForRead during enumeration, so it must be upgraded before
                // its rotation is written.
                e.UpgradeOpen();
                SetRotation(e, angle);   // keep text entity and settings
                n++;
            }
            tr.Commit();
            scope.Write(L.T($"Rotated {n} text(s) on layer {textLayer}.",
                         $"{n} teks di layer {textLayer} diputar."));
        });
    }

    [CommandMethod("KJTALIGNTEXT", CommandFlags.UsePickSet)]
    public static void AlignText()
    {
        CommandScope.Run("Align pole text", scope =>
        {
            var ed = scope.Editor;
            var db = scope.Document.Database;
            var profile = ProfileStore.ForCommand(db);
            var picked = ed.SelectImplied();
            if (picked.Status != PromptStatus.OK)
                picked = ed.GetSelection(new PromptSelectionOptions
                    { MessageForAdding = L.T("\nSelect pole texts, FO/SLING polylines and FAT blocks: ", "\nPilih teks tiang, polyline FO/SLING dan blok FAT: ") });
            CommandScope.Check(picked.Status);
            if (picked.Status != PromptStatus.OK) return;

            int texts, fats;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                (texts, fats) = Align(tr, db, profile, picked.Value.GetObjectIds());
                tr.Commit();
            }
            scope.Write(L.T($"Aligned {texts} pole text(s), rotated {fats} FAT block(s) ({profile.PoleTextPlacement}).",
                        $"{texts} teks tiang disejajarkan, {fats} blok FAT diputar ({profile.PoleTextPlacement})."));
        });
    }

    /// <summary>
    /// Align pole texts to their nearest pole/line, and rotate FAT block+tag to the nearest line.
    /// The pole texts are aligned first so each FAT can be aligned with the nearest aligned pole
    /// text.
    /// </summary>
    public static (int texts, int fats) Align(Transaction tr, Database db, ToolProfile p, IEnumerable<ObjectId> ids)
    {
        var texts = new List<Entity>();
        var polylines = new List<List<XY>>();
        var fats = new List<BlockReference>();
        var poles = new List<XY>();
        foreach (var id in ids)
        {
            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (e is null) continue;
            var layer = e.Layer.ToUpperInvariant();
            // The layer was upper-cased above, so these substring tests ignore case; any layer
            // containing "FO" or "SLING" qualifies unless it is the FAT info layer.
            if (e is DBText or MText && layer.Contains("POLE")) { texts.Add(e); continue; }
            if (e is Curve c && (layer.Contains("FO") || layer.Contains("SLING")) && !layer.Equals(p.FatInfoLayer, StringComparison.OrdinalIgnoreCase))
            {
                var v = CadUtil.Vertices(tr, c);
                if (v is { Count: > 1 }) polylines.Add(v);
                continue;
            }
            // A FAT match needs both the effective block name and the wildcard layer pattern; any
            // other block counts as a pole if its layer starts with POLE or its name matches
            // either pole block.
            if (e is BlockReference br)
            {
                var name = CadUtil.EffectiveName(tr, br);
                if (name.Equals(p.FatBlock, StringComparison.OrdinalIgnoreCase)
                    && Wildcard.IsMatch(br.Layer, p.FatLayer))
                    fats.Add(br);
                else if (layer.StartsWith("POLE", StringComparison.Ordinal)
                         || name.Equals(p.NewPoleBlock, StringComparison.OrdinalIgnoreCase)
                         || name.Equals(p.PoleBlock, StringComparison.OrdinalIgnoreCase))
                    poles.Add(CadUtil.XY(br.Position));
            }
        }

        // Each polyline becomes its consecutive vertex pairs; only lists with at least two
        // vertices were kept, so every range is non-empty.
        var lines = polylines.SelectMany(v => Enumerable.Range(0, v.Count - 1).Select(i => (From: v[i], To: v[i + 1]))).ToList();

        int textCount = 0;
        foreach (var e in texts)
        {
            var pos = CadUtil.XY(TextLocation(e));
            if (p.PoleTextPlacement == PoleTextPlacement.BelowPole)
            {
                // Without any pole in the selection, the text is left untouched and is not
                // counted.
                if (poles.Count == 0) continue;
                var pole = poles.OrderBy(b => Planar.Distance(b, pos)).First();
                e.UpgradeOpen();
                SetRotation(e, 0);
                // The text is set horizontal and anchored BelowPoleOffset straight below the
                // nearest pole's insertion point.
                MoveTextTo(e, new Autodesk.AutoCAD.Geometry.Point3d(pole.X, pole.Y - p.BelowPoleOffset, 0));
                textCount++;
                continue;
            }
            if (lines.Count == 0) continue;
            var near = NearestSegment(pos, lines);
            var foot = Planar.ClosestPointOnSegment(pos, near.From, near.To);
            var dir = Math.Atan2(near.To.Y - near.From.Y, near.To.X - near.From.X);
            // The sign of this cross product tells which side of the segment the text lies on.
            // Example: for segment (0,0)→(10,0), a text at (3,2) gives 20, so side is 1 and the
            // target is (3, offset). A text at (3,-2) gives -20, so the target is (3, -offset). A
            // text exactly on the line goes to the +1 side.
            var cross = (near.To.X - near.From.X) * (pos.Y - near.From.Y) - (near.To.Y - near.From.Y) * (pos.X - near.From.X);
            var side = cross >= 0 ? 1 : -1;
            var normal = dir + Math.PI / 2;
            var target = new Autodesk.AutoCAD.Geometry.Point3d(
                foot.X + side * p.BesideCableOffset * Math.Cos(normal),
                foot.Y + side * p.BesideCableOffset * Math.Sin(normal), 0);
            e.UpgradeOpen();
            SetRotation(e, Planar.ReadableAngle(dir));
            MoveTextTo(e, target);
            textCount++;
        }

        int fatCount = 0;
        // FAT angles come from the nearest text, so without texts no block is rotated. The text
        // locations read here already reflect the moves made above.
        if (texts.Count > 0)
        {
            foreach (var b in fats)
            {
                var pos = CadUtil.XY(b.Position);
                var nearText = texts.OrderBy(t => Planar.Distance(CadUtil.XY(TextLocation(t)), pos)).First();
                var angle = Planar.ReadableAngle(Rotation(nearText));
                b.UpgradeOpen();
                // The rotation delta is captured before b.Rotation is overwritten, so the
                // attributes turn around the insertion point by the same amount as the block and
                // keep their placement relative to it.
                var spin = Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(angle - b.Rotation, b.Normal, b.Position);
                b.Rotation = angle;
                foreach (var idAtt in CadUtil.AttributeIds(b))
                {
                    var a = (AttributeReference)tr.GetObject(idAtt, OpenMode.ForWrite);
                    a.TransformBy(spin);
                    a.Rotation = angle;
                    // Attributes with a non-default justification need their position recomputed
                    // from the alignment point after the transform.
                    if (!a.IsDefaultAlignment) a.AdjustAlignment(db);
                }
                fatCount++;
            }
        }
        return (textCount, fatCount);
    }

    private static string PickLayer(Editor ed, string message, params Type[] types)
    {
        var opts = new PromptEntityOptions(message);
        opts.SetRejectMessage(L.T("\nWrong object type.", "\nJenis objek salah."));
        // Passing false to AddAllowedClass also accepts subclasses, so typeof(Curve) admits any
        // curve type.
        foreach (var t in types) opts.AddAllowedClass(t, false);
        var res = ed.GetEntity(opts);
        CommandScope.Check(res.Status);
        if (res.Status != PromptStatus.OK) throw new OperationCanceledException();
        // A separate open-close transaction on the picked object's own database is used just to
        // read its layer name.
        using var tr = res.ObjectId.Database.TransactionManager.StartOpenCloseTransaction();
        return ((Entity)tr.GetObject(res.ObjectId, OpenMode.ForRead)).Layer;
    }

    private static List<(XY From, XY To)> Segments(Transaction tr, Database db, Func<Curve, bool> filter)
    {
        var list = new List<(XY, XY)>();
        foreach (var id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Curve c || !filter(c)) continue;
            var v = CadUtil.Vertices(tr, c);
            if (v is null || v.Count < 2) continue;
            for (int i = 0; i + 1 < v.Count; i++) list.Add((v[i], v[i + 1]));
        }
        return list;
    }

    private static (XY From, XY To) NearestSegment(XY p, List<(XY A, XY B)> segments)
    {
        double best = double.MaxValue;
        var near = segments[0];
        foreach (var s in segments)
        {
            var d = Planar.Distance(p, Planar.ClosestPointOnSegment(p, s.A, s.B));
            // The strict comparison keeps the earlier segment when distances tie.
            if (d < best) (best, near) = (d, s);
        }
        return near;
    }

    /// <summary>
    /// Entities other than DBText or MText report the origin.
    /// </summary>
    public static Autodesk.AutoCAD.Geometry.Point3d TextLocation(Entity e) => e switch
    {
        DBText dt => CadUtil.TextPoint(dt),
        MText mt => mt.Location,
        _ => Autodesk.AutoCAD.Geometry.Point3d.Origin,
    };

    private static double Rotation(Entity e) => e switch
    {
        DBText dt => dt.Rotation,
        MText mt => mt.Rotation,
        _ => 0,
    };

    private static void SetRotation(Entity e, double angle)
    {
        switch (e)
        {
            case DBText dt:
                dt.Rotation = angle;
                // For a non-BaseLeft DBText, AdjustAlignment recomputes the position after the
                // rotation changes.
                if (dt.Justify != AttachmentPoint.BaseLeft) dt.AdjustAlignment(dt.Database);
                break;
            case MText mt:
                mt.Rotation = angle;
                break;
        }
    }

    public static void MoveTextTo(Entity e, Autodesk.AutoCAD.Geometry.Point3d p)
    {
        switch (e)
        {
            // BaseLeft text is placed by Position. Other justifications are anchored at
            // AlignmentPoint, which is set instead, with AdjustAlignment then recomputing
            // Position.
            case DBText dt when dt.Justify == AttachmentPoint.BaseLeft:
                dt.Position = p;
                break;
            case DBText dt:
                dt.AlignmentPoint = p;
                dt.AdjustAlignment(dt.Database);
                break;
            case MText mt:
                mt.Location = p;
                break;
        }
    }
}
