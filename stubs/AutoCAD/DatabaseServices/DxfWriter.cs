// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): writes a drawing as ASCII DXF.
using System.Collections;
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Writes header values, tables (layers, text styles, apps, dimension styles, block records), blocks, entities and
/// the objects (dictionaries, Xrecords, layouts, image definitions, geographic data), with xdata.
/// </summary>
internal sealed class DxfWriter
{
    private readonly StringBuilder _sb = new();
    private readonly Database _db;
    private DxfWriter(Database db) => _db = db;

    /// <summary>
    /// Output is always ASCII, AC1024 and round-trip precision here; AutoCAD's Database.DxfOut
    /// takes the precision and the version as arguments.
    /// </summary>
    public static string Write(Database db)
    {
        var w = new DxfWriter(db);
        w.All();
        return w._sb.ToString();
    }

    // ---- pairs ----

    internal void S(int code, string? value) => _sb.Append(code.ToString().PadLeft(3)).Append('\n').Append(Escape(value ?? "")).Append('\n');
    internal void D(int code, double value) => S(code, value.ToString("R", CultureInfo.InvariantCulture));
    internal void I(int code, long value) => S(code, value.ToString(CultureInfo.InvariantCulture));
    internal void H(int code, ObjectId id) => S(code, id.IsNull ? "0" : id.Handle.ToString());
    internal void P(int code, Point3d p) { D(code, p.X); D(code + 10, p.Y); D(code + 20, p.Z); }
    internal void P2(int code, double x, double y) { D(code, x); D(code + 10, y); }
    internal void V(int code, Vector3d v) => P(code, new Point3d(v.X, v.Y, v.Z));
    private static double Deg(double radians) => radians * 180 / Math.PI;

    /// <summary>Control characters as ^ and a letter (^J is a new line), a caret as "^ ".</summary>
    private static string Escape(string s)
    {
        if (!s.Any(c => c < ' ' || c == '^')) return s;
        var b = new StringBuilder();
        foreach (char c in s)
            b.Append(c == '^' ? "^ " : c < ' ' ? "^" + (char)(c + 64) : c.ToString());
        return b.ToString();
    }

    /// <summary>A typed value: points take three codes, ids their handle.</summary>
    internal void Typed(TypedValue tv)
    {
        switch (tv.Value)
        {
            case Point3d p: P(tv.TypeCode, p); break;
            case Point2d p: P2(tv.TypeCode, p.X, p.Y); break;
            case ObjectId id: H(tv.TypeCode, id); break;
            case double d: D(tv.TypeCode, d); break;
            case bool b: I(tv.TypeCode, b ? 1 : 0); break;
            case IFormattable f: S(tv.TypeCode, f.ToString(null, CultureInfo.InvariantCulture)); break;
            default: S(tv.TypeCode, tv.Value?.ToString()); break;
        }
    }

    private void XData(DBObject o)
    {
        foreach (KeyValuePair<string, TypedValue[]> kv in o.Xd)
        {
            S(1001, kv.Key);
            foreach (TypedValue tv in kv.Value) Typed(tv);
        }
    }

    /// <summary>Type, handle and owner of an object.</summary>
    private void Head(string type, DBObject o, int handleCode = 5)
    {
        S(0, type);
        H(handleCode, o.ObjectId);
        H(330, o.Owner);
    }

    private T? Get<T>(ObjectId id) where T : DBObject => id.Target is T { IsErased: false } t ? t : null;

    // ---- sections ----

    private void All()
    {
        Header();
        Tables();
        Blocks();
        S(0, "SECTION"); S(2, "ENTITIES");
        foreach (string name in new[] { BlockTableRecord.ModelSpace, BlockTableRecord.PaperSpace })
            if (Get<BlockTable>(_db.BlockTableId)?.Find(name) is BlockTableRecord btr)
                foreach (ObjectId id in btr) Entity((Entity)id.Target!);
        S(0, "ENDSEC");
        Objects();
        S(0, "EOF");
    }

