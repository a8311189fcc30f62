using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;
using JalteRo.Core.Denah;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Text;
using JalteRo.Profiles;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace JalteRo.Tools;

/// <summary>Annotation commands on the AutoCAD side. Outlines are tagged with the app's data so they can be found again.</summary>
public partial class AnnotateCommands
{
    /// <summary>Poles inside the given boundaries that sit at a scale other than 1 are put back to scale 1 about their own insertion point, keeping the sign of their X scale. A pole is any known pole block or any block on a layer the profile calls a pole layer.</summary>
    private static int PolesAtScaleOne(Database db, ToolProfile p, List<ObjectId> boundaries)
    {
        // Empty names are dropped so an unset profile entry matches no block.
        var poles = new[] { p.NewPoleBlock, p.PoleBlock }.Concat(p.ExistingPoleBlockList).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        using var tr = db.TransactionManager.StartTransaction();
        // A boundary whose vertices cannot be read becomes an empty ring.
        var rings = boundaries.Select(b => CadUtil.Vertices(tr, (Entity)tr.GetObject(b, OpenMode.ForRead)) ?? new List<XY>()).ToList();
        foreach (var id in CadUtil.ModelSpace(tr, db))
        {
            // The class name is checked before opening, so other entities are never opened.
            if (id.ObjectClass.DxfName != "INSERT") continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
            if (!poles.Contains(CadUtil.EffectiveName(tr, br)) && !Wildcard.IsMatch(br.Layer, p.PoleLayerPattern)) continue;
            var sc = br.ScaleFactors;
            // Poles already at 1 on every axis within 1e-9 are left alone and not counted.
            if (Math.Abs(sc.X - 1) < 1e-9 && Math.Abs(sc.Y - 1) < 1e-9 && Math.Abs(sc.Z - 1) < 1e-9) continue;
            if (!rings.Any(r => Planar.PointInPolygon(CadUtil.XY(br.Position), r))) continue;
            br.UpgradeOpen();
            // Uniform scaling by 1/|X| about the insertion point brings X to ±1 and keeps its
            // sign. For example, (-2, 2, 2) times 0.5 gives (-1, 1, 1).
            br.TransformBy(Matrix3d.Scaling(1 / Math.Abs(sc.X), br.Position));   // scale returns, about this pole
            // If Y or Z did not match |X|, the uniform step leaves them off 1, so the scale is set
            // outright to (sign of X, 1, 1).
            if (Math.Abs(br.ScaleFactors.Y - 1) > 1e-9 || Math.Abs(br.ScaleFactors.Z - 1) > 1e-9)
                br.ScaleFactors = new Scale3d(Math.Sign(sc.X), 1, 1);            // the flip beyond any scaling goes back on
            count++;
        }
        tr.Commit();
        return count;
    }

    /// <summary>
    /// Coordinates are rounded to hundredths, so (12.344, 5.006) gives "1234|501". Points that
    /// round alike share a key.
    /// </summary>
    private static string K(XY p) => $"{Math.Round(p.X * 100)}|{Math.Round(p.Y * 100)}";
    private static string PointKey(XY p) => "P|" + K(p);
    private static string TextKey(XY p, string text) => "T|" + K(p) + "|" + text.Trim();
    /// <summary>
    /// An area is keyed by its first two vertices and a line by its two ends. Both need at least
    /// two vertices.
    /// </summary>
    private static string ShapeKey(IReadOnlyList<XY> v, bool area) => area ? "A|" + K(v[0]) + "|" + K(v[1]) : "L|" + K(v[0]) + "|" + K(v[^1]);

