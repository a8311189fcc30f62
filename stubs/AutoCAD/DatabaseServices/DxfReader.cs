// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): reads an ASCII DXF into a drawing.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// Reads what <see cref="DxfWriter"/> writes, and the same parts of a DXF from another program: handles are kept,
/// unknown entities and objects are skipped.
/// </summary>
internal sealed class DxfReader
{
    /// <summary>One record: a type (code 0) and its pairs, without 102 groups.</summary>
    private sealed class Rec(string type, List<(int C, string V)> pairs)
    {
        public string Type { get; } = type;
        public List<(int C, string V)> P { get; } = pairs;
        public string? Str(int code)
        {
            foreach ((int c, string v) in P)
                if (c == code) return v;
            return null;
        }
        public string Str(int code, string def) => Str(code) ?? def;
        public double Dbl(int code, double def = 0) => Str(code) is { } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : def;
        public int Int(int code, int def = 0) => Str(code) is { } s && long.TryParse(s.Trim(), out long i) ? (int)i : def;
        public long Hex(int code) => Str(code) is { } s && long.TryParse(s.Trim(), NumberStyles.HexNumber, null, out long h) ? h : 0;
        public Point3d Pt(int code) => new(Dbl(code), Dbl(code + 10), Dbl(code + 20));
        public Point2d Pt2(int code) => new(Dbl(code), Dbl(code + 10));
        /// <summary>The pairs after a subclass marker (100), up to the next one or the xdata.</summary>
        public Rec Sub(string marker)
        {
            int i = P.FindIndex(p => p.C == 100 && p.V == marker);
            if (i < 0) return this;
            return new Rec(Type, P.Skip(i + 1).TakeWhile(p => p.C != 100 && p.C < 1000).ToList());
        }
    }

    private readonly Database _db;
    private readonly Dictionary<string, List<Rec>> _sections = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _layersUsed = new(StringComparer.OrdinalIgnoreCase);
    private DxfReader(Database db) => _db = db;

    public static void Read(Database db, string text)
    {
        var r = new DxfReader(db);
        r.Split(text);
        r.All();
    }

    // ---- parsing ----

