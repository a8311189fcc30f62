// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): a drawing held in memory, read from and saved to DXF.
using System.IO;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A drawing: its objects by handle, its tables and dictionaries, its header values.</summary>
public partial class Database : IDisposable
{
    private readonly Dictionary<long, DBObject> _objects = new();
    private long _next = 1;
    internal readonly List<Transaction> Transactions = [];
    internal ObjectId BlockTableIdValue, LayerTableIdValue, TextStyleTableIdValue, RegAppTableIdValue, DimStyleTableIdValue, NodIdValue;
    internal string CurrentLayoutName = "Model";

    /// <param name="buildDefaultDrawing">True for a new drawing with the standard tables; false for one to be read by <see cref="ReadDwgFile"/>.</param>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager(this);
        if (buildDefaultDrawing) EnsureDefaults();
        if (!noDocument) HostApplicationServices.WorkingDatabase ??= this;
    }

    public TransactionManager TransactionManager { get; }
    public string Filename { get; private set; } = "";
    public ObjectId BlockTableId => BlockTableIdValue;
    public ObjectId LayerTableId => LayerTableIdValue;
    public ObjectId TextStyleTableId => TextStyleTableIdValue;
    public ObjectId RegAppTableId => RegAppTableIdValue;
    public ObjectId DimStyleTableId => DimStyleTableIdValue;
    public ObjectId NamedObjectsDictionaryId => NodIdValue;
    public ObjectId LayoutDictionaryId => NodEntry("ACAD_LAYOUT");
    public ObjectId Textstyle { get; set; }
    public ObjectId Dimstyle { get; set; }
    public double Dimscale { get; set; } = 1;
    public double Dimtxt { get; set; } = 2.5;
    public Color Dimclrd { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
    public Point3d Extmin { get; set; } = new(1e20, 1e20, 1e20);
    public Point3d Extmax { get; set; } = new(-1e20, -1e20, -1e20);
    public DatabaseSummaryInfo SummaryInfo { get; set; } = new();

    /// <summary>Model space, or the current paper layout's block.</summary>
    public ObjectId CurrentSpaceId =>
        CurrentLayoutName.Equals("Model", StringComparison.OrdinalIgnoreCase) ? ModelSpaceId
        : LayoutManager.For(this).GetLayoutId(CurrentLayoutName) is { IsNull: false } l && l.Target is Layout lay ? lay.BlockTableRecordId : ModelSpaceId;

    internal ObjectId ModelSpaceId => (BlockTableIdValue.Target as BlockTable)?.Find(BlockTableRecord.ModelSpace)?.ObjectId ?? ObjectId.Null;

    /// <summary>The geolocation object of the drawing; throws when it has none.</summary>
    public ObjectId GeoDataObject => NodEntry("ACAD_GEOGRAPHICDATA") is { IsNull: false } id
        ? id : throw new Runtime.Exception(ErrorStatus.NotApplicable, "The drawing has no geographic data");

    public event EventHandler<ObjectErasedEventArgs>? ObjectErased;
    public event EventHandler<ObjectEventArgs>? ObjectAppended;
    public event EventHandler<ObjectEventArgs>? ObjectModified;

    internal void RaiseErased(DBObject o, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(o, erased));
    internal void RaiseModified(DBObject o) => ObjectModified?.Invoke(this, new ObjectEventArgs(o));

    /// <summary>The id of an object by its handle; throws when there is none (and none is to be made).</summary>
    public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
        _objects.ContainsKey(objHandle.Value) || createIfNotFound ? new ObjectId(this, objHandle.Value)
        : throw new Runtime.Exception(ErrorStatus.UnknownHandle, $"No object with handle {objHandle}");

    /// <summary>Recomputes Extmin/Extmax from the entities of model space.</summary>
    public void UpdateExt(bool bBestFit)
    {
        Extents3d? all = null;
        if (ModelSpaceId.Target is BlockTableRecord ms)
            foreach (ObjectId id in ms)
                if (id.Target is Entity e && e.TryExtents() is { } x)
                {
                    if (all is { } a) { a.AddExtents(x); all = a; } else all = x;
                }
        Extmin = all?.MinPoint ?? new Point3d(1e20, 1e20, 1e20);
        Extmax = all?.MaxPoint ?? new Point3d(-1e20, -1e20, -1e20);
    }

    /// <summary>Replaces the contents with the drawing in the file (ASCII DXF, whatever the extension).</summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        if (!File.Exists(fileName)) throw new Runtime.Exception(ErrorStatus.FilerError, $"File not found: {fileName}");
        Clear();
        DxfReader.Read(this, File.ReadAllText(fileName));
        EnsureDefaults();
        Filename = fileName;
    }

    /// <summary>The whole file is read at once, so there is nothing left to load.</summary>
    public void CloseInput(bool closeFile) { }

    /// <summary>Writes the drawing as ASCII DXF, whatever the extension.</summary>
    public void SaveAs(string fileName, DwgVersion version)
    {
        File.WriteAllText(fileName, DxfWriter.Write(this));
        Filename = fileName;
    }

    public void Dispose()
    {
        if (ReferenceEquals(HostApplicationServices.WorkingDatabase, this)) HostApplicationServices.WorkingDatabase = null;
    }

    // ---- object store ----

    internal IEnumerable<DBObject> Objects => _objects.Values;
    internal DBObject? Find(long handle) => _objects.GetValueOrDefault(handle);

    /// <summary>Puts an object in the drawing under a fresh handle (or the one given, when free).</summary>
    internal ObjectId Add(DBObject o, ObjectId owner, long handle = 0)
    {
        if (o.Db is not null && o.H != 0 && ReferenceEquals(Find(o.H), o)) return o.ObjectId;
        if (handle <= 0 || _objects.ContainsKey(handle)) handle = _next;
        _next = Math.Max(_next, handle + 1);
        o.Db = this;
        o.H = handle;
        o.Owner = owner;
        _objects[handle] = o;
        ObjectAppended?.Invoke(this, new ObjectEventArgs(o));
        return o.ObjectId;
    }

    /// <summary>Keeps handles up to this one for objects read with their own.</summary>
    internal void Reserve(long handle) => _next = Math.Max(_next, handle + 1);

    internal void Remove(DBObject o)
    {
        if (ReferenceEquals(Find(o.H), o)) _objects.Remove(o.H);
    }

    private void Clear()
    {
        _objects.Clear();
        _next = 1;
        BlockTableIdValue = LayerTableIdValue = TextStyleTableIdValue = RegAppTableIdValue = DimStyleTableIdValue = NodIdValue = ObjectId.Null;
        Textstyle = Dimstyle = ObjectId.Null;
        CurrentLayoutName = "Model";
        SummaryInfo = new DatabaseSummaryInfo();
    }

    // ---- transactions ----

    internal Transaction? TopTransaction => Transactions.Count == 0 ? null : Transactions[^1];

    internal Transaction Begin(Transaction t)
    {
        Transactions.Add(t);
        return t;
    }

    /// <summary>Takes the transaction off the stack; returns the one under it.</summary>
    internal Transaction? End(Transaction t)
    {
        int i = Transactions.IndexOf(t);
        if (i < 0) return null;
        Transactions.RemoveAt(i);
        return i > 0 ? Transactions[i - 1] : null;
    }

    // ---- defaults ----

    internal ObjectId NodEntry(string key) =>
        NodIdValue.Target is DBDictionary nod && nod.Contains(key) ? nod.GetAt(key) : ObjectId.Null;

    /// <summary>The table the id holds, or a new one (under the handle given, when free) that the id then holds.</summary>
    internal T Table<T>(ref ObjectId id, long handle = 0) where T : SymbolTable, new()
    {
        if (id.Target is T t) return t;
        t = new T();
        id = Add(t, ObjectId.Null, handle);
        return t;
    }

    private static ObjectId Record<T>(SymbolTable table, string name, Action<T>? init = null) where T : SymbolTableRecord, new()
    {
        if (table.Find(name) is { } r) return r.ObjectId;
        var rec = new T { Name = name };
        init?.Invoke(rec);
        return table.Add(rec);
    }

    /// <summary>Adds whatever a drawing must have and lacks: the tables with their standard records, model and paper space, the dictionaries and layouts.</summary>
    internal void EnsureDefaults()
    {
        BlockTable bt = Table<BlockTable>(ref BlockTableIdValue);
        ObjectId ms = Record<BlockTableRecord>(bt, BlockTableRecord.ModelSpace);
        ObjectId ps = Record<BlockTableRecord>(bt, BlockTableRecord.PaperSpace);
        Record<LayerTableRecord>(Table<LayerTable>(ref LayerTableIdValue), "0");
        ObjectId standard = Record<TextStyleTableRecord>(Table<TextStyleTable>(ref TextStyleTableIdValue), "Standard", s => s.FileName = "arial.ttf");
        Record<RegAppTableRecord>(Table<RegAppTable>(ref RegAppTableIdValue), "ACAD");
        ObjectId dim = Record<DimStyleTableRecord>(Table<DimStyleTable>(ref DimStyleTableIdValue), "Standard");
        if (Textstyle.IsNull || Textstyle.Target is null) Textstyle = standard;
        if (Dimstyle.IsNull || Dimstyle.Target is null) Dimstyle = dim;
        if (NodIdValue.Target is not DBDictionary nod)
        {
            nod = new DBDictionary();
            NodIdValue = Add(nod, ObjectId.Null);
        }
        if (!nod.Contains("ACAD_LAYOUT")) nod.SetAt("ACAD_LAYOUT", new DBDictionary());
        var layouts = (DBDictionary)nod.GetAt("ACAD_LAYOUT").Target!;
        Layout? model = layouts.Values.OfType<Layout>().FirstOrDefault(l => l.BlockTableRecordId == ms);
        if (model is null)
        {
            model = new Layout { LayoutName = "Model", TabOrder = 0 };
            layouts.SetAt("Model", model);
            model.Bind((BlockTableRecord)ms.Target!);
        }
        if (!layouts.Values.OfType<Layout>().Any(l => !l.ModelType))
        {
            var first = new Layout { LayoutName = "Layout1", TabOrder = 1 };
            layouts.SetAt("Layout1", first);
            first.Bind((BlockTableRecord)ps.Target!);
        }
    }
}

/// <summary>How a drawing file is opened.</summary>
public enum FileOpenMode { OpenForReadAndAllShare = 3 }

/// <summary>Drawing format versions (the file written is DXF in any case).</summary>
public enum DwgVersion { Current = 0, AC1027 = 29 }

/// <summary>The host's services: the working drawing and the user break (ESC) test.</summary>
public class HostApplicationServices
{
    public static HostApplicationServices Current { get; } = new();
    /// <summary>The drawing that <see cref="LayoutManager.Current"/> works on; the host sets it to the active document's.</summary>
    public static Database? WorkingDatabase { get; set; }
    /// <summary>True when the user pressed ESC: never here, where there is no keyboard to press it on.</summary>
    public bool UserBreak() => false;
}

/// <summary>Shortcuts to well-known objects.</summary>
public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
}
