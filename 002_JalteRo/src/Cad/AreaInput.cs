using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Text;
using Text = JalteRo.Core.Text;

namespace JalteRo.Cad;

/// <summary>Select an exact polyline boundary, or draw the polygon as a vertex list.</summary>
public static class AreaInput
{
    /// <summary>
    /// Any polyline and how it was chosen: a polyline (Id), <c>Draw</c> (polyline with
    /// the PLINE command), <c>Rectangle</c> (a rectangle is a polyline) or <c>Last</c>.
    /// The answer goes in the prompt itself; nothing extra to choose first.
    /// </summary>
    public static List<XY> Boundary(Editor ed, Database db)
    {
        var boundary = BoundaryInput.Acquire(ed, db) ?? throw new OperationCanceledException();
        // The drawn outline is temporary and is erased
        if (boundary.Drawn) Erase(db, boundary.Id);
        return boundary.Points.Select(CadUtil.XY).ToList();
    }

    /// <summary>
    /// The project area, MASTER. It is saved in the drawing itself, so later commands reuse it
    /// instead of asking for it every time. Without one, it is asked once.
    /// </summary>
    public static List<XY> Master(Editor ed, Database db)
    {
        var saved = SiteStore.ReadArea(db);
        // A saved area with fewer than 3 points counts as none. The user is asked again and it is
        // overwritten.
        if (saved is not null && saved.Count >= 3)
        {
            ed.WriteMessage(Text.L.T("\nMASTER area saved in the drawing (KJTNAVAREA changes it).", "\nArea MASTER yang tersimpan di drawing (KJTNAVAREA untuk mengubahnya)."));
            return saved;
        }

        var opts = new PromptKeywordOptions(Text.L.T("\nNo MASTER area saved yet - give it once [Boundary/Draw polygon] <Draw>: ", "\nArea MASTER belum disimpan - tentukan sekali [Boundary/Draw polygon] <Draw>: "), "Boundary Draw") { AllowNone = true };
        var res = ed.GetKeywords(opts);
        if (res.Status == PromptStatus.Cancel) throw new OperationCanceledException();

        // Enter (None) falls through to Polygon, matching the <Draw> default. Only Cancel aborts.
        var area = res.Status == PromptStatus.OK && res.StringResult == "Boundary" ? Boundary(ed, db) : Polygon(ed);
        SiteStore.WriteArea(db, area);
        ed.WriteMessage(Text.L.T("\nMASTER area saved in the drawing: the next commands (Master) and the ZALMEREL NAVIGATOR use it.", "\nArea MASTER disimpan di drawing: perintah berikutnya (Master) dan ZALMEREL NAVIGATOR memakainya."));
        return area;
    }

    public static List<XY> Polygon(Editor ed)
    {
        var ucs = ed.CurrentUserCoordinateSystem;
        var pts = new List<Point3d>();
        while (true)
        {
            var opts = new PromptPointOptions(pts.Count < 3 ? Text.L.T("\nPolygon corner: ", "\nSudut polygon: ") : Text.L.T("\nNext corner <done>: ", "\nSudut berikutnya <selesai>: "))
            {
                AllowNone = pts.Count >= 3
            };
            if (pts.Count > 0) { opts.UseBasePoint = true; opts.BasePoint = pts[^1]; opts.UseDashedLine = true; }
            var res = ed.GetPoint(opts);
            if (res.Status == PromptStatus.None) break;
            if (res.Status != PromptStatus.OK) throw new OperationCanceledException();
            if (pts.Count > 0) ed.DrawVector(pts[^1], res.Value, 1, true);
            pts.Add(res.Value);
        }
        ed.DrawVector(pts[^1], pts[0], 1, true);
        ed.UpdateScreen();
        // GetPoint returns UCS coordinates. Transforming to WCS keeps the polygon in the same
        // space as the entities tested in ObjectsIn.
        return pts.Select(p => CadUtil.XY(p.TransformBy(ucs))).ToList();
    }

    /// <summary>Select the objects that belong to the area. Polylines, circles, arcs and
    /// splines are tested as curves, not only by their midpoint: a line running along an
    /// edge or a corner still belongs. <paramref name="skip"/> is the boundary itself.</summary>
    public static List<ObjectId> ObjectsIn(Database db, IReadOnlyList<XY> area, ObjectId skip = default)
    {
        var ids = new List<ObjectId>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
        {
            // The default skip is ObjectId.Null, which matches no model-space entity.
            if (id == skip) continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
            // Order matters: Line is a Curve, so it must come before the Curve case. Blocks and
            // texts belong only by their insertion point.
            var belongs = e switch
            {
                BlockReference br => Planar.PointInPolygon(CadUtil.XY(br.Position), area),
                DBText t => Planar.PointInPolygon(CadUtil.XY(CadUtil.TextPoint(t)), area),
                MText mt => Planar.PointInPolygon(CadUtil.XY(mt.Location), area),
                Line l => Planar.CurveTouchesPolygon(new[] { CadUtil.XY(l.StartPoint), CadUtil.XY(l.EndPoint) }, area),
                Curve c => Planar.CurveTouchesPolygon(CurvePoints(tr, c), area),
                _ => Middle(e) is { } m && Planar.PointInPolygon(m, area)
            };
            if (belongs) ids.Add(id);
        }
        return ids;
    }

    /// <summary>Sample a curve: its vertices for polylines, otherwise evenly along its length.</summary>
    private static List<XY> CurvePoints(Transaction tr, Curve c)
    {
        var vertices = CadUtil.Vertices(tr, c);
        if (vertices is { Count: > 0 })
        {
            // The first vertex is repeated so the closing edge is tested too.
            if (CadUtil.IsClosed(c)) vertices.Add(vertices[0]);
            return vertices;
        }

        var pts = new List<XY>();
        try
        {
            // This gives 33 samples including both ends. A curve 100 long is sampled every 3.125
            // units.
            var length = c.GetDistanceAtParameter(c.EndParam);
            const int steps = 32;
            for (int i = 0; i <= steps; i++)
                pts.Add(CadUtil.XY(c.GetPointAtDist(length * i / steps)));
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // If the length or point queries fail, the extents midpoint stands in. If that fails
            // as well, the list stays empty.
            if (Middle(c) is { } m) pts.Add(m);
        }
        return pts;
    }

    /// <summary>Middle of an entity's extents, for entities that can't be sampled as a curve.</summary>
    private static XY? Middle(Entity e)
    {
        try
        {
            var b = e.GeometricExtents;
            return new XY((b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }

    private static void Erase(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartTransaction();
        tr.GetObject(id, OpenMode.ForWrite).Erase();
        tr.Commit();
    }
}
