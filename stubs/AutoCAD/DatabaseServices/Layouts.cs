// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): layouts, their manager and plot settings.
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }

public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }

public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }

public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

/// <summary>How a sheet is plotted; the plot settings validator fills it.</summary>
public class PlotSettings : DBObject
{
    public PlotSettings(bool modelType) => ModelType = modelType;
    public bool ModelType { get; internal set; }
    public bool PrintLineweights { get; set; }
    public bool PlotPlotStyles { get; set; } = true;
    public string PlotConfigurationName { get; internal set; } = "None";
    public string CanonicalMediaName { get; internal set; } = "";
    public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
    public Extents2d PlotWindowArea { get; internal set; }
    public PlotType PlotType { get; internal set; } = PlotType.Layout;
    public PlotRotation PlotRotation { get; internal set; }
    public bool UseStandardScale { get; internal set; }
    public StdScaleType StdScaleType { get; internal set; } = StdScaleType.StdScale1To1;
    public bool PlotCentered { get; internal set; }
    public string CurrentStyleSheet { get; internal set; } = "";
    public Point2d PlotOrigin { get; internal set; }
    public Point2d PlotPaperSize { get; internal set; } = new(420, 297);

    public void CopyFrom(PlotSettings other)
    {
        (PrintLineweights, PlotPlotStyles, PlotConfigurationName, CanonicalMediaName, PlotPaperUnits) =
            (other.PrintLineweights, other.PlotPlotStyles, other.PlotConfigurationName, other.CanonicalMediaName, other.PlotPaperUnits);
        (PlotWindowArea, PlotType, PlotRotation, UseStandardScale, StdScaleType, PlotCentered, CurrentStyleSheet, PlotOrigin, PlotPaperSize) =
            (other.PlotWindowArea, other.PlotType, other.PlotRotation, other.UseStandardScale, other.StdScaleType, other.PlotCentered,
             other.CurrentStyleSheet, other.PlotOrigin, other.PlotPaperSize);
    }
}

/// <summary>A layout tab: model space or a paper sheet, bound to its block.</summary>
public class Layout : PlotSettings
{
    internal ObjectId Block;
    public Layout() : base(false) { }
    public string LayoutName { get; set; } = "";
    public int TabOrder { get; set; }
    public ObjectId BlockTableRecordId => Block;
    public Extents2d Limits { get; set; } = new(0, 0, 420, 297);

    internal void Bind(BlockTableRecord btr)
    {
        Block = btr.ObjectId;
        btr.Layout = ObjectId;
        ModelType = btr.Name.Equals(BlockTableRecord.ModelSpace, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Creates, finds, renames, deletes and switches the layouts of the working drawing.</summary>
public sealed class LayoutManager
{
    private readonly Database _db;
    private LayoutManager(Database db) => _db = db;

    /// <summary>The manager of <see cref="HostApplicationServices.WorkingDatabase"/>.</summary>
    public static LayoutManager Current => For(HostApplicationServices.WorkingDatabase
        ?? throw new Runtime.Exception(ErrorStatus.NotApplicable, "No working drawing"));

    internal static LayoutManager For(Database db) => new(db);

    private DBDictionary Dict => (DBDictionary)_db.LayoutDictionaryId.Target!;
    private Layout? Find(string name) => Dict.Values.OfType<Layout>().FirstOrDefault(l => l.LayoutName.Equals(name, StringComparison.OrdinalIgnoreCase));

    public string CurrentLayout
    {
        get => Find(_db.CurrentLayoutName)?.LayoutName ?? "Model";
        // Only the name is recorded here; AutoCAD also swaps block names so that the active
        // sheet's block is always *Paper_Space.
        set => _db.CurrentLayoutName = (Find(value) ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No layout \"{value}\"")).LayoutName;
    }

    public ObjectId GetLayoutId(string name) => Find(name)?.ObjectId ?? ObjectId.Null;
    public bool LayoutExists(string name) => Find(name) is not null;

    /// <summary>A new empty sheet with its own paper-space block, placed last.</summary>
    public ObjectId CreateLayout(string newName)
    {
        if (Find(newName) is not null) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"Layout \"{newName}\" exists");
        var bt = (BlockTable)_db.BlockTableId.Target!;
        int n = 0;
        while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
        var btr = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n };
        bt.Add(btr);
        var layout = new Layout { LayoutName = newName, TabOrder = Dict.Values.OfType<Layout>().Select(l => l.TabOrder).DefaultIfEmpty(0).Max() + 1 };
        ObjectId id = Dict.SetAt(newName, layout);
        layout.Bind(btr);
        if (_db.TopTransaction is { } tr) { tr.AddNewlyCreatedDBObject(btr, true); tr.AddNewlyCreatedDBObject(layout, true); }
        return id;
    }

    /// <summary>A new sheet, placed last, with the source's plot settings and a copy of everything on it.</summary>
    public void CopyLayout(string copyname, string newname)
    {
        Layout from = Find(copyname) ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No layout \"{copyname}\"");
        var layout = (Layout)CreateLayout(newname).Target!;
        layout.CopyFrom(from);
        layout.Limits = from.Limits;
        var ids = new ObjectIdCollection();
        foreach (ObjectId id in (BlockTableRecord)from.BlockTableRecordId.Target!) ids.Add(id);
        if (ids.Count > 0) _db.DeepCloneObjects(ids, layout.BlockTableRecordId, new IdMapping(), false);
    }

    public void RenameLayout(string oldName, string newName)
    {
        Layout layout = Find(oldName) ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No layout \"{oldName}\"");
        if (!oldName.Equals(newName, StringComparison.OrdinalIgnoreCase) && Find(newName) is not null)
            throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"Layout \"{newName}\" exists");
        _db.TopTransaction?.Snap(layout);
        Dict.Rename(layout.LayoutName, newName);
        if (_db.CurrentLayoutName.Equals(layout.LayoutName, StringComparison.OrdinalIgnoreCase)) _db.CurrentLayoutName = newName;
        layout.LayoutName = newName;
    }

    /// <summary>Erases the sheet, its block and everything on it.</summary>
    public void DeleteLayout(string name)
    {
        Layout layout = Find(name) ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, $"No layout \"{name}\"");
        if (layout.ModelType) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Model can't be deleted");
        if (layout.BlockTableRecordId.Target is BlockTableRecord btr)
        {
            foreach (ObjectId id in btr) id.Target!.Erase();
            btr.Erase();
        }
        layout.Erase();
        if (_db.CurrentLayoutName.Equals(name, StringComparison.OrdinalIgnoreCase))
            _db.CurrentLayoutName = Dict.Values.OfType<Layout>().Where(l => !l.ModelType).OrderBy(l => l.TabOrder).FirstOrDefault()?.LayoutName ?? "Model";
    }
}