    private static string Unescape(string s)
    {
        if (!s.Contains('^')) return s;
        var b = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '^' && i + 1 < s.Length) { b.Append(s[i + 1] == ' ' ? '^' : (char)(s[i + 1] - 64)); i++; }
            else b.Append(s[i]);
        }
        return b.ToString();
    }

    private void Split(string text)
    {
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        List<(int, string)> pairs = [];
        for (int i = 0; i + 1 < lines.Length; i += 2)
        {
            // A binary DXF fails here as well. AutoCAD's DXF import reads both ASCII and binary
            // files.
            if (!int.TryParse(lines[i].Trim(), out int code))
                throw new Runtime.Exception(ErrorStatus.FilerError, "Not an ASCII DXF file (a real DWG can't be read here)");
            pairs.Add((code, Unescape(code is >= 0 and <= 9 ? lines[i + 1].Trim() : lines[i + 1].TrimEnd())));
        }
        string? section = null;
        List<(int C, string V)>? current = null;
        string type = "";
        bool inGroup = false;
        foreach ((int c, string v) in pairs)
        {
            if (c == 0)
            {
                if (current is not null && section is not null) _sections[section].Add(new Rec(type, current));
                current = null;
                if (v == "EOF") break;
                if (v == "ENDSEC") { section = null; continue; }
                type = v;
                current = [];
                inGroup = false;
                continue;
            }
            if (current is null) continue;
            if (type == "SECTION" && c == 2) { section = type = v; _sections[v] = []; continue; }
            if (c == 102) { inGroup = v.StartsWith('{'); continue; }
            if (!inGroup && c != 999) current.Add((c, v));
        }
    }

    private List<Rec> Section(string name) => _sections.GetValueOrDefault(name) ?? [];

    private ObjectId Id(long handle) => handle == 0 ? ObjectId.Null : new ObjectId(_db, handle);

    private ObjectId Add(DBObject o, ObjectId owner, long handle) => _db.Add(o, owner, handle);

    /// <summary>Typed values from pairs (points gather their Y and Z codes).</summary>
    private List<TypedValue> Typed(IEnumerable<(int C, string V)> source)
    {
        var pairs = source.ToList();
        List<TypedValue> values = [];
        for (int i = 0; i < pairs.Count; i++)
        {
            (int c, string v) = pairs[i];
            double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (c is >= 10 and <= 18 or >= 1010 and <= 1013)
            {
                double y = i + 1 < pairs.Count && pairs[i + 1].C == c + 10 ? Num(pairs[++i].V) : 0;
                double z = i + 1 < pairs.Count && pairs[i + 1].C == c + 20 ? Num(pairs[++i].V) : 0;
                values.Add(new TypedValue(c, new Point3d(Num(v), y, z)));
            }
            else if (c is >= 38 and <= 59 or >= 110 and <= 149 or >= 210 and <= 239 or >= 460 and <= 469 or >= 1040 and <= 1042)
                values.Add(new TypedValue(c, Num(v)));
            else if (c is >= 60 and <= 79 or >= 170 and <= 179 or >= 270 and <= 289 or >= 370 and <= 389 or >= 400 and <= 409 or >= 1060 and <= 1070)
                values.Add(new TypedValue(c, short.Parse(v.Trim(), CultureInfo.InvariantCulture)));
            else if (c is >= 90 and <= 99 or >= 420 and <= 429 or >= 440 and <= 449 or 1071)
                values.Add(new TypedValue(c, int.Parse(v.Trim(), CultureInfo.InvariantCulture)));
            else if (c is >= 160 and <= 169 or >= 450 and <= 459)
                values.Add(new TypedValue(c, long.Parse(v.Trim(), CultureInfo.InvariantCulture)));
            else if (c is >= 290 and <= 299)
                values.Add(new TypedValue(c, v.Trim() != "0"));
            else if (c is >= 320 and <= 369 or >= 390 and <= 399 or >= 480 and <= 481)
                values.Add(new TypedValue(c, Id(long.TryParse(v.Trim(), NumberStyles.HexNumber, null, out long h) ? h : 0)));
            else
                values.Add(new TypedValue(c, v));
        }
        return values;
    }

    /// <summary>The record's xdata, by application.</summary>
    private void XData(Rec r, DBObject o)
    {
        int start = r.P.FindIndex(p => p.C == 1001);
        if (start < 0) return;
        var values = Typed(r.P.Skip(start));
        if (o is BlockReference br)
        {
            // dynamic properties come back from an application of their own
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i].TypeCode != 1001 || (string)values[i].Value != "STANDIN_DYNPROP") continue;
                int end = values.FindIndex(i + 1, v => v.TypeCode == 1001);
                if (end < 0) end = values.Count;
                List<object> group = values.Skip(i + 1).Take(end - i - 1).Select(v => v.Value).ToList();
                if (group.Count >= 2) br.DynProps.Add(new DynamicBlockReferenceProperty((string)group[0], group[1], group.Skip(2).ToArray()));
                values.RemoveRange(i, end - i);
                i--;
            }
        }
        o.XData = new ResultBuffer(values.ToArray());
    }

    // ---- sections ----

    private void All()
    {
        long max = _sections.Values.SelectMany(s => s).SelectMany(r => r.P.Where(p => p.C is 5 or 105))
            .Select(p => long.TryParse(p.V.Trim(), NumberStyles.HexNumber, null, out long h) ? h : 0).DefaultIfEmpty(0).Max();
        _db.Reserve(max);
        Tables();
        Objects();
        _db.EnsureDefaults();
        Header();
        Blocks();
        var bt = (BlockTable)_db.BlockTableId.Target!;
        var ms = (BlockTableRecord)bt.Find(BlockTableRecord.ModelSpace)!;
        var ps = (BlockTableRecord)bt.Find(BlockTableRecord.PaperSpace)!;
        Entities(Section("ENTITIES"), r => Id(r.Hex(330)).Target as BlockTableRecord ?? (r.Int(67) == 1 ? ps : ms));
        var layers = (LayerTable)_db.LayerTableId.Target!;
        foreach (string name in _layersUsed.Where(n => !layers.Has(n)))
            layers.Add(new LayerTableRecord { Name = name });
    }

    private void Header()
    {
        List<(int C, string V)> pairs = Section("HEADER").SelectMany(r => r.P).ToList();
        string? customTag = null;
        for (int i = 0; i < pairs.Count; i++)
        {
            if (pairs[i].C != 9) continue;
            var rec = new Rec("", pairs.Skip(i + 1).TakeWhile(p => p.C != 9).ToList());
            // Only these header variables are taken and all others are ignored. AutoCAD reads the
            // whole header.
            switch (pairs[i].V)
            {
                case "$EXTMIN": _db.Extmin = rec.Pt(10); break;
                case "$EXTMAX": _db.Extmax = rec.Pt(10); break;
                case "$TEXTSTYLE" when Find(_db.TextStyleTableId, rec.Str(7, "")) is { } ts: _db.Textstyle = ts; break;
                case "$DIMSTYLE" when Find(_db.DimStyleTableId, rec.Str(2, "")) is { } ds: _db.Dimstyle = ds; break;
                case "$DIMSCALE": _db.Dimscale = rec.Dbl(40, 1); break;
                case "$DIMTXT": _db.Dimtxt = rec.Dbl(40, 2.5); break;
                case "$DIMCLRD": _db.Dimclrd = Color.FromIndex(rec.Int(70)); break;
                case "$CUSTOMPROPERTYTAG": customTag = rec.Str(1, ""); break;
                case "$CUSTOMPROPERTY" when customTag is not null: _db.SummaryInfo.Custom[customTag] = rec.Str(1, ""); customTag = null; break;
            }
        }
    }

    private static ObjectId? Find(ObjectId table, string name) => (table.Target as SymbolTable)?.Find(name)?.ObjectId;

    private void Tables()
    {
        SymbolTable? table = null;
        foreach (Rec r in Section("TABLES"))
        {
            if (r.Type == "TABLE")
            {
                long h = r.Hex(5);
                table = r.Str(2, "") switch
                {
                    "LAYER" => _db.Table<LayerTable>(ref _db.LayerTableIdValue, h),
                    "STYLE" => _db.Table<TextStyleTable>(ref _db.TextStyleTableIdValue, h),
                    "APPID" => _db.Table<RegAppTable>(ref _db.RegAppTableIdValue, h),
                    "DIMSTYLE" => _db.Table<DimStyleTable>(ref _db.DimStyleTableIdValue, h),
                    "BLOCK_RECORD" => _db.Table<BlockTable>(ref _db.BlockTableIdValue, h),
                    _ => null,
                };
                continue;
            }
            if (r.Type == "ENDTAB" || table is null) { table = null; continue; }
            string name = r.Str(2, "");
            SymbolTableRecord? rec = r.Type switch
            {
                "LAYER" => new LayerTableRecord
                {
                    IsFrozen = (r.Int(70) & 1) != 0, IsLocked = (r.Int(70) & 4) != 0, Color = Color.FromIndex(r.Int(62, 7)), IsOff = r.Int(62, 7) < 0,
                    IsPlottable = r.Int(290, 1) != 0, LineWeight = (LineWeight)r.Int(370, -3),
                },
                "STYLE" => new TextStyleTableRecord
                {
                    FileName = r.Str(3, ""), BigFontFileName = r.Str(4, ""), TextSize = r.Dbl(40), XScale = r.Dbl(41, 1),
                    ObliquingAngle = r.Dbl(50) * Math.PI / 180, IsShapeFile = (r.Int(70) & 1) != 0,
                },
                "APPID" => new RegAppTableRecord(),
                "DIMSTYLE" => new DimStyleTableRecord(),
                "BLOCK_RECORD" => new BlockTableRecord { Layout = Id(r.Hex(340)) },
                _ => null,
            };
            if (rec is null || name.Length == 0 || table.Has(name)) continue;
            rec.Name = name;
            table.Records.Add(Add(rec, table.ObjectId, r.Hex(r.Type == "DIMSTYLE" ? 105 : 5)));
            XData(r, rec);
        }
    }

    private void Objects()
    {
        foreach (Rec r in Section("OBJECTS"))
        {
            ObjectId owner = Id(r.Hex(330));
            DBObject? o;
            switch (r.Type)
            {
                case "DICTIONARY":
                    var d = new DBDictionary();
                    string? key = null;
                    foreach ((int c, string v) in r.P)
                    {
                        if (c == 3) key = v;
                        else if (c is 350 or 360 && key is not null) { d.Items.Add(new(key, Id(long.Parse(v.Trim(), NumberStyles.HexNumber)))); key = null; }
                    }
                    o = d;
                    break;
                case "XRECORD":
                    int at = r.P.FindIndex(p => p.C == 100 && p.V == "AcDbXrecord");
                    var data = r.P.Skip(at + 1).TakeWhile(p => p.C < 1000).ToList();
                    if (data.Count > 0 && data[0].C == 280) data.RemoveAt(0);
                    o = new Xrecord { Values = Typed(data).ToArray() };
                    break;
                case "LAYOUT":
                    Rec lay = r.Sub("AcDbLayout"), ps = r.Sub("AcDbPlotSettings");
                    o = new Layout
                    {
                        LayoutName = lay.Str(1, ""), TabOrder = lay.Int(71), Limits = new Extents2d(lay.Pt2(10), lay.Pt2(11)),
                        Block = Id(long.TryParse(r.P.LastOrDefault(p => p.C == 330).V?.Trim(), NumberStyles.HexNumber, null, out long b) ? b : 0),
                        PlotConfigurationName = ps.Str(2, "None"), CanonicalMediaName = ps.Str(4, ""), CurrentStyleSheet = ps.Str(7, ""),
                        PlotPaperUnits = (PlotPaperUnit)ps.Int(72, 1), PlotRotation = (PlotRotation)ps.Int(73), PlotType = (PlotType)ps.Int(74, 5),
                        PlotOrigin = ps.Pt2(46), StdScaleType = (StdScaleType)ps.Int(75, 16),
                        PlotWindowArea = new Extents2d(ps.Dbl(48), ps.Dbl(49), ps.Dbl(140), ps.Dbl(141)),
                        PrintLineweights = (ps.Int(70) & 128) != 0, PlotPlotStyles = (ps.Int(70) & 32) != 0,
                        PlotCentered = (ps.Int(70) & 4) != 0, UseStandardScale = (ps.Int(70) & 16) != 0,
                    };
                    ((Layout)o).ModelType = ((Layout)o).LayoutName.Equals("Model", StringComparison.OrdinalIgnoreCase);
                    break;
                case "IMAGEDEF":
                    var def = new RasterImageDef { SourceFileName = r.Str(1, ""), Size = new Vector2d(r.Dbl(10, 1), r.Dbl(20, 1)) };
                    o = def;
                    break;
                case "GEODATA":
                    string cs = string.Concat(r.P.Where(p => p.C is 303 or 301).Select(p => p.V));
                    if (cs.StartsWith('<') && Regex.Match(cs, "\\bid=\"([^\"]+)\"") is { Success: true } m) cs = m.Groups[1].Value;
                    o = new GeoLocationData
                    {
                        BlockTableRecordId = Id(long.TryParse(r.P.Where(p => p.C == 330).Skip(1).FirstOrDefault().V?.Trim(), NumberStyles.HexNumber, null, out long gb) ? gb : 0),
                        TypeOfCoordinates = (TypeOfCoordinates)r.Int(70, 1), DesignPoint = r.Pt(10), ReferencePoint = r.Pt(11),
                        HorizontalUnits = (UnitsValue)r.Int(91, 6), VerticalUnits = (UnitsValue)r.Int(92, 6),
                        NorthDirectionVector = new Vector2d(r.Dbl(12), r.Dbl(22, 1)), ScaleEstimationMethod = (ScaleEstimationMethod)r.Int(95, 1),
                        CoordinateSystem = cs,
                    };
                    break;
                // Other object types are dropped in this stub, while AutoCAD keeps them.
                default:
                    continue;
            }
            ObjectId id = Add(o, owner, r.Hex(5));
            if (_db.NodIdValue.IsNull && o is DBDictionary) _db.NodIdValue = id;
            XData(r, o);
        }
    }

    private void Blocks()
    {
        var bt = (BlockTable)_db.BlockTableId.Target!;
        List<Rec> recs = Section("BLOCKS");
        for (int i = 0; i < recs.Count; i++)
        {
            Rec r = recs[i];
            if (r.Type != "BLOCK") continue;
            string name = r.Str(2, "");
            if (name.Equals("$MODEL_SPACE", StringComparison.OrdinalIgnoreCase) || name.Equals("$PAPER_SPACE", StringComparison.OrdinalIgnoreCase))
                name = "*" + name[1..];   // R12 names
            if (bt.Find(name) is not BlockTableRecord btr)
            {
                btr = new BlockTableRecord { Name = name };
                bt.Records.Add(Add(btr, bt.ObjectId, r.Hex(330)));
            }
            btr.Origin = r.Pt(10);
            btr.PathName = (r.Int(70) & 4) != 0 ? r.Str(1, "") : "";
            btr.Comments = r.Str(4, "");
            int end = recs.FindIndex(i + 1, x => x.Type == "ENDBLK");
            if (end < 0) end = recs.Count;
            Entities(recs.GetRange(i + 1, end - i - 1), _ => btr);
            i = end;
        }
    }

    // ---- entities ----

    private void Entities(List<Rec> recs, Func<Rec, BlockTableRecord> ownerOf)
    {
        for (int i = 0; i < recs.Count; i++)
        {
            Rec r = recs[i];
            // attributes and vertices are read with their insert or polyline (those of a skipped one are skipped too)
            if (r.Type is "ATTRIB" or "VERTEX" or "SEQEND") continue;
            Entity? e = Make(r);
            if (e is null) continue;
            BlockTableRecord owner = ownerOf(r);
            owner.Entities.Add(Add(e, owner.ObjectId, r.Hex(5)));
            Look(r, e);
            if (r.Type is "INSERT" or "POLYLINE")
            {
                for (; i + 1 < recs.Count && recs[i + 1].Type is "ATTRIB" or "VERTEX"; i++)
                {
                    Rec sub = recs[i + 1];
                    if (e is BlockReference br && sub.Type == "ATTRIB" && Make(sub) is AttributeReference a)
                    {
                        br.Attributes.Add(Add(a, br.ObjectId, sub.Hex(5)));
                        Look(sub, a);
                    }
                    else if (e is Polyline2d p2 && sub.Type == "VERTEX")
                    {
                        var v = new Vertex2d(sub.Pt(10), sub.Dbl(42))
                        { VertexType = (sub.Int(70) & 16) != 0 ? Vertex2dType.SplineControlVertex : Vertex2dType.SimpleVertex };
                        p2.VertexIds.Add(Add(v, p2.ObjectId, sub.Hex(5)));
                        Look(sub, v);
                    }
                    else if (e is Polyline3d p3 && sub.Type == "VERTEX") p3.Points.Add(sub.Pt(10));
                }
                if (i + 1 < recs.Count && recs[i + 1].Type == "SEQEND") i++;
            }
        }
    }

    /// <summary>Layer, line type, colour, line weight, visibility and xdata.</summary>
    private void Look(Rec r, Entity e)
    {
        e.Layer = r.Str(8, "0");
        _layersUsed.Add(e.Layer);
        e.Linetype = r.Str(6, "ByLayer");
        e.Color = Color.FromIndex(r.Int(62, 256));
        e.LineWeight = (LineWeight)r.Int(370, -1);
        e.Visible = r.Int(60) != 1;
        XData(r, e);
    }

    private ObjectId Style(Rec r, int code) => Find(_db.TextStyleTableId, r.Str(code, "Standard")) ?? _db.Textstyle;

    private void Text(Rec r, DBText t)
    {
        Rec x = r.Sub("AcDbText");
        (t.Position, t.Height, t.TextString, t.Rotation) = (x.Pt(10), x.Dbl(40, 2.5), x.Str(1, ""), x.Dbl(50) * Math.PI / 180);
        (t.WidthFactor, t.Oblique, t.TextStyleId) = (x.Dbl(41, 1), x.Dbl(51) * Math.PI / 180, Style(x, 7));
        t.HorizontalMode = (TextHorizontalMode)x.Int(72);
        t.VerticalMode = (TextVerticalMode)(r.Type == "TEXT" ? r.Int(73) : r.Int(74));
        t.AlignmentPoint = x.P.Any(p => p.C == 11) ? x.Pt(11) : t.Position;
    }

    private Entity? Make(Rec r)
    {
        switch (r.Type)
        {
            case "LINE":
                return new Line(r.Pt(10), r.Pt(11));
            case "LWPOLYLINE":
                var pl = new Polyline { Closed = (r.Int(70) & 1) != 0, Elevation = r.Dbl(38) };
                double width = r.Dbl(43);
                foreach ((int c, string val) in r.P.TakeWhile(p => p.C < 1000))
                {
                    double d = double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : 0;
                    int last = pl.Vertices.Count - 1;
                    if (c == 10) pl.Vertices.Add(new Polyline.Vertex { P = new Point2d(d, 0), StartWidth = width, EndWidth = width });
                    else if (last < 0) continue;
                    else if (c == 20) pl.Vertices[last] = pl.Vertices[last] with { P = new Point2d(pl.Vertices[last].P.X, d) };
                    else if (c == 40) pl.Vertices[last] = pl.Vertices[last] with { StartWidth = d };
                    else if (c == 41) pl.Vertices[last] = pl.Vertices[last] with { EndWidth = d };
                    else if (c == 42) pl.Vertices[last] = pl.Vertices[last] with { Bulge = d };
                }
                return pl;
            case "CIRCLE":
                return new Circle(r.Pt(10), Vector3d.ZAxis, r.Dbl(40));
            case "ARC":
                return new Arc(r.Pt(10), r.Dbl(40), r.Dbl(50) * Math.PI / 180, r.Dbl(51) * Math.PI / 180);
            case "POINT":
                return new DBPoint(r.Pt(10));
            case "TEXT":
                var t = new DBText();
                Text(r, t);
                return t;
            case "ATTDEF":
                var ad = new AttributeDefinition();
                Text(r, ad);
                Rec adx = r.Sub("AcDbAttributeDefinition");
                (ad.Prompt, ad.Tag) = (adx.Str(3, ""), adx.Str(2, ""));
                (ad.Invisible, ad.Constant, ad.Preset) = ((adx.Int(70) & 1) != 0, (adx.Int(70) & 2) != 0, (adx.Int(70) & 8) != 0);
                return ad;
            case "ATTRIB":
                var ar = new AttributeReference();
                Text(r, ar);
                Rec arx = r.Sub("AcDbAttribute");
                (ar.Tag, ar.Invisible) = (arx.Str(2, ""), (arx.Int(70) & 1) != 0);
                return ar;
            case "MTEXT":
                string contents = string.Concat(r.P.Where(p => p.C is 3 or 1).Select(p => p.V));
                double rotation = r.P.Any(p => p.C == 11) ? Math.Atan2(r.Dbl(21), r.Dbl(11)) : r.Dbl(50);
                return new MText
                {
                    Location = r.Pt(10), TextHeight = r.Dbl(40, 2.5), Width = r.Dbl(41), Attachment = (AttachmentPoint)r.Int(71, 1),
                    Contents = contents, TextStyleId = Style(r, 7), Rotation = rotation,
                };
            case "INSERT":
                var bt = (BlockTable)_db.BlockTableId.Target!;
                ObjectId block = bt.Find(r.Str(2, ""))?.ObjectId ?? ObjectId.Null;
                if (block.IsNull) return null;
                return new BlockReference(r.Pt(10), block)
                {
                    ScaleFactors = new Scale3d(r.Dbl(41, 1), r.Dbl(42, 1), r.Dbl(43, 1)), Rotation = r.Dbl(50) * Math.PI / 180,
                };
            case "HATCH":
                var h = new Hatch { Elevation = r.Dbl(30) };
                h.SetHatchPattern((HatchPatternType)r.Int(76, 1), r.Str(2, "SOLID"));
                List<(int C, string V)> p = r.P;
                for (int i = p.FindIndex(x => x.C == 91) + 1; i > 0 && i < p.Count; i++)
                {
                    if (p[i].C == 75) break;
                    // Only polyline loops (flag 2) are read, and loops built from edges are
                    // skipped. AutoCAD keeps every boundary loop of a hatch.
                    if (p[i].C != 92 || (int.Parse(p[i].V.Trim()) & 2) == 0) continue;
                    List<Point2d> pts = [];
                    List<double> bulges = [];
                    for (i++; i < p.Count && p[i].C is not (97 or 92 or 75); i++)
                    {
                        double d = double.TryParse(p[i].V, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : 0;
                        if (p[i].C == 10) { pts.Add(new Point2d(d, 0)); bulges.Add(0); }
                        else if (p[i].C == 20 && pts.Count > 0) pts[^1] = new Point2d(pts[^1].X, d);
                        else if (p[i].C == 42 && bulges.Count > 0) bulges[^1] = d;
                    }
                    i--;
                    h.Loops.Add((pts.ToArray(), bulges.ToArray()));
                }
                return h;
            // Rotated (0) and aligned (1) dimensions both become an AlignedDimension here, while
            // AutoCAD keeps type 0 as a RotatedDimension. Other dimension types are dropped.
            case "DIMENSION" when (r.Int(70) & 7) is 1 or 0:
                return new AlignedDimension(r.Pt(13), r.Pt(14), r.Pt(10), r.Str(1, ""), Find(_db.DimStyleTableId, r.Str(3, "Standard")) ?? _db.Dimstyle);
            case "ARC_DIMENSION":
                return new ArcDimension(r.Pt(15), r.Pt(13), r.Pt(14), r.Pt(10), r.Str(1, ""), Find(_db.DimStyleTableId, r.Str(3, "Standard")) ?? _db.Dimstyle);
            case "IMAGE":
                ObjectId defId = Id(r.Hex(340));
                Point2d size = r.Pt2(13);
                if (defId.Target is RasterImageDef def && size.X > 0) def.Size = new Vector2d(size.X, size.Y);
                var img = new RasterImage
                {
                    Origin = r.Pt(10), ImageDefId = defId, Brightness = (byte)r.Int(281, 50), Contrast = (byte)r.Int(282, 50), Fade = (byte)r.Int(283),
                };
                Point3d u = r.Pt(11), w = r.Pt(12);
                img.U = new Vector3d(u.X, u.Y, u.Z) * Math.Max(size.X, 1);
                img.V = new Vector3d(w.X, w.Y, w.Z) * Math.Max(size.Y, 1);
                if (r.Int(280) == 1)
                    img.Clip = r.P.Where(x => x.C is 14 or 24).Chunk(2).Where(c => c.Length == 2)
                        .Select(c => new Point2d(double.Parse(c[0].V, CultureInfo.InvariantCulture), double.Parse(c[1].V, CultureInfo.InvariantCulture))).ToArray();
                return img;
            case "VIEWPORT":
                return new Viewport
                {
                    CenterPoint = r.Pt(10), Width = r.Dbl(40, 100), Height = r.Dbl(41, 100), On = r.Int(68, 1) != 0,
                    ViewCenter = r.Pt2(12), ViewDirection = r.Pt(16) is var dir && dir == Point3d.Origin ? Vector3d.ZAxis : dir - Point3d.Origin,
                    ViewTarget = r.Pt(17), ViewHeight = r.Dbl(45, 100), TwistAngle = r.Dbl(51) * Math.PI / 180, Locked = (r.Int(90) & 16384) != 0,
                    Frozen = r.P.Where(x => x.C == 341).Select(x => Id(long.Parse(x.V.Trim(), NumberStyles.HexNumber))).ToList(),
                };
            case "OLE2FRAME":
                Point3d ul = r.Pt(10), lr = r.Pt(11);
                return new Ole2Frame
                {
                    LockAspect = r.Int(71, 1) != 0,
                    Position3d = new Rectangle3d(ul, r.P.Any(x => x.C == 12) ? r.Pt(12) : new Point3d(lr.X, ul.Y, ul.Z),
                        r.P.Any(x => x.C == 13) ? r.Pt(13) : new Point3d(ul.X, lr.Y, ul.Z), lr),
                };
            case "POLYLINE" when (r.Int(70) & 8) != 0:
                return new Polyline3d { Closed = (r.Int(70) & 1) != 0 };
            // Polygon meshes (16) and polyface meshes (64) match neither case and are dropped,
            // together with their vertices.
            case "POLYLINE" when (r.Int(70) & (16 | 64)) == 0:
                return new Polyline2d { Closed = (r.Int(70) & 1) != 0, Elevation = r.Dbl(30), PolyType = (Poly2dType)r.Int(75) };
            // Any other entity type is skipped here, while AutoCAD reads them all.
            default:
                return null;
        }
    }
}
