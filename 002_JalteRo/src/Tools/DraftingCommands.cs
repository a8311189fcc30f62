/*
 * Provides four AutoCAD drafting commands, each run inside CommandScope.Run. CONNECTPOINTS draws
 * lines from one start point to picked points or text locations. PDIM adds aligned dimensions to
 * straight segments and arc-length dimensions to arc segments. SIB leaves the visible texts inside
 * closed boundaries selected. TLEN sums curve lengths per layer. PDIM and TLEN both use
 * SelectOrImplied, which takes the pickfirst set first and clears it. CONNECTPOINTS and SIB both
 * read text positions through TextCommands.TextLocation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using JalteRo.Cad;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Text;
using JalteRo.Profiles;


namespace JalteRo.Tools;

/// <summary>
/// Stateless apart from the static layer-mode flag that SIB keeps between runs.
/// </summary>
public class DraftingCommands
{
    /// <summary>Curve entity types measured by TLEN.</summary>
    private const string CurveTypes = "LINE,ARC,CIRCLE,LWPOLYLINE,POLYLINE,SPLINE,ELLIPSE";

    // ---------------------------------------------------------------
    // CONNECTPOINTS — draw lines from a start point or FAT block to picked points and texts
    // ---------------------------------------------------------------

    [CommandMethod("CONNECTPOINTS")]
    public static void Connect() => CommandScope.Run("Connect", scope =>
    {
        var ed = scope.Editor;
        var db = scope.Document.Database;
        var profile = ProfileStore.ForCommand(db);

        // The first prompt takes a point or the Fat keyword. Any other status that gets past
        // CommandScope.Check ends the command without drawing.
        var opts = new PromptPointOptions(L.T("\nSelect the first point or [Fat block]: ", "\nPilih titik pertama atau [Fat block]: "));
        opts.Keywords.Add("Fat");
        var result = ed.GetPoint(opts);
        CommandScope.Check(result.Status);

        Point3d start;
        string targetLayer;
        if (result.Status == PromptStatus.OK)
        {
            // GetPoint returns UCS coordinates, but Line stores world coordinates, so the point is
            // moved to WCS.
            start = result.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            // In point mode, lines go on the current layer.
            targetLayer = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CLAYER");
        }
        else if (result.Status == PromptStatus.Keyword)
        {
            var pick = new PromptEntityOptions(L.T("\nSelect the FAT block: ", "\nPilih blok FAT: "));
            pick.SetRejectMessage(L.T("\nSelect a block.", "\nPilih blok."));
            pick.AddAllowedClass(typeof(BlockReference), false);
            var sel = ed.GetEntity(pick);
            CommandScope.Check(sel.Status);
            if (sel.Status != PromptStatus.OK)
            {
                return;
            }

            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            // The block's insertion point becomes the start point. Only Position is needed, so a
            // read-only open-close transaction is enough.
            start = ((BlockReference)tr.GetObject(sel.ObjectId, OpenMode.ForRead)).Position;
            // ArrowLayer may list several layers, and only the first entry is used, e.g. "ARROW,
            // ARROW2" gives "ARROW".
            targetLayer = profile.ArrowLayer.Split(',')[0].Trim();
        }
        else
        {
            return;
        }

        // Counts only lines actually created, summed over every batch in the loop.
        var total = 0;
        while (true)
        {
            // The rubber-band BasePoint is given in UCS, so the WCS start is mapped back through
            // the inverse UCS matrix.
            var point = new PromptPointOptions(L.T("\nNext point or [Texts] <done>: ", "\nTitik berikutnya atau [Texts] <selesai>: "))
            {
                AllowNone = true,
                UseBasePoint = true,
                BasePoint = start.TransformBy(ed.CurrentUserCoordinateSystem.Inverse()),
                UseDashedLine = true,
            };
            point.Keywords.Add("Texts");
            var next = ed.GetPoint(point);
            // Escape aborts by throwing, while Enter (status None) leaves the loop and reports the
            // total. Batches drawn earlier stay in the drawing either way, because each AddLines
            // call commits its own transaction.
            if (next.Status == PromptStatus.Cancel)
            {
                throw new System.OperationCanceledException();
            }

            if (next.Status == PromptStatus.Keyword)
            {
                // The filter limits the pick to TEXT and MTEXT. A cancelled or empty pick falls
                // back to the point prompt through continue.
                var selected = ed.GetSelection(
                    new PromptSelectionOptions { MessageForAdding = L.T("\nSelect HOMEPASS texts: ", "\nPilih teks HOMEPASS: ") },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "TEXT,MTEXT") }));
                CommandScope.Check(selected.Status);
                if (selected.Status != PromptStatus.OK)
                {
                    continue;
                }

                List<Point3d> ends;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // Each selected text adds one line end at its TextLocation, which is already a
                    // world point and is not transformed.
                    ends = selected.Value.GetObjectIds()
                        .Select(id => TextCommands.TextLocation((Entity)tr.GetObject(id, OpenMode.ForRead)))
                        .ToList();
                }

                total += AddLines(db, start, ends, targetLayer);
                continue;
            }

            // Only None or another non-OK status gets here, and it ends the loop.
            if (next.Status != PromptStatus.OK)
            {
                break;
            }

            total += AddLines(db, start, new[] { next.Value.TransformBy(ed.CurrentUserCoordinateSystem) }, targetLayer);
        }

        scope.Write(L.T($"{total} line(s) drawn on layer {targetLayer}.", $"{total} garis digambar di layer {targetLayer}."));
    });

    /// <summary>
    /// Draws one batch of lines from start on the given layer in the current space, inside its own
    /// committed transaction, and returns how many it drew.
    /// </summary>
    private static int AddLines(Database db, Point3d start, IEnumerable<Point3d> ends, string layer)
    {
        using var tr = db.TransactionManager.StartTransaction();

        // The layer is ensured before any line is assigned to it.
        CadUtil.EnsureLayer(tr, db, layer);
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

        var added = 0;
        foreach (var end in ends)
        {
            // Zero-length lines are skipped and not counted, e.g. a text whose location coincides
            // with the start point.
            if (end.DistanceTo(start) < 1e-6)
            {
                continue;
            }

            var line = new Line(start, end) { Layer = layer };
            space.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            added++;
        }

        tr.Commit();
        return added;
    }

    // ---------------------------------------------------------------
    // PDIM — dimension polylines (aligned for segments, arc length for arcs)
    // ---------------------------------------------------------------

    [CommandMethod("PDIM", CommandFlags.UsePickSet)]
    public static void DimPoly() => CommandScope.Run("Dimension polylines", scope =>
    {
        var ed = scope.Editor;
        var db = scope.Document.Database;

        // A null result means nothing usable was picked, and the command ends quietly.
        var picked = SelectOrImplied(ed, L.T("\nSelect polylines / lines to dimension: ", "\nPilih polyline / line yang diberi dimensi: "), "LWPOLYLINE,LINE");
        if (picked == null)
        {
            return;
        }

        var scale = db.Dimscale > 0 ? db.Dimscale : 1.0;
        var offset = db.Dimtxt * scale;
        var dims = 0;

        using var tr = db.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

        // This local helper shares tr, space and the dims counter. It applies the database
        // defaults first and then the current dimension style.
        void Add(Dimension d)
        {
            d.SetDatabaseDefaults(db);
            d.DimensionStyle = db.Dimstyle;
            space.AppendEntity(d);
            tr.AddNewlyCreatedDBObject(d, true);
            dims++;
        }

        foreach (var id in picked)
        {
            switch (tr.GetObject(id, OpenMode.ForRead))
            {
                case Autodesk.AutoCAD.DatabaseServices.Line line:
                    Add(Aligned(line.StartPoint, line.EndPoint, offset));
                    break;
                case Polyline pl:
                {
                    // An open polyline with n vertices has n-1 segments, and a closed one has n.
                    // The modulo below closes the loop, e.g. 4 closed vertices give segments 0-1,
                    // 1-2, 2-3 and 3-0.
                    var last = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                    for (var i = 0; i < last; i++)
                    {
                        var a = pl.GetPoint3dAt(i);
                        var b = pl.GetPoint3dAt((i + 1) % pl.NumberOfVertices);
                        // Coincident vertices would give a zero-length dimension, so they are
                        // skipped.
                        if (a.DistanceTo(b) < 1e-9)
                        {
                            continue;
                        }

                        // A zero bulge marks a straight segment, and any nonzero bulge marks an
                        // arc segment.
                        if (Math.Abs(pl.GetBulgeAt(i)) < 1e-9)
                        {
                            Add(Aligned(a, b, offset));
                        }
                        else
                        {
                            var arc = pl.GetArcSegmentAt(i);
                            // Parameter i + 0.5 is the point on segment i halfway between its
                            // vertices. That point is pushed away from the arc centre by the
                            // offset, so the arc-length dimension always sits outside the arc.
                            var mid = pl.GetPointAtParameter(i + 0.5);
                            var outward = (mid - arc.Center).GetNormal();
                            Add(new ArcDimension(arc.Center, a, b, mid + outward * offset, "", db.Dimstyle));
                        }
                    }

                    break;
                }
            }
        }

        tr.Commit();
        scope.Write(L.T($"{dims} dimension(s) added.", $"{dims} dimensi ditambahkan."));
    });

    /// <summary>
    /// Places the dimension line at the segment midpoint, moved by offset along the left normal of
    /// the adjusted angle. For a=(0,0) and b=(10,0) the angle is 0, giving (5,offset). Reversing
    /// the points gives pi minus pi, so the result is again (5,offset). For a vertical segment from
    /// (0,0) to (0,10), a.X &gt;= b.X holds, the angle becomes -pi/2, and the position is
    /// (offset,5). The style is left null, and PDIM's Add sets it afterwards.
    /// </summary>
    internal static AlignedDimension Aligned(Point3d a, Point3d b, double offset)
    {
        // Flip the angle for right-to-left segments so the offset side stays consistent.
        var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
        if (a.X >= b.X)
        {
            angle -= Math.PI;
        }

        var mid = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2);
        var position = mid + new Vector3d(Math.Cos(angle + Math.PI / 2), Math.Sin(angle + Math.PI / 2), 0) * offset;
        return new AlignedDimension(a, b, position, "", ObjectId.Null);
    }

    // ---------------------------------------------------------------
    // SIB — select texts inside closed boundaries
    // ---------------------------------------------------------------

    private static bool _anyLayer;

    /// <summary>
    /// The boundary-or-any-layer choice is kept in the static _anyLayer, so it lasts between runs
    /// in the same session.
    /// </summary>
    [CommandMethod("SIB", CommandFlags.Redraw)]
    public static void SelectInside() => CommandScope.Run("Select inside", scope =>
    {
        var ed = scope.Editor;
        var db = scope.Document.Database;

        // Clearing the pickfirst set first keeps an earlier selection out of the boundary pick.
        ed.SetImpliedSelection(Array.Empty<ObjectId>());
        var boundaries = ed.GetSelection(
            new PromptSelectionOptions { MessageForAdding = L.T("\nSelect boundaries (closed polylines, circles, ellipses, splines): ", "\nPilih batas (polyline tertutup, circle, ellipse, spline): ") },
            new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,CIRCLE,ELLIPSE,SPLINE") }));
        CommandScope.Check(boundaries.Status);
        if (boundaries.Status != PromptStatus.OK)
        {
            return;
        }

        // The default keyword shows the last answer, so pressing Enter repeats the previous mode.
        var kw = new PromptKeywordOptions(L.T("\nTexts on [Boundary layer/Any layer]", "\nTeks di [Boundary layer/Any layer]"), "Boundary Any")
        {
            Keywords = { Default = _anyLayer ? "Any" : "Boundary" },
        };
        var layerMode = ed.GetKeywords(kw);
        CommandScope.Check(layerMode.Status);
        // Any result other than "Any" selects boundary-layer matching.
        _anyLayer = layerMode.StringResult == "Any";

        var matches = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Each boundary becomes its layer plus a polygon. Outlines with fewer than three
            // points enclose no area and are dropped.
            var outlines = boundaries.Value.GetObjectIds()
                .Select(id => (Curve)tr.GetObject(id, OpenMode.ForRead))
                .Select(c => (c.Layer, Pts: Outline(c)))
                .Where(b => b.Pts.Count >= 3)
                .ToList();

            // Only the current space is scanned, so texts nested inside block references are not
            // tested.
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (var id in space)
            {
                var obj = tr.GetObject(id, OpenMode.ForRead);
                if (obj is not Entity e || e is not (DBText or MText) || !CadUtil.IsVisible(tr, e))
                {
                    continue;
                }

                // The containment test uses only the X and Y of the text location and ignores Z.
                var pt = CadUtil.XY(TextCommands.TextLocation(e));
                // A text matches if it lies in any boundary. With boundary-layer mode on, the
                // text's layer must also equal that boundary's layer, ignoring case.
                if (outlines.Any(b => (_anyLayer || b.Layer.Equals(e.Layer, StringComparison.OrdinalIgnoreCase))
                                      && Planar.PointInPolygon(pt, b.Pts)))
                {
                    matches.Add(id);
                }
            }
        }

        if (matches.Count == 0)
        {
            scope.Write(L.T("No TEXT/MTEXT found inside the boundaries.", "Tidak ada TEXT/MTEXT di dalam batas."));
            return;
        }

        // The matches become the implied selection, so the next command can act on them directly.
        ed.SetImpliedSelection(matches.ToArray());
        scope.Write(L.T($"Selected {matches.Count} TEXT/MTEXT object(s) inside {boundaries.Value.Count} boundar{(boundaries.Value.Count == 1 ? "y" : "ies")} - they stay selected for the next command.", $"{matches.Count} TEXT/MTEXT di dalam {boundaries.Value.Count} batas dipilih - tetap terpilih untuk perintah berikutnya."));
    });

    /// <summary>Closed outline of a boundary curve.</summary>
    private static List<XY> Outline(Curve c)
    {
        // A polyline made only of straight segments is used exactly, through its vertices.
        if (c is Polyline pl && Enumerable.Range(0, pl.NumberOfVertices).All(i => Math.Abs(pl.GetBulgeAt(i)) < 1e-9))
        {
            return Enumerable.Range(0, pl.NumberOfVertices).Select(i => CadUtil.XY(pl.GetPoint3dAt(i))).ToList();
        }

        var pts = new List<XY>();
        try
        {
            // Start and end parameters are turned into distances, so the samples are evenly spaced
            // along the length and not along the parameter.
            var start = c.GetDistanceAtParameter(c.StartParam);
            var end = c.GetDistanceAtParameter(c.EndParam);
            const int steps = 360;
            for (var i = 0; i < steps; i++)
            {
                // There are 360 samples from the start up to just before the end, e.g. a circle of
                // circumference 720 is sampled every 2 units. The end point is left out because on
                // a closed curve it equals the first point.
                pts.Add(CadUtil.XY(c.GetPointAtDist(start + (end - start) * i / steps)));
            }
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // A degenerate curve yields only the points sampled so far.
        }

        return pts;
    }

    // ---------------------------------------------------------------
    // TLEN — total length of lines and curves
    // ---------------------------------------------------------------

    [CommandMethod("TLEN", CommandFlags.UsePickSet)]
    public static void TotalLength() => CommandScope.Run("Total length", scope =>
    {
        var ed = scope.Editor;
        var db = scope.Document.Database;

        var picked = SelectOrImplied(ed, L.T("\nSelect lines, arcs, polylines, splines...: ", "\nPilih line, arc, polyline, spline...: "), CurveTypes);
        if (picked == null)
        {
            return;
        }

        // Keys sort and compare case-insensitively, so layers whose names differ only by case are
        // merged into one row.
        var byLayer = new SortedDictionary<string, (int Count, double Length)>(StringComparer.OrdinalIgnoreCase);
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in picked)
            {
                // Objects that are not curves are skipped, as a further guard after the class
                // filter in SelectOrImplied.
                if (tr.GetObject(id, OpenMode.ForRead) is not Curve c)
                {
                    continue;
                }

                double len;
                try
                {
                    // The length is the distance at the end parameter minus the distance at the
                    // start parameter. Curves that throw here are left out of both the count and
                    // the length.
                    len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    continue;
                }

                // A layer not seen yet yields the default (0, 0), so its first entry becomes (1,
                // len).
                byLayer[c.Layer] = byLayer.GetValueOrDefault(c.Layer) is var (n, total)
                    ? (n + 1, total + len) : (1, len);
            }
        }

        var grandTotal = byLayer.Values.Sum(v => v.Length);
        var grandCount = byLayer.Values.Sum(v => v.Count);
        var inv = CultureInfo.InvariantCulture;

        var sb = new StringBuilder();
        // Invariant culture fixes the decimal point, and 0.## rounds to at most two decimals, e.g.
        // 1234.5678 prints as 1234.57.
        sb.AppendLine(string.Format(inv, L.T("Total length of {0} object(s): {1:0.##}", "Panjang total {0} objek: {1:0.##}"), grandCount, grandTotal));
        // The per-layer breakdown appears only when more than one layer was measured.
        if (byLayer.Count > 1)
        {
            foreach (var (layer, (count, len)) in byLayer)
            {
                sb.AppendLine(string.Format(inv, L.T("  {0}: {1:0.##} ({2} object(s))", "  {0}: {1:0.##} ({2} objek)"), layer, len, count));
            }
        }

        // AppendLine may end lines with \r\n, so each line is split on \n and stripped of \r
        // before being written.
        foreach (var line in sb.ToString().TrimEnd().Split('\n'))
        {
            scope.Write(line.TrimEnd('\r'));
        }
        // The alert dialog is shown only when a UI is present. The command-line output above is
        // always written.
        if (PluginEntry.HasUi)
        {
            AcApp.ShowAlertDialog(sb.ToString().TrimEnd());
        }
    });

    /// <summary>Pre-selected entities of the wanted types, or a fresh pick otherwise.</summary>
    private static ObjectId[]? SelectOrImplied(Autodesk.AutoCAD.EditorInput.Editor ed, string message, string types)
    {
        // This DXF-name filter applies only to the fresh interactive pick.
        var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, types) });

        var implied = ed.SelectImplied();
        if (implied.Status == PromptStatus.OK)
        {
            // The pickfirst set is used up and cleared, so it does not carry over to later
            // commands.
            ed.SetImpliedSelection(Array.Empty<ObjectId>());

            // Filter pre-selected objects by class only.
            var wanted = types.Split(',');
            // Pre-selected ids are matched on ObjectClass.DxfName against the same list. If none
            // match, the method returns null without prompting, e.g. a pickfirst set holding only
            // TEXT makes PDIM end at once.
            var ids = implied.Value.GetObjectIds()
                .Where(id => wanted.Any(t => t.Equals(id.ObjectClass.DxfName, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            return ids.Length > 0 ? ids : null;
        }

        var selected = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = message }, filter);
        CommandScope.Check(selected.Status);
        // Any status other than OK, once past CommandScope.Check, gives null.
        return selected.Status == PromptStatus.OK ? selected.Value.GetObjectIds() : null;
    }
}