    /// <summary>Plan outlines tagged AREA, keyed by plan number.</summary>
    private static Dictionary<int, ObjectId> Outlines(Database db, ToolProfile p)
    {
        var d = new Dictionary<int, ObjectId>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var id in CadUtil.ModelSpace(tr, db))
        {
            if (id.ObjectClass.DxfName != "LWPOLYLINE") continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl) continue;
            var tag = Tag(pl);
            // If two outlines carry the same plan number, the last one read wins.
            if (tag is ("AREA", var fdt)) d[fdt] = id;
        }
        return d;
    }

    /// <summary>Copy boxes (min-max of their ring) by plan number, read while the database is still open.</summary>
    internal static Dictionary<int, (double, double, double, double)> CopyOutlineBoxes(Transaction tr, Database db)
    {
        var d = new Dictionary<int, (double, double, double, double)>();
        foreach (var id in CadUtil.ModelSpace(tr, db))
        {
            if (id.ObjectClass.DxfName != "LWPOLYLINE") continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Polyline pl) continue;
            // Rings with fewer than three vertices get no box. The tuple is (min X, min Y, max X,
            // max Y).
            if (Tag(pl) is ("COPY", var fdt) && CadUtil.Vertices(tr, pl) is { Count: > 2 } r)
                d[fdt] = (r.Min(q => q.X), r.Min(q => q.Y), r.Max(q => q.X), r.Max(q => q.Y));
        }
        return d;
    }

    private static (string kind, int fdt)? Tag(DBObject o)
    {
        var b = o.GetXDataForApplication(App)?.AsArray();
        // Slot 0 is the app name, slot 1 the kind and slot 2 the plan number, as SetTag writes
        // them. Shorter data yields null.
        return b is { Length: >= 3 } ? ((string)b[1].Value, Convert.ToInt32(b[2].Value)) : null;
    }

    /// <summary>Registers the app when needed and sets its data (kind and plan number) on the entity.</summary>
    private static void SetTag(Transaction tr, Database db, Entity e, string kind, int fdt)
    {
        // The app name must be registered before XData naming it can be set, so registration comes
        // first.
        var regs = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (!regs.Has(App))
        {
            regs.UpgradeOpen();
            var r = new RegAppTableRecord { Name = App };
            regs.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }
        e.XData = new ResultBuffer(new TypedValue(1001, App), new TypedValue(1000, kind), new TypedValue(1071, fdt));
    }

    private static ObjectId DrawOutline(Database db, ToolProfile p, List<XY> ring, string kind, int fdt)
    {
        using var tr = db.TransactionManager.StartTransaction();
        CadUtil.EnsureLayer(tr, db, p.AnnotationLayer);
        var pl = new Polyline();
        for (var i = 0; i < ring.Count; i++) pl.AddVertexAt(i, new Point2d(ring[i].X, ring[i].Y), 0, 0, 0);
        pl.Closed = true;
        // Defaults are applied before the layer is set so they do not replace it.
        pl.SetDatabaseDefaults(db);
        pl.Layer = p.AnnotationLayer;
        var id = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        SetTag(tr, db, pl, kind, fdt);
        tr.Commit();
        return id;
    }

    private static List<XY> Ring(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        return CadUtil.Vertices(tr, (Entity)tr.GetObject(id, OpenMode.ForRead)) ?? new List<XY>();
    }

    /// <summary>Clones the outline, moves the clone and tags it with the given kind and plan number.</summary>
    private static ObjectId CopyOutline(Database db, ObjectId outline, int fdt, Matrix3d move, string kind = "COPY")
    {
        using var tr = db.TransactionManager.StartTransaction();
        var c = (Polyline)((Polyline)tr.GetObject(outline, OpenMode.ForRead)).Clone();
        c.TransformBy(move);
        var id = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite).AppendEntity(c);
        tr.AddNewlyCreatedDBObject(c, true);
        SetTag(tr, db, c, kind, fdt);
        tr.Commit();
        return id;
    }

    /// <summary>Copies the work that lies on a copy area: fat and fdt points and their texts and shapes only where the plan owns them, poles and joint closures where they sit on the route, and everything else as it is. Arrows and annotations stay behind. The copies are moved and the denah, line and homepass clones are handed back.</summary>
    private static int CopyRegion(Database db, ToolProfile p, List<ObjectId> ids, int fdt, Dictionary<string, HashSet<int>> owner, List<List<XY>> route, Matrix3d move, out List<ObjectId> denah, List<ObjectId> lines, List<ObjectId> homepass = null)
    {
        bool Own(string key) => owner.TryGetValue(key, out var s) && s.Contains(fdt);
        // A one-point route counts within 1.0 of that point. Longer routes count within 1.0 of any
        // segment.
        bool OnRoute(XY at) => route.Any(v => v.Count == 1 ? Planar.Distance(at, v[0]) <= 1.0
            : Enumerable.Range(0, v.Count - 1).Any(w => Planar.DistanceToSegment(at, v[w], v[w + 1]) <= 1.0));   // over the route, not just on its points

        var poleNames = new[] { p.NewPoleBlock, p.PoleBlock }.Concat(p.ExistingPoleBlockList).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var keep = new ObjectIdCollection();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            foreach (var id in ids)
            {
                var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                var layer = e.Layer;
                if (Wildcard.IsMatch(layer, p.ArrowLayer) || Wildcard.IsMatch(layer, p.AnnotationLayer)) continue;
                // Null means no rule applies and the entity is copied. Only false leaves it
                // behind. The arms are tried in order, so a block on a fat or fdt layer is judged
                // by ownership even if it is a pole.
                var copy = e switch
                {
                    BlockReference b when Wildcard.IsMatch(layer, p.FatLayer) || Wildcard.IsMatch(layer, p.FdtLayer) => Own(PointKey(CadUtil.XY(b.Position))),
                    BlockReference b when poleNames.Contains(CadUtil.EffectiveName(tr, b)) || Wildcard.IsMatch(layer, p.PoleLayerPattern) || CadUtil.EffectiveName(tr, b).Equals(p.JcBlock, StringComparison.OrdinalIgnoreCase) => OnRoute(CadUtil.XY(b.Position)),
                    DBText t when Wildcard.IsMatch(layer, p.HomepassLayer) || Wildcard.IsMatch(layer, p.PoleLayerPattern) => Own(TextKey(CadUtil.XY(CadUtil.TextPoint(t)), t.TextString)),
                    Curve v when Wildcard.IsMatch(layer, p.FatAreaLayer) || Wildcard.IsMatch(layer, p.CableLayerPattern) || Wildcard.IsMatch(layer, p.SlingLayers)
                        => CadUtil.Vertices(tr, v) is { Count: > 1 } r && Own(ShapeKey(r, Wildcard.IsMatch(layer, p.FatAreaLayer))),
                    _ => (bool?)null,   // anything else goes along
                };
                if (copy != false) keep.Add(id);
            }
        return CloneMoved(db, p, keep, move, out denah, lines, homepass);
    }

    /// <summary>Clones the collection into model space and moves the clones; denah, line and homepass clones are collected. Returns how many were kept.</summary>
    private static int CloneMoved(Database db, ToolProfile p, ObjectIdCollection keep, Matrix3d move, out List<ObjectId> denah, List<ObjectId> lines, List<ObjectId> homepass = null)
    {
        // The out list is set before the early return so callers always get a list.
        denah = new List<ObjectId>();
        if (keep.Count == 0) return 0;
        var map = new IdMapping();
        db.DeepCloneObjects(keep, SymbolUtilityServices.GetBlockModelSpaceId(db), map, false);
        using var tr = db.TransactionManager.StartTransaction();
        foreach (IdPair pair in map)
        {
            // Only the top-level clones are moved. Nested objects are moved along with their
            // owners.
            if (!pair.IsCloned || !pair.IsPrimary) continue;
            // Clones on locked layers are still opened for write.
            if (tr.GetObject(pair.Value, OpenMode.ForWrite, false, true) is not Entity e) continue;
            e.TransformBy(move);
            // A curve can land in both denah and lines if the layer patterns overlap.
            if (e is Curve && Wildcard.IsMatch(e.Layer, p.DenahLayer)) denah.Add(e.ObjectId);
            if (e is Curve && (Wildcard.IsMatch(e.Layer, p.CableLayerPattern) || Wildcard.IsMatch(e.Layer, p.SlingLayers))) lines.Add(e.ObjectId);
            if (homepass != null && e is DBText && Wildcard.IsMatch(e.Layer, p.HomepassLayer)) homepass.Add(e.ObjectId);   // the moved plan's own copy of its homepass number
        }
        tr.Commit();
        // This is the number of source ids, not the number of clones moved.
        return keep.Count;
    }

    /// <summary>Cuts each curve where it meets the shape's edge and drops what lies outside; returns how many were cut.</summary>
    private static int Trim(Database db, List<ObjectId> curves, ObjectId outline)
    {
        var done = 0;
        var tr = db.TransactionManager.StartTransaction();
        try
        {
            var outlinePoly = (Polyline)tr.GetObject(outline, OpenMode.ForRead);
            var ring = CadUtil.Vertices(tr, outlinePoly) ?? new List<XY>();      // the boundary's own ring, for the parts that lie between its endpoints
            bool Inside(Point3d pt) => Planar.PointInPolygon(new XY(pt.X, pt.Y), ring);
            var ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
            foreach (var id in curves)
            {
                // Curves on locked layers are opened for write as well.
                var c = (Curve)tr.GetObject(id, OpenMode.ForWrite, false, true);
                Point3dCollection hits = new();
                // Intersections are found as projected onto the XY plane.
                c.IntersectWith(outlinePoly, Intersect.OnBothOperands, new Plane(Point3d.Origin, Vector3d.ZAxis), hits, IntPtr.Zero, IntPtr.Zero);
                if (hits.Count == 0) continue;
                var ts = new List<double>();
                foreach (Point3d pt in hits)
                    try { ts.Add(c.GetParameterAtPoint(c.GetClosestPointTo(pt, Vector3d.ZAxis, false))); } catch (Exception) { }
                // Hits at the ends would split off nothing, so they are dropped. Exact duplicates
                // are removed and the rest sorted, as splitting needs.
                ts = ts.Where(t => t > c.StartParam + 1e-9 && t < c.EndParam - 1e-9).Distinct().OrderBy(t => t).ToList();
                // With no interior hit, the midpoint decides. An outside curve is erased and an
                // inside one kept, and neither is counted.
                if (ts.Count == 0) { if (!Inside(c.GetPointAtParameter((c.StartParam + c.EndParam) / 2))) c.Erase(); continue; }  // entirely out, or entirely in
                foreach (Curve piece in c.GetSplitCurves(new DoubleCollection(ts.ToArray())))
                {
                    var len = piece.GetDistanceAtParameter(piece.EndParam);
                    // Pieces of 1e-6 or less, or whose halfway point lies outside, are disposed
                    // instead of added.
                    if (len > 1e-6 && Inside(piece.GetPointAtDist(len / 2))) { ms.AppendEntity(piece); tr.AddNewlyCreatedDBObject(piece, true); }
                    else piece.Dispose();
                }
                // The original goes once its inside pieces are in model space. The new pieces are
                // not added to the given list.
                c.Erase();
                done++;
            }
            tr.Commit();
            return done;
        }
        finally { tr.Dispose(); }
    }

    /// <summary>Span dimensions on the given cable / sling lines: an aligned dimension (as PDIM draws it) on every straight span between two vertices, in model space with the drawing's dimension style. A span that two lines share (a cable and its sling) gets one. Returns how many were added.</summary>
    private static int Dimension(Database db, List<ObjectId> lines)
    {
        // The offset is one text height at the drawing's DIMSCALE (0 counts as 1), as in PDIM.
        var offset = db.Dimtxt * (db.Dimscale > 0 ? db.Dimscale : 1.0);
        var done = new HashSet<string>();
        using var tr = db.TransactionManager.StartTransaction();
        var ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        foreach (var id in lines)
        {
            // A line trimmed away since it was collected is erased and skipped.
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Curve c) continue;
            var v = CadUtil.Vertices(tr, c) ?? new List<XY>();
            for (var i = 0; i + 1 < v.Count; i++)
            {
                // A span is keyed by its two ends in either order; arcs and zero-length spans get none.
                if (Planar.Distance(v[i], v[i + 1]) < 1e-9 || c is Polyline pl && Math.Abs(pl.GetBulgeAt(i)) > 1e-9
                    || !done.Add(string.Join("|", new[] { K(v[i]), K(v[i + 1]) }.Order()))) continue;
                var d = DraftingCommands.Aligned(CadUtil.P3(v[i]), CadUtil.P3(v[i + 1]), offset);
                d.SetDatabaseDefaults(db);
                d.DimensionStyle = db.Dimstyle;
                ms.AppendEntity(d);
                tr.AddNewlyCreatedDBObject(d, true);
            }
        }
        tr.Commit();
        return done.Count;
    }

    /// <summary>Fits the given HOMEPASS texts of a copy into their DENAH lots (core HomepassFit with the profile's HomepassFit margin and smallest size): a text alone in its lot goes to the lot's middle, turned and made smaller where it doesn't fit. The lots are made from the DENAH / DENAH LOT lines around the texts. Returns the line to report ("" when the profile's HomepassFit is off or there is no text).</summary>
    private static string FitHomepasses(Database db, ToolProfile p, List<ObjectId> texts)
    {
        if (!p.HomepassFit || texts.Count == 0) return "";
        using var tr = db.TransactionManager.StartTransaction();
        var hp = texts.Select(id => (DBText)tr.GetObject(id, OpenMode.ForWrite)).Where(t => t.TextString.Trim().Length > 0).ToList();
        if (hp.Count == 0) return "";
        // The texts' box grown by 50 on every side: DENAH lines that reach into it make the lots.
        var ext = hp.Select(t => t.GeometricExtents).ToList();
        double x0 = ext.Min(e => e.MinPoint.X) - 50, y0 = ext.Min(e => e.MinPoint.Y) - 50, x1 = ext.Max(e => e.MaxPoint.X) + 50, y1 = ext.Max(e => e.MaxPoint.Y) + 50;
        var denah = new List<IReadOnlyList<XY>>();
        foreach (var id in CadUtil.ModelSpace(tr, db))
            if (tr.GetObject(id, OpenMode.ForRead) is Curve c && (Wildcard.IsMatch(c.Layer, p.DenahLayer) || Wildcard.IsMatch(c.Layer, p.DenahLotLayer))
                && c.GeometricExtents is var e && e.MaxPoint.X >= x0 && e.MinPoint.X <= x1 && e.MaxPoint.Y >= y0 && e.MinPoint.Y <= y1
                && CadUtil.Vertices(tr, c) is { Count: > 1 } v)
                denah.Add(c is Polyline { Closed: true } ? v.Append(v[0]).ToList() : v);
        // Each text's size is measured unturned; its middle is the middle of its extents.
        var mid = ext.Select(e => new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, 0)).ToList();
        var fits = hp.Select((t, i) =>
        {
            using var flat = (DBText)t.Clone();
            flat.Rotation = 0;
            var f = flat.GeometricExtents;
            return new FitText(CadUtil.XY(mid[i]), f.MaxPoint.X - f.MinPoint.X, f.MaxPoint.Y - f.MinPoint.Y, t.Rotation);
        }).ToList();
        var plan = HomepassFit.Plan(denah, fits, new HomepassFitOptions { Margin = p.HomepassFitMargin, MinScale = p.HomepassFitMinScale });
        for (var i = 0; i < hp.Count; i++)
            if (plan[i].Moved)
                // Scaled and turned about its middle, then moved to the place found.
                hp[i].TransformBy(Matrix3d.Displacement(new Vector3d(plan[i].Center.X - mid[i].X, plan[i].Center.Y - mid[i].Y, 0))
                    * Matrix3d.Rotation(plan[i].Rotation - hp[i].Rotation, Vector3d.ZAxis, mid[i]) * Matrix3d.Scaling(plan[i].Scale, mid[i]));
        tr.Commit();
        int moved = plan.Count(f => f.Moved), smaller = plan.Count(f => f.Moved && f.Scale < 0.999);
        return L.T($"Homepass: {moved} of {hp.Count} text(s) fitted into their DENAH lot, {smaller} made smaller.",
            $"Homepass: {moved} dari {hp.Count} teks dipaskan ke lot DENAH-nya, {smaller} diperkecil.");
    }
}
