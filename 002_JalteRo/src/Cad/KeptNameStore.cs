using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Core.Export;

namespace JalteRo.Cad;

/// <summary>
/// A rename kept on the drawing: one entity, XDATA of two strings - the name the
/// client's export shows for it plus its handle. No table of its own: it lives on the
/// object it names, so it survives a copy, an erase/undo and SaveAs with it; a stamped handle that
/// resolves to nothing (the entity was erased / the drawing merged) is just a stale entry nothing reads.
/// </summary>
public static class KeptNameStore
{
    private const string App = "ZALMEREL_NAME";

    public static KeptName? Read(Entity e)
    {
        using var rb = e.GetXDataForApplication(App);
        if (rb is null)
            return null;
        var values = rb.AsArray();
        // Index 0 is the application name, and the name and handle follow it, so fewer than three
        // values is treated as no kept name.
        if (values.Length < 3)
            return null;
        // Handle is taken from the entity itself and not from the stored string, so a copy reports
        // its own handle.
        return new KeptName(CadUtil.Handle(e), values[1].Value as string ?? "", values[2].Value as string ?? "");
    }

    /// <summary>Stamp (or clear, on blank) the kept name onto the entity. Caller owns the transaction.</summary>
    public static void Write(Transaction tr, Database db, Entity e, string name)
    {
        // XDATA for an application name that is not in the RegApp table is not accepted, so the
        // name is registered first.
        Register(tr, db);
        // Writing only the application name clears this app's XDATA, so Read returns null
        // afterwards.
        e.XData = name.Trim().Length == 0
            ? new ResultBuffer(new TypedValue(1001, App))
            : new ResultBuffer(new TypedValue(1001, App), new TypedValue((int)DxfCode.ExtendedDataAsciiString, name.Trim()),
                               new TypedValue((int)DxfCode.ExtendedDataAsciiString, CadUtil.Handle(e)));
    }

    private static void Register(Transaction tr, Database db)
    {
        var regApps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // The table is opened for write only when the name is absent, so later calls stay
        // read-only.
        if (regApps.Has(App))
            return;
        regApps.UpgradeOpen();
        var record = new RegAppTableRecord { Name = App };
        regApps.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }
}