    private void Header()
    {
        S(0, "SECTION"); S(2, "HEADER");
        S(9, "$ACADVER"); S(1, "AC1024");
        S(9, "$HANDSEED"); S(5, (_db.Objects.Select(o => o.H).DefaultIfEmpty(0).Max() + 1).ToString("X"));
        S(9, "$EXTMIN"); P(10, _db.Extmin);
        S(9, "$EXTMAX"); P(10, _db.Extmax);
        S(9, "$TEXTSTYLE"); S(7, Get<SymbolTableRecord>(_db.Textstyle)?.Name ?? "Standard");
        S(9, "$DIMSTYLE"); S(2, Get<SymbolTableRecord>(_db.Dimstyle)?.Name ?? "Standard");
        S(9, "$DIMSCALE"); D(40, _db.Dimscale);
        S(9, "$DIMTXT"); D(40, _db.Dimtxt);
        S(9, "$DIMCLRD"); I(70, _db.Dimclrd.ColorIndex);
        foreach (DictionaryEntry e in _db.SummaryInfo.Custom)
        {
            S(9, "$CUSTOMPROPERTYTAG"); S(1, e.Key.ToString());
            S(9, "$CUSTOMPROPERTY"); S(1, e.Value?.ToString());
        }
        S(0, "ENDSEC");
    }

    private void Tables()
    {
        S(0, "SECTION"); S(2, "TABLES");
        Table("LTYPE", null, _ => { });
        Table("LAYER", Get<SymbolTable>(_db.LayerTableId), r =>
        {
            var l = (LayerTableRecord)r;
            S(100, "AcDbLayerTableRecord"); S(2, l.Name);
            I(70, (l.IsFrozen ? 1 : 0) | (l.IsLocked ? 4 : 0));
            I(62, l.IsOff ? -l.Color.ColorIndex : l.Color.ColorIndex);
            S(6, "Continuous");
            I(290, l.IsPlottable ? 1 : 0);
            I(370, (int)l.LineWeight);
        });
        Table("STYLE", Get<SymbolTable>(_db.TextStyleTableId), r =>
        {
            var s = (TextStyleTableRecord)r;
            S(100, "AcDbTextStyleTableRecord"); S(2, s.Name); I(70, s.IsShapeFile ? 1 : 0);
            D(40, s.TextSize); D(41, s.XScale); D(50, Deg(s.ObliquingAngle)); I(71, 0); D(42, 2.5);
            S(3, s.FileName); S(4, s.BigFontFileName);
        });
        Table("APPID", Get<SymbolTable>(_db.RegAppTableId), r => { S(100, "AcDbRegAppTableRecord"); S(2, r.Name); I(70, 0); });
        Table("DIMSTYLE", Get<SymbolTable>(_db.DimStyleTableId), r => { S(100, "AcDbDimStyleTableRecord"); S(2, r.Name); I(70, 0); }, 105);
        Table("BLOCK_RECORD", Get<SymbolTable>(_db.BlockTableId), r =>
        {
            S(100, "AcDbBlockTableRecord"); S(2, r.Name); H(340, ((BlockTableRecord)r).Layout);
        });
        S(0, "ENDSEC");
    }

    private void Table(string type, SymbolTable? table, Action<SymbolTableRecord> body, int handleCode = 5)
    {
        S(0, "TABLE"); S(2, type);
        if (table is not null) H(5, table.ObjectId);
        S(330, "0"); S(100, "AcDbSymbolTable");
        List<SymbolTableRecord> records = table?.Cast<ObjectId>().Select(id => (SymbolTableRecord)id.Target!).ToList() ?? [];
        I(70, records.Count);
        foreach (SymbolTableRecord r in records)
        {
            Head(type, r, handleCode);
            S(100, "AcDbSymbolTableRecord");
            body(r);
            XData(r);
        }
        S(0, "ENDTAB");
    }

