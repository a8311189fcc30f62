using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Cad;

namespace JalteRo.Tests.Plugin;

/// <summary>A new drawing opened through the stand-in's host for one test, and closed after it.</summary>
public abstract class DrawingTest : IDisposable
{
    protected readonly Document Doc = StandInHost.Open(null);

    public virtual void Dispose() => StandInHost.Close(Doc);

    /// <summary>Adds the entities to model space, each on its layer (made when missing).</summary>
    protected void Add(params Entity[] entities)
    {
        Database db = Doc.Database;
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTableRecord ms = CadUtil.ModelSpace(tr, db, OpenMode.ForWrite);
        foreach (Entity e in entities)
        {
            CadUtil.EnsureLayer(tr, db, e.Layer);
            ms.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }
        tr.Commit();
    }

    /// <summary>An insert of a block from the plug-in's block library (FAT NEW, NP7250 ...).</summary>
    protected BlockReference Insert(string block, string layer, double x, double y)
    {
        ZalmerelBlockLibrary.Ensure(Doc.Database, [block]);
        using Transaction tr = Doc.Database.TransactionManager.StartOpenCloseTransaction();
        return new BlockReference(new Point3d(x, y, 0), ((BlockTable)tr.GetObject(Doc.Database.BlockTableId, OpenMode.ForRead))[block]) { Layer = layer };
    }

    protected static DBText Text(string text, string layer, double x, double y) => new() { TextString = text, Layer = layer, Position = new Point3d(x, y, 0) };

    protected static Polyline Pline(string layer, bool closed, params double[] xy)
    {
        var pl = new Polyline { Layer = layer, Closed = closed };
        for (int i = 0; i < xy.Length; i += 2) pl.AddVertexAt(i / 2, new Point2d(xy[i], xy[i + 1]), 0, 0, 0);
        return pl;
    }

    /// <summary>A shared drawing of Data/ (see its README.md) opened as the active document.</summary>
    internal static Document OpenData(string name) => StandInHost.Open(Data(name));

    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>Data/ds-small.dxf with its FDT given the ID <paramref name="fdtId"/>, or erased with null.</summary>
    internal static Document OpenDs(string? fdtId)
    {
        Document doc = OpenData("ds-small.dxf");
        SetFdt(doc.Database, fdtId);
        return doc;
    }

    /// <summary>
    /// Data/ds-small.dxf copied into <paramref name="dir"/> as VRZ DS.dxf (what the commands write goes beside it), its
    /// FDT given the MTI ID VRZ-018 that the MANAGEMENT CORE and the DIAGRAM SISIR read.
    /// </summary>
    internal static Document DsSmall(string dir)
    {
        string path = Path.Combine(dir, "VRZ DS.dxf");
        File.Copy(Data("ds-small.dxf"), path);
        Document doc = StandInHost.Open(path);
        SetFdt(doc.Database, "VRZ-018");
        return doc;
    }

    /// <summary>Gives the drawing's FDT block (a shared drawing of Data/ has one) the ID <paramref name="id"/>, or erases it with null.</summary>
    internal static void SetFdt(Database db, string? id)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        foreach (ObjectId e in CadUtil.ModelSpace(tr, db))
            if (tr.GetObject(e, OpenMode.ForWrite) is BlockReference { Layer: "FDT" } fdt)
                if (id is null) fdt.Erase(); else CadUtil.SetAttribute(tr, fdt, "FDT_ID", id);
        tr.Commit();
    }

    /// <summary>The model-space entities of type T, in drawing order (opened for read).</summary>
    protected List<T> All<T>() where T : Entity => All<T>(Doc.Database);

    /// <inheritdoc cref="All{T}()"/>
    internal static List<T> All<T>(Database db) where T : Entity
    {
        using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
        return CadUtil.ModelSpace(tr, db).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
    }
}
