using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using JalteRo.Core.Text;
using Text = JalteRo.Core.Text;

namespace JalteRo.Cad;

/// <summary>A polyline chosen (or drawn) as a boundary.</summary>
public sealed class Boundary
{
    public ObjectId Id { get; init; }
    public List<Point3d> Points { get; init; } = new();
    public bool Drawn { get; init; }

    public Point3d Centroid()
    {
        double x = 0, y = 0, z = 0;
        foreach (var p in Points) { x += p.X; y += p.Y; z += p.Z; }
        // This is a plain average of the points, arc steps included, not the area centroid. A
        // square (0,0)–(2,2) gives (1,1).
        return new Point3d(x / Points.Count, y / Points.Count, z / Points.Count);
    }
}

/// <summary>
/// Get the AREA BATAS boundary: pick a polyline, or draw one. A polyline is exactly a closed polygon of vertices.
/// </summary>
public static class BoundaryInput
{
    /// <summary>
    /// Tolerance in drawing units for closure and duplicate points.
    /// </summary>
    private const double Tol = 1e-6;
    private const double ArcStepDegrees = 5.0;

    /// <summary>
    /// Pick a polyline as the boundary, or draw one with the real PLINE/RECTANG commands.
    /// Returns null if cancelled.
    /// </summary>
    public static Boundary? Acquire(Editor ed, Database db)
    {
        while (true)
        {
            var opts = new PromptEntityOptions(Text.L.T("\nSelect boundary polyline or [Draw/Rectangle/Last]: ", "\nPilih polyline batas atau [Draw/Rectangle/Last]: "), "Draw Rectangle Last");
            opts.SetRejectMessage(Text.L.T("\nOnly a Polyline or 2D Polyline can be used as a boundary.", "\nHanya Polyline atau 2D Polyline yang bisa dipakai sebagai batas."));
            // Exact class match: derived types are rejected, and other curves get the reject
            // message.
            opts.AddAllowedClass(typeof(Polyline), true);
            opts.AddAllowedClass(typeof(Polyline2d), true);

            var res = ed.GetEntity(opts);
            bool drawn = false;

            ObjectId id;
            if (res.Status == PromptStatus.OK) id = res.ObjectId;
            else if (res.Status == PromptStatus.Keyword)
            {
                switch (res.StringResult)
                {
                    case "Draw":
                        ed.WriteMessage(Text.L.T("\nDraw the boundary (use Close to finish):", "\nGambar batasnya (pakai Close untuk selesai):"));
                        // "_." runs the built-in command by its English name, whatever the
                        // language or any redefinition.
                        id = RunDrawingCommand(ed, "_.PLINE", "PLINE");
                        drawn = true;
                        break;
                    case "Rectangle":
                        id = RunDrawingCommand(ed, "_.RECTANG", "RECTANG");
                        drawn = true;
                        break;
                    default: // Last
                        id = LastEntity(ed);
                        break;
                }

                // Nothing was created or found, so ask again instead of reading a null id.
                if (id.IsNull) { ed.WriteMessage(Text.L.T("\nNo polyline was created or found.", "\nTidak ada polyline yang dibuat atau ditemukan.")); continue; }
            }
            else return null;

            var boundary = Read(ed, db, id, drawn);
            if (boundary != null) return boundary;
            // Drawing was cancelled or rejected: go around and ask again.
        }
    }

    /// <summary>
    /// Run a drawing command and wait for it to finish. Returns the newly created last entity,
    /// or a null id if nothing was created.
    /// </summary>
    private static ObjectId RunDrawingCommand(Editor ed, string command, string name)
    {
        var before = LastEntity(ed);
        try
        {
            ed.Command(command);
            // While the command is still active, keep pausing for user input.
            while (IsCommandActive(name)) ed.Command("\\");
        }
        catch (Exception) { /* cancelled mid-way; use whatever was created */ }

        var after = LastEntity(ed);
        // An unchanged last entity means the command created nothing. An entity that existed
        // before is never returned as drawn.
        return after == before ? ObjectId.Null : after;
    }

    private static bool IsCommandActive(string name) =>
        ((string)Application.GetSystemVariable("CMDNAMES")).ToUpperInvariant().Contains(name);

    private static ObjectId LastEntity(Editor ed)
    {
        var sel = ed.SelectLast();
        return sel.Status == PromptStatus.OK && sel.Value.Count > 0 ? sel.Value[0].ObjectId : ObjectId.Null;
    }