    private void Blocks()
    {
        S(0, "SECTION"); S(2, "BLOCKS");
        foreach (ObjectId id in Get<BlockTable>(_db.BlockTableId) ?? [])
        {
            var btr = (BlockTableRecord)id.Target!;
            bool inEntities = btr.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)
                              || btr.Name.Equals(BlockTableRecord.PaperSpace, StringComparison.OrdinalIgnoreCase);
            S(0, "BLOCK"); H(330, btr.ObjectId); S(100, "AcDbEntity"); S(8, "0"); S(100, "AcDbBlockBegin");
            S(2, btr.Name); I(70, btr.IsAnonymous ? 1 : btr.HasAttributeDefinitions ? 2 : 0); P(10, btr.Origin); S(3, btr.Name); S(1, btr.PathName);
            if (btr.Comments.Length > 0) S(4, btr.Comments);
            if (!inEntities)
                foreach (ObjectId e in btr) Entity((Entity)e.Target!);
            S(0, "ENDBLK"); H(330, btr.ObjectId); S(100, "AcDbEntity"); S(8, "0"); S(100, "AcDbBlockEnd");
        }
        S(0, "ENDSEC");
    }

    // ---- entities ----

    private void Common(string type, Entity e)
    {
        Head(type, e);
        S(100, "AcDbEntity");
        if (e.Owner.Target is BlockTableRecord { IsLayout: true } space && !space.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase)) I(67, 1);
        S(8, e.Layer);
        if (!e.Linetype.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) S(6, e.Linetype);
        if (!e.Color.IsByLayer) I(62, e.Color.ColorIndex);
        if (e.LineWeight != LineWeight.ByLayer) I(370, (int)e.LineWeight);
        if (!e.Visible) I(60, 1);
    }

    private void Text(DBText t, string subclass)
    {
        S(100, "AcDbText");
        P(10, t.Position); D(40, t.Height); S(1, t.TextString); D(50, Deg(t.Rotation));
        D(41, t.WidthFactor); D(51, Deg(t.Oblique));
        S(7, Get<SymbolTableRecord>(t.TextStyleId)?.Name ?? "Standard");
        I(72, (int)t.HorizontalMode);
        if (!t.IsDefaultAlignment) P(11, t.AlignmentPoint);
        S(100, subclass);
    }

    private void Entity(Entity e)
    {
        switch (e)
        {
            case Line l:
                Common("LINE", e); S(100, "AcDbLine"); P(10, l.StartPoint); P(11, l.EndPoint);
                break;
            case Polyline pl:
                Common("LWPOLYLINE", e); S(100, "AcDbPolyline"); I(90, pl.NumberOfVertices); I(70, pl.Closed ? 1 : 0); D(38, pl.Elevation);
                foreach (Polyline.Vertex v in pl.Vertices)
                {
                    P2(10, v.P.X, v.P.Y);
                    if (v.StartWidth != 0 || v.EndWidth != 0) { D(40, v.StartWidth); D(41, v.EndWidth); }
                    if (v.Bulge != 0) D(42, v.Bulge);
                }
                break;
            case Arc a:
                Common("ARC", e); S(100, "AcDbCircle"); P(10, a.Center); D(40, a.Radius);
                S(100, "AcDbArc"); D(50, Deg(a.StartAngle)); D(51, Deg(a.EndAngle));
                break;
            case Circle c:
                Common("CIRCLE", e); S(100, "AcDbCircle"); P(10, c.Center); D(40, c.Radius);
                break;
            case DBPoint p:
                Common("POINT", e); S(100, "AcDbPoint"); P(10, p.Position);
                break;
            case AttributeDefinition ad:
                Common("ATTDEF", e); Text(ad, "AcDbAttributeDefinition");
                S(3, ad.Prompt); S(2, ad.Tag); I(70, (ad.Invisible ? 1 : 0) | (ad.Constant ? 2 : 0) | (ad.Preset ? 8 : 0)); I(74, (int)ad.VerticalMode);
                break;
            case AttributeReference ar:
                Common("ATTRIB", e); Text(ar, "AcDbAttribute");
                S(2, ar.Tag); I(70, ar.Invisible ? 1 : 0); I(74, (int)ar.VerticalMode);
                break;
            case DBText t:
                Common("TEXT", e); Text(t, "AcDbText"); I(73, (int)t.VerticalMode);
                break;
            case MText m:
                Common("MTEXT", e); S(100, "AcDbMText");
                P(10, m.Location); D(40, m.TextHeight); D(41, m.Width); I(71, (int)m.Attachment);
                for (int i = 0; i < m.Contents.Length || i == 0; i += 250)
                    S(i + 250 < m.Contents.Length ? 3 : 1, m.Contents.Substring(i, Math.Min(250, m.Contents.Length - i)));
                S(7, Get<SymbolTableRecord>(m.TextStyleId)?.Name ?? "Standard"); D(50, m.Rotation);
                break;
            case BlockReference br:
                List<AttributeReference> atts = br.Attributes.Select(id => Get<AttributeReference>(id)).OfType<AttributeReference>().ToList();
                Common("INSERT", e); S(100, "AcDbBlockReference");
                if (atts.Count > 0) I(66, 1);
                S(2, br.Name); P(10, br.Position); D(41, br.ScaleFactors.X); D(42, br.ScaleFactors.Y); D(43, br.ScaleFactors.Z); D(50, Deg(br.Rotation));
                XData(e);
                foreach (DynamicBlockReferenceProperty p in br.DynProps)
                {
                    // dynamic properties are kept as xdata of an application of their own
                    S(1001, "STANDIN_DYNPROP"); S(1000, p.PropertyName); S(1000, p.Value?.ToString());
                    foreach (object v in p.AllowedValues) S(1000, v?.ToString());
                }
                foreach (AttributeReference a in atts) Entity(a);
                if (atts.Count > 0) { S(0, "SEQEND"); H(330, br.ObjectId); S(100, "AcDbEntity"); S(8, br.Layer); }
                return;
            case Hatch h:
                Common("HATCH", e); S(100, "AcDbHatch"); P(10, new Point3d(0, 0, h.Elevation)); V(210, Vector3d.ZAxis);
                S(2, h.PatternName); I(70, h.PatternName.Equals("SOLID", StringComparison.OrdinalIgnoreCase) ? 1 : 0); I(71, 0); I(91, h.Loops.Count);
                foreach ((Point2d[] pts, double[] bulges) in h.Loops)
                {
                    bool hasBulges = bulges.Any(b => b != 0);
                    I(92, 2); I(72, hasBulges ? 1 : 0); I(73, 1); I(93, pts.Length);
                    for (int i = 0; i < pts.Length; i++)
                    {
                        P2(10, pts[i].X, pts[i].Y);
                        if (hasBulges) D(42, i < bulges.Length ? bulges[i] : 0);
                    }
                    I(97, 0);
                }
                I(75, 0); I(76, (int)h.PatternType); I(98, 0);
                break;
            case AlignedDimension ad:
                Common("DIMENSION", e); S(100, "AcDbDimension"); P(10, ad.DimLinePoint); S(1, ad.DimensionText); I(70, 1);
                S(3, Get<SymbolTableRecord>(ad.DimensionStyle)?.Name ?? "Standard");
                S(100, "AcDbAlignedDimension"); P(13, ad.XLine1Point); P(14, ad.XLine2Point);
                break;
            case ArcDimension d:
                Common("ARC_DIMENSION", e); S(100, "AcDbDimension"); P(10, d.ArcPoint); S(1, d.DimensionText); I(70, 5);
                S(3, Get<SymbolTableRecord>(d.DimensionStyle)?.Name ?? "Standard");
                S(100, "AcDbArcDimension"); P(13, d.XLine1Point); P(14, d.XLine2Point); P(15, d.Center);
                break;
            case RasterImage img:
                Common("IMAGE", e); S(100, "AcDbRasterImage"); P(10, img.Origin);
                Vector2d px = (img.ImageDefId.Target as RasterImageDef)?.Size ?? new Vector2d(1, 1);
                V(11, img.U / px.X); V(12, img.V / px.Y); P2(13, px.X, px.Y);
                H(340, img.ImageDefId); I(70, 7); I(280, img.Clip.Length > 0 ? 1 : 0);
                I(281, img.Brightness); I(282, img.Contrast); I(283, img.Fade);
                I(71, img.Clip.Length == 2 ? 1 : 2); I(91, img.Clip.Length);
                foreach (Point2d c in img.Clip) P2(14, c.X, c.Y);
                break;
            case Viewport vp:
                Common("VIEWPORT", e); S(100, "AcDbViewport"); P(10, vp.CenterPoint); D(40, vp.Width); D(41, vp.Height);
                I(68, vp.On ? 1 : 0); I(69, 0); P2(12, vp.ViewCenter.X, vp.ViewCenter.Y); V(16, vp.ViewDirection); P(17, vp.ViewTarget);
                D(45, vp.ViewHeight); D(51, Deg(vp.TwistAngle)); I(90, vp.Locked ? 16384 : 0);
                foreach (ObjectId l in vp.Frozen) H(341, l);
                break;
            case Ole2Frame f:
                Common("OLE2FRAME", e); S(100, "AcDbOle2Frame"); I(70, 2); P(10, f.Position3d.UpperLeft); P(11, f.Position3d.LowerRight);
                P(12, f.Position3d.UpperRight); P(13, f.Position3d.LowerLeft); I(71, f.LockAspect ? 1 : 0);
                break;
            case Polyline2d p2:
                Common("POLYLINE", e); S(100, "AcDb2dPolyline"); I(66, 1); P(10, new Point3d(0, 0, p2.Elevation)); I(70, p2.Closed ? 1 : 0); I(75, (int)p2.PolyType);
                XData(e);
                foreach (ObjectId id in p2)
                {
                    var v = (Vertex2d)id.Target!;
                    Common("VERTEX", v); S(100, "AcDbVertex"); S(100, "AcDb2dVertex"); P(10, v.Position); D(42, v.Bulge);
                    I(70, v.VertexType == Vertex2dType.SplineControlVertex ? 16 : 0);
                    XData(v);
                }
                S(0, "SEQEND"); H(330, p2.ObjectId); S(100, "AcDbEntity"); S(8, p2.Layer);
                return;
            case Polyline3d p3:
                Common("POLYLINE", e); S(100, "AcDb3dPolyline"); I(66, 1); P(10, Point3d.Origin); I(70, 8 | (p3.Closed ? 1 : 0));
                XData(e);
                foreach (Point3d v in p3.Points) { S(0, "VERTEX"); H(330, p3.ObjectId); S(100, "AcDbEntity"); S(8, p3.Layer); S(100, "AcDb3dPolylineVertex"); P(10, v); I(70, 32); }
                S(0, "SEQEND"); H(330, p3.ObjectId); S(100, "AcDbEntity"); S(8, p3.Layer);
                return;
            default:
                return;   // rays, xlines: nothing the plug-in saves
        }
        XData(e);
    }

    // ---- objects ----

    private void Objects()
    {
        S(0, "SECTION"); S(2, "OBJECTS");
        IEnumerable<DBObject> all = _db.Objects.Where(o => !o.IsErased && o is DBDictionary or Xrecord or Layout or RasterImageDef or GeoLocationData)
            .OrderBy(o => o.H != _db.NamedObjectsDictionaryId.H).ThenBy(o => o.H).ToList();
        foreach (DBObject o in all)
        {
            switch (o)
            {
                case DBDictionary d:
                    Head("DICTIONARY", d); S(100, "AcDbDictionary"); I(281, 1);
                    foreach (DBDictionaryEntry en in d) { S(3, en.Key); H(350, en.Value); }
                    break;
                case Xrecord x:
                    Head("XRECORD", x); S(100, "AcDbXrecord"); I(280, 1);
                    foreach (TypedValue tv in x.Values) Typed(tv);
                    break;
                case Layout l:
                    Head("LAYOUT", l); S(100, "AcDbPlotSettings"); S(1, ""); S(2, l.PlotConfigurationName); S(4, l.CanonicalMediaName);
                    S(7, l.CurrentStyleSheet); I(72, (int)l.PlotPaperUnits); I(73, (int)l.PlotRotation); I(74, (int)l.PlotType);
                    P2(46, l.PlotOrigin.X, l.PlotOrigin.Y); D(48, l.PlotWindowArea.MinPoint.X); D(49, l.PlotWindowArea.MinPoint.Y);
                    D(140, l.PlotWindowArea.MaxPoint.X); D(141, l.PlotWindowArea.MaxPoint.Y); I(75, (int)l.StdScaleType);
                    I(70, (l.PrintLineweights ? 128 : 0) | (l.PlotPlotStyles ? 32 : 0) | (l.PlotCentered ? 4 : 0) | (l.UseStandardScale ? 16 : 0));
                    S(100, "AcDbLayout"); S(1, l.LayoutName); I(70, 1); I(71, l.TabOrder);
                    P2(10, l.Limits.MinPoint.X, l.Limits.MinPoint.Y); P2(11, l.Limits.MaxPoint.X, l.Limits.MaxPoint.Y);
                    H(330, l.BlockTableRecordId);
                    break;
                case RasterImageDef def:
                    Head("IMAGEDEF", def); S(100, "AcDbRasterImageDef"); I(90, 0); S(1, def.SourceFileName);
                    P2(10, def.Size.X, def.Size.Y); I(280, def.IsLoaded ? 1 : 0);
                    break;
                case GeoLocationData g:
                    Head("GEODATA", g); S(100, "AcDbGeoData"); I(90, 3); H(330, g.BlockTableRecordId); I(70, (int)g.TypeOfCoordinates);
                    P(10, g.DesignPoint); P(11, g.ReferencePoint); I(91, (int)g.HorizontalUnits); I(92, (int)g.VerticalUnits);
                    P2(12, g.NorthDirectionVector.X, g.NorthDirectionVector.Y); I(95, (int)g.ScaleEstimationMethod); S(303, g.CoordinateSystem);
                    break;
            }
            XData(o);
        }
        S(0, "ENDSEC");
    }
}
