using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Cad;

/// <summary>
/// A paper-space sheet and its KOP (title block): finding and measuring the KOP,
/// the sheet's main viewport and its view, copying a sheet, filling the KOP's
/// fields and the vendor items (logos, company text) around it. Paper is in
/// millimetres and the model in metres, so 1:1000 shows 1 m per paper mm.
/// </summary>
public static class KopLayout
{
    /// <summary>The logo and company lines of a KOP, in the block's own
    /// coordinates (the right-hand column of an A3 sheet).</summary>
    public static readonly Extents3d CompanyZone = new(new Point3d(358.6, 104, 0), new Point3d(420, 126, 0));

    /// <summary>The first insert on the sheet whose block name matches the
    /// profile's KOP block (wildcards, comma-separated alternatives).</summary>
    public static BlockReference? FindKop(Transaction tr, ObjectId space, ToolProfile p, OpenMode mode = OpenMode.ForRead)
    {
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space, OpenMode.ForRead))
        {
            if (id.ObjectClass.DxfName != "INSERT") continue;
            BlockReference br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
            if (Wildcard.IsMatch(BlockName(tr, br), p.KopBlock))
                return (BlockReference)tr.GetObject(id, mode);
        }
        return null;
    }

    /// <summary>The name users see (a dynamic block's own name).</summary>
    public static string BlockName(Transaction tr, BlockReference br) => CadUtil.EffectiveName(tr, br);

    /// <summary>The entity's bounding box, or null when it has none (e.g. empty text).</summary>
    public static Extents3d? Extents(Entity e)
    {
        try { return e.GeometricExtents; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }

    /// <summary>The sheet frame when there is no KOP: the biggest block insert on the sheet.</summary>
    public static Extents3d? FrameExtents(Transaction tr, ObjectId space)
    {
        Extents3d? best = null;
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space, OpenMode.ForRead))
            if (id.ObjectClass.DxfName == "INSERT" && Extents((Entity)tr.GetObject(id, OpenMode.ForRead)) is { } e
                && (best is not { } b || Area(e) > Area(b)))
                best = e;
        return best;
    }

    static double Area(Extents3d e) => (e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y);

    /// <summary>The viewport that shows the map: the biggest one. With more than
    /// one, the first is the paper's own view and is left out.</summary>
    public static Viewport? MainViewport(Transaction tr, ObjectId space, OpenMode mode = OpenMode.ForRead)
    {
        List<Viewport> vps = ((BlockTableRecord)tr.GetObject(space, OpenMode.ForRead)).Cast<ObjectId>()
            .Where(id => id.ObjectClass.DxfName == "VIEWPORT")
            .Select(id => (Viewport)tr.GetObject(id, mode)).ToList();
        return vps.Skip(vps.Count > 1 ? 1 : 0).MaxBy(v => v.Width * v.Height);
    }

    /// <summary>The model point at the middle of the viewport's view (a plan view).</summary>
    public static Point3d ViewCenterWorld(Viewport vp) =>
        new(vp.ViewTarget.X + vp.ViewCenter.X, vp.ViewTarget.Y + vp.ViewCenter.Y, 0);

    /// <summary>Whether the model point lies inside the viewport's view.</summary>
    public static bool Shows(Viewport vp, double x, double y)
    {
        Point3d c = ViewCenterWorld(vp);
        double halfH = vp.ViewHeight / 2, halfW = vp.ViewHeight * vp.Width / Math.Max(vp.Height, 1e-9) / 2;
        return Math.Abs(x - c.X) <= halfW && Math.Abs(y - c.Y) <= halfH;
    }

    /// <summary>Centres the view on the box at the smallest standard scale that
    /// shows it whole (Kop.FitScale) and returns that scale.</summary>
    public static int ZoomTo(Viewport vp, double x0, double y0, double x1, double y1)
    {
        int scale = Kop.FitScale(Math.Abs(x1 - x0), Math.Abs(y1 - y0), vp.Width, vp.Height);
        CenterAt(vp, (x0 + x1) / 2, (y0 + y1) / 2, scale);
        return scale;
    }

    /// <summary>Centres the view on the model point at 1:<paramref name="scale"/>.</summary>
    public static void CenterAt(Viewport vp, double x, double y, double scale)
    {
        vp.ViewCenter = new Point2d(x - vp.ViewTarget.X, y - vp.ViewTarget.Y);
        vp.ViewHeight = vp.Height * scale / 1000;
    }

    /// <summary>A new sheet <paramref name="name"/>, a copy of <paramref name="source"/>
    /// with everything on it.</summary>
    public static void CopyLayout(string source, string name) => LayoutManager.Current.CopyLayout(source, name);

    /// <summary>Narrows a text (width factor, down to 0.3) until it fits the cell
    /// it stands in: between the nearest vertical lines left and right of it, on
    /// the sheet or in its KOP.</summary>
    public static void FitName(Transaction tr, ObjectId space, ToolProfile p, DBText text)
    {
        Point3d at = CadUtil.TextPoint(text);
        List<double> walls = new();
        void Walls(ObjectId block, Matrix3d m)
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(block, OpenMode.ForRead))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Line l) continue;
                Point3d a = l.StartPoint.TransformBy(m), b = l.EndPoint.TransformBy(m);
                if (Math.Abs(a.X - b.X) < 0.01 && Math.Min(a.Y, b.Y) <= at.Y && Math.Max(a.Y, b.Y) >= at.Y) walls.Add(a.X);
            }
        }
        Walls(space, Matrix3d.Identity);
        if (FindKop(tr, space, p) is { } kop) Walls(kop.BlockTableRecord, kop.BlockTransform);
        double left = walls.Where(x => x < at.X).DefaultIfEmpty(double.NaN).Max();
        double right = walls.Where(x => x > at.X).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(left) || double.IsNaN(right)) return;
        double room = (right - left) * 0.96;
        for (int i = 0; i < 3 && Extents(text) is { } e; i++)
        {
            double width = e.MaxPoint.X - e.MinPoint.X;
            if (width <= room || width <= 0 || text.WidthFactor <= 0.3) break;
            text.WidthFactor = Math.Max(text.WidthFactor * room / width, 0.3);
            if (!text.IsDefaultAlignment) text.AdjustAlignment(space.Database);
        }
    }

    /// <summary>
    /// Fills the KOP's fields, matched by tag: PAGE (when a page is given), the
    /// date (a tag ending in DATE), the drawing type (DRAWING TYPE: AS PLAN or AS
    /// BUILT), each FDTn field with that FDT's coordinates and the site's fields
    /// (Kop.SiteFields). Other fields keep their values.
    /// </summary>
    public static void FillKop(Transaction tr, Database db, ObjectId space, BlockReference kop, string? page, string date,
        bool asBuilt, IReadOnlyDictionary<int, string>? coords = null, IReadOnlyDictionary<string, string>? site = null)
    {
        foreach (ObjectId id in CadUtil.AttributeIds(kop))
        {
            AttributeReference a = (AttributeReference)tr.GetObject(id, OpenMode.ForRead);
            string key = Key(a.Tag);
            string? value = key == "PAGE" ? page
                : key.EndsWith("DATE", StringComparison.Ordinal) ? date
                : key == "DRAWINGTYPE" ? Kop.DrawingType(a.TextString, asBuilt)
                : Kop.FdtField(a.Tag) is int n ? (coords != null && coords.TryGetValue(n, out string? c) ? c : null)
                : site != null && site.TryGetValue(a.Tag.Trim(), out string? s) ? s : null;
            if (value == null || value == a.TextString) continue;
            a.UpgradeOpen();
            a.TextString = value;
            if (!a.IsDefaultAlignment) a.AdjustAlignment(db);
        }
    }

    /// <summary>The KOP's drawing type field ("AS PLAN DRAWING FTTH NETWORK"), "" when it has none.</summary>
    public static string DrawingField(Transaction tr, BlockReference kop) =>
        CadUtil.AttributeIds(kop).Select(id => (AttributeReference)tr.GetObject(id, OpenMode.ForRead))
            .FirstOrDefault(a => Key(a.Tag) == "DRAWINGTYPE")?.TextString ?? "";

    /// <summary>A tag upper-cased without spaces, dashes or underscores.</summary>
    static string Key(string tag) => Regex.Replace(tag.ToUpperInvariant(), "[^A-Z0-9]", "");

    /// <summary>
    /// Puts a KOP back on the numbered FDT sheets among <paramref name="layouts"/>
    /// that have lost theirs: a copy of the first such sheet's KOP, fields and all,
    /// at the same place, with its own PAGE (its place among the drawing's FDT
    /// sheets). Returns a line per sheet.
    /// </summary>
    public static List<string> PutKopsBack(Database db, IEnumerable<string> layouts, ToolProfile p)
    {
        List<string> lines = new();
        using Transaction tr = db.TransactionManager.StartTransaction();
        List<(string Name, ObjectId Space)> sheets = layouts
            .Where(n => Kop.SheetNumber(n, p.SummaryLayout) != null)
            .Select(n => (n, SummaryLayout.Space(tr, db, n) ?? ObjectId.Null))
            .Where(s => !s.Item2.IsNull).ToList();
        var source = sheets.Select(s => (s.Name, Kop: FindKop(tr, s.Space, p))).FirstOrDefault(s => s.Kop != null);
        if (source.Kop == null) return lines;
        List<int> order = ((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)).Cast<DBDictionaryEntry>()
            .Select(e => Kop.SheetNumber(e.Key, p.SummaryLayout)?.Item1).OfType<int>().Distinct().Order().ToList();
        foreach (var (name, space) in sheets.Where(s => FindKop(tr, s.Space, p) == null))
        {
            IdMapping map = new();
            db.DeepCloneObjects(new ObjectIdCollection { source.Kop.ObjectId }, space, map, false);
            BlockReference copy = (BlockReference)tr.GetObject(map[source.Kop.ObjectId].Value, OpenMode.ForWrite);
            CadUtil.SetAttribute(tr, copy, "PAGE", Kop.Page(order.IndexOf(Kop.SheetNumber(name, p.SummaryLayout)!.Value.Item1) + 1, order.Count));
            lines.Add(L.T($"Layout \"{name}\": KOP put back (copy of the one on \"{source.Name}\").",
                          $"Layout \"{name}\": KOP dipasang kembali (salinan dari \"{source.Name}\")."));
        }
        tr.Commit();
        return lines;
    }

    /// <summary>Logos and company text lying on the sheet over the KOP's company
    /// zone (not the KOP itself, not the summary table): (id, what, box).</summary>
    public static List<(ObjectId Id, string Name, Extents3d Extents)> VendorPaperItems(Transaction tr, ObjectId space,
        BlockReference kop, ToolProfile p)
    {
        Extents3d zone = CompanyZone;
        zone.TransformBy(kop.BlockTransform);
        List<(ObjectId, string, Extents3d)> items = new();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space, OpenMode.ForRead))
        {
            if (id == kop.ObjectId || tr.GetObject(id, OpenMode.ForRead) is not Entity e
                || Wildcard.IsMatch(e.Layer, p.SummaryLayer) || What(e) is not { } name) continue;
            if (Extents(e) is { } x && x.MinPoint.X >= zone.MinPoint.X - 1 && x.MinPoint.Y >= zone.MinPoint.Y - 1
                && x.MaxPoint.X <= zone.MaxPoint.X + 1 && x.MaxPoint.Y <= zone.MaxPoint.Y + 1)
                items.Add((id, name, x));
        }
        return items;
    }

    /// <summary>Logos (anywhere) and company text (in the company zone) inside a KOP block.</summary>
    public static List<(ObjectId Id, string Name, Extents3d Extents)> VendorBlockItems(Transaction tr, ObjectId block)
    {
        List<(ObjectId, string, Extents3d)> items = new();
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(block, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || e is BlockReference || What(e) is not { } name
                || Extents(e) is not { } x) continue;
            if (e is Ole2Frame or RasterImage || (x.MinPoint.X >= CompanyZone.MinPoint.X - 1
                && x.MinPoint.Y > CompanyZone.MinPoint.Y + 0.5 && x.MaxPoint.Y <= CompanyZone.MaxPoint.Y + 1))
                items.Add((id, name, x));
        }
        return items;
    }

    /// <summary>What a vendor item is: a logo, a block or a text; null for anything else.</summary>
    static string? What(Entity e) => e switch
    {
        AttributeDefinition => null,
        Ole2Frame or RasterImage => "logo (" + e.GetType().Name + ")",
        BlockReference br => "block " + br.Name,
        DBText t => "text \"" + t.TextString + "\"",
        MText m => "text \"" + m.Text + "\"",
        _ => null,
    };

    /// <summary>Moves, turns or scales an entity by the matrix.</summary>
    public static void Move(Entity e, Matrix3d m) => e.TransformBy(m);
}