    private static Boundary? Read(Editor ed, Database db, ObjectId id, bool drawn)
    {
        // Committed only on success. Every return of null disposes the transaction uncommitted,
        // which also rolls back the automatic closing below.
        using var tr = db.TransactionManager.StartTransaction();
        var obj = tr.GetObject(id, OpenMode.ForRead);
        if (obj is not Polyline && obj is not Polyline2d)
        {
            ed.WriteMessage(Text.L.T(($"\nThe object is a {obj.GetRXClass().DxfName}, not a polyline. Select a closed Polyline or 2D Polyline."), ($"\nObjek itu {obj.GetRXClass().DxfName}, bukan polyline. Pilih Polyline atau 2D Polyline tertutup.")));
            return null;
        }
        var curve = (Curve)obj;

        // Only the Closed flag counts here. An open polyline whose ends meet within Tol is
        // accepted as it is.
        bool closed = obj is Polyline pl ? pl.Closed : ((Polyline2d)obj).Closed;
        if (!closed)
        {
            if (curve.StartPoint.DistanceTo(curve.EndPoint) > Tol)
            {
                // Only a just-drawn outline is closed automatically. A picked one must already be
                // closed.
                if (!drawn)
                {
                    ed.WriteMessage(Text.L.T("\nBoundary must be a closed polyline (use the Close option, or set Closed = Yes in Properties)."
                        , "\nBatas harus polyline tertutup (pakai opsi Close, atau set Closed = Yes di Properties)."));
                    return null;
                }
                // The object was opened for read and must be upgraded before Closed can be set.
                curve.UpgradeOpen();
                if (curve is Polyline op) op.Closed = true;
                else ((Polyline2d)curve).Closed = true;
                ed.WriteMessage(Text.L.T("\nThe drawn boundary was open; it has been closed automatically."
                    , "\nBatas yang digambar terbuka; sudah ditutup otomatis."));
            }
        }

        var points = obj is Polyline ppl ? Tessellate(ppl) : Tessellate((Polyline2d)obj, tr);

        // Counted after Clean, so repeated vertices and a closing duplicate do not count.
        if (points.Count < 3)
        {
            ed.WriteMessage(Text.L.T("\nBoundary needs at least 3 distinct vertices.", "\nBatas perlu minimal 3 titik yang berbeda."));
            return null;
        }

        tr.Commit();
        return new Boundary { Id = id, Points = points, Drawn = drawn };
    }

    /// <summary>
    /// All vertices of a <see cref="Polyline"/>, including bulge arc segments as straight
    /// steps. A closing zero-length segment generates no point.
    /// </summary>
    private static List<Point3d> Tessellate(Polyline pl)
    {
        var pts = new List<Point3d>();
        int n = pl.NumberOfVertices;
        // A closed polyline has n segments, the last wrapping back to vertex 0. Zero-length
        // segments get no arc points.
        int segments = pl.Closed ? n : n - 1;
        for (int i = 0; i < n; i++)
        {
            pts.Add(pl.GetPoint3dAt(i));
            if (i < segments && pl.GetPoint2dAt(i).GetDistanceTo(pl.GetPoint2dAt((i + 1) % n)) > 1e-9)
                AddArcPoints(pts, pl, i, pl.GetBulgeAt(i));
        }
        return Clean(pts);
    }

    /// <summary>
    /// All vertices of a <see cref="Polyline2d"/>: vertex positions with bulge arcs for
    /// simple polylines, and the generated fit points for curve-fit and spline-fit polylines.
    /// </summary>
    private static List<Point3d> Tessellate(Polyline2d pl, Transaction tr)
    {
        var verts = new List<Point3d>();
        var bulges = new List<double>();
        foreach (ObjectId id in pl)
        {
            // Skip spline control vertices: they are not on the outline
            var v = (Vertex2d)tr.GetObject(id, OpenMode.ForRead);
            if (v.VertexType != Vertex2dType.SplineControlVertex)
            {
                verts.Add(pl.VertexPosition(v));
                bulges.Add(v.Bulge);
            }
        }

        // Spline-fit and curve-fit: the fit points are used as they are, without bulge arcs.
        if (pl.PolyType != Poly2dType.SimplePoly) return Clean(verts);

        var pts = new List<Point3d>();
        int segments = pl.Closed ? verts.Count : verts.Count - 1;
        for (int i = 0; i < verts.Count; i++)
        {
            pts.Add(verts[i]);
            // bulges[i] belongs to verts[i] because both lists skip the same control vertices.
            if (i < segments && verts[i].DistanceTo(verts[(i + 1) % verts.Count]) > 1e-9)
                AddArcPoints(pts, pl, i, bulges[i]);
        }
        return Clean(pts);
    }

    private static void AddArcPoints(List<Point3d> pts, Curve curve, int segment, double bulge)
    {
        if (Math.Abs(bulge) < 1e-9) return; // straight segment
        // Bulge is tan(θ/4), so the arc angle is 4·atan|bulge|. A bulge of 1 gives 180°, 36 steps,
        // and 35 points between the two vertices.
        double delta = 4.0 * Math.Atan(Math.Abs(bulge)) * 180.0 / Math.PI;
        // At least 2 steps, so even a tiny arc gets its midpoint.
        int intermediates = Math.Max(2, (int)Math.Ceiling(delta / ArcStepDegrees));
        for (int j = 1; j < intermediates; j++)
            pts.Add(curve.GetPointAtParameter(segment + (double)j / intermediates));
    }

    /// <summary>Drop consecutive duplicate and closing-duplicate points.</summary>
    private static List<Point3d> Clean(List<Point3d> pts)
    {
        var clean = new List<Point3d>();
        foreach (var p in pts)
        {
            if (clean.Count > 0 && clean[^1].DistanceTo(p) <= Tol) continue;
            clean.Add(p);
        }
        // The closing duplicate is dropped, so the ring is closed implicitly.
        if (clean.Count > 1 && clean[0].DistanceTo(clean[^1]) <= Tol) clean.RemoveAt(clean.Count - 1);
        return clean;
    }
}
