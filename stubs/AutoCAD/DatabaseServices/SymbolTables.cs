// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): symbol tables (blocks, layers, text styles, apps, dimension styles).
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A table of named records; names compare ignoring case; erased records are hidden.</summary>
public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
{
    internal List<ObjectId> Records = [];

    internal SymbolTableRecord? Find(string name) => Records.Select(id => id.Target).OfType<SymbolTableRecord>()
        .FirstOrDefault(r => !r.IsErased && r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public bool Has(string name) => Find(name) is not null;

    public ObjectId this[string name] =>
        Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"No record \"{name}\"");

    /// <summary>
    /// The open mode is not checked here; AutoCAD throws when the table is not open for write.
    /// </summary>
    public ObjectId Add(SymbolTableRecord record)
    {
        if (Db is null) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Table not in a database");
        if (Has(record.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName, $"\"{record.Name}\" exists");
        Db.TopTransaction?.Snap(this);
        ObjectId id = Db.Add(record, ObjectId);
        Records.Add(id);
        return id;
    }

    public IEnumerator<ObjectId> GetEnumerator() => Records.Where(id => !id.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A named record of a symbol table.</summary>
public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
    /// <summary>Records from an external reference have names with '|'.</summary>
    public bool IsDependent => Name.Contains('|');
}

public sealed class BlockTable : SymbolTable { }

public sealed class LayerTable : SymbolTable { }

public sealed class TextStyleTable : SymbolTable { }

public sealed class RegAppTable : SymbolTable { }

public sealed class DimStyleTable : SymbolTable { }

/// <summary>A block definition, or a layout's space: a list of entities.</summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";
    internal List<ObjectId> Entities = [];
    internal ObjectId Layout;

    public Point3d Origin { get; set; }
    internal string Comments { get; set; } = "";
    internal string PathName { get; set; } = "";
    public bool IsLayout => !Layout.IsNull || Name.StartsWith("*Model_Space", StringComparison.OrdinalIgnoreCase)
                            || Name.StartsWith("*Paper_Space", StringComparison.OrdinalIgnoreCase);
    public bool IsAnonymous => Name.StartsWith('*') && !IsLayout;
    public bool IsFromExternalReference => PathName.Length > 0;
    internal bool HasAttributeDefinitions => this.Any(id => id.Target is AttributeDefinition);

    /// <summary>
    /// The open mode is not checked here either; AutoCAD needs the block open for write.
    /// </summary>
    public ObjectId AppendEntity(Entity entity)
    {
        if (Db is null) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Block not in a database");
        Db.TopTransaction?.Snap(this);
        ObjectId id = Db.Add(entity, ObjectId);
        Entities.Add(id);
        if (entity is DBText text) text.AdjustAlignment(Db);
        return id;
    }

    /// <summary>The inserts of this block anywhere in the drawing.</summary>
    public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
    {
        // Both flags are ignored, and only direct inserts are returned; AutoCAD with directOnly
        // false also returns inserts of blocks that nest this one.
        var ids = new ObjectIdCollection();
        if (Db is null) return ids;
        foreach (BlockReference br in Db.Objects.OfType<BlockReference>())
            if (!br.IsErased && br.BlockTableRecord == ObjectId && br.Owner.Target is BlockTableRecord) ids.Add(br.ObjectId);
        return ids;
    }

    public IEnumerator<ObjectId> GetEnumerator() => Entities.Where(id => !id.IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private ObjectId _drawOrder;
    /// <summary>The block's draw order table, made on first use.</summary>
    public ObjectId DrawOrderTableId => _drawOrder.Target is DrawOrderTable t && t.Owner == ObjectId ? _drawOrder
        : _drawOrder = (Db ?? throw new Runtime.Exception(ErrorStatus.NotApplicable, "Block not in a database")).Add(new DrawOrderTable(), ObjectId);
}

/// <summary>A block's draw order: the order of its entities, the first drawn first (at the bottom).</summary>
public sealed class DrawOrderTable : DBObject
{
    private List<ObjectId> Order()
    {
        var block = (BlockTableRecord)Owner.Target!;
        Db?.TopTransaction?.Snap(block);
        return block.Entities;
    }

    public void MoveToBottom(ObjectIdCollection ids)
    {
        List<ObjectId> order = Order();
        List<ObjectId> moved = order.Where(ids.Contains).ToList();
        order.RemoveAll(ids.Contains);
        order.InsertRange(0, moved);
    }

    public void SwapOrder(ObjectId first, ObjectId second)
    {
        List<ObjectId> order = Order();
        int i = order.IndexOf(first), j = order.IndexOf(second);
        if (i >= 0 && j >= 0) (order[i], order[j]) = (order[j], order[i]);
    }
}

/// <summary>A layer.</summary>
public sealed class LayerTableRecord : SymbolTableRecord
{
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    public bool IsPlottable { get; set; } = true;
    public bool IsFrozen { get; set; }
    public bool IsOff { get; set; }
    public bool IsLocked { get; set; }
    public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
}

/// <summary>A text style.</summary>
public sealed class TextStyleTableRecord : SymbolTableRecord
{
    public string FileName { get; set; } = "txt";
    public string BigFontFileName { get; set; } = "";
    public double TextSize { get; set; }
    public double ObliquingAngle { get; set; }
    public double XScale { get; set; } = 1;
    public bool IsShapeFile { get; set; }
    public FontDescriptor Font { get; set; }
}

/// <summary>A registered application name (for xdata).</summary>
public sealed class RegAppTableRecord : SymbolTableRecord { }

/// <summary>A dimension style.</summary>
public sealed class DimStyleTableRecord : SymbolTableRecord { }
