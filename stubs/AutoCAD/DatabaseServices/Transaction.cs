// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): transactions; Dispose without Commit undoes the changes.
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>How an object is opened.</summary>
public enum OpenMode { ForRead = 0, ForWrite = 1 }

/// <summary>Starts transactions on one database; the open transactions are the database's.</summary>
public class TransactionManager
{
    public TransactionManager(Database database) => Db = database;
    internal Database Db { get; }
    public Transaction StartTransaction() => Db.Begin(new Transaction(Db));
    public OpenCloseTransaction StartOpenCloseTransaction() => (OpenCloseTransaction)Db.Begin(new OpenCloseTransaction(Db));
}

/// <summary>
/// Opens objects of one database. An object opened for write (or upgraded, erased) is recorded as it was;
/// Dispose without Commit puts every recorded object back and takes the new ones out of the database.
/// </summary>
public class Transaction : RXObject
{
    private readonly Dictionary<DBObject, object?[]> _before = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<DBObject> _added = new(ReferenceEqualityComparer.Instance);
    private bool _done;

    internal Transaction(Database db) => Db = db;
    internal Database Db { get; }
    public TransactionManager TransactionManager => Db.TransactionManager;

    public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

    public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
    {
        if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId, "Null object id");
        DBObject o = id.Target ?? throw new Runtime.Exception(ErrorStatus.WasErased, "Object not in the database");
        if (o.IsErased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased, "Object was erased");
        if (mode == OpenMode.ForWrite) Snap(o);
        return o;
    }

    /// <summary>Records the object as it is now, once.</summary>
    internal void Snap(DBObject o)
    {
        if (!_done && !_before.ContainsKey(o) && !_added.Contains(o)) _before[o] = o.Snapshot();
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (add) _added.Add(obj);
        else _added.Remove(obj);
    }

    public virtual void Commit()
    {
        if (_done) return;
        _done = true;
        Transaction? parent = Db.End(this);
        if (parent is not null)
        {
            foreach (KeyValuePair<DBObject, object?[]> kv in _before)
                if (!parent._before.ContainsKey(kv.Key) && !parent._added.Contains(kv.Key)) parent._before[kv.Key] = kv.Value;
            parent._added.UnionWith(_added);
        }
        foreach (DBObject o in _before.Keys)
        {
            if (o is DBText t) t.AdjustAlignment(Db);   // text is aligned when it is closed
            Db.RaiseModified(o);
        }
    }

    public virtual void Abort()
    {
        if (_done) return;
        _done = true;
        Db.End(this);
        foreach (KeyValuePair<DBObject, object?[]> kv in _before)
        {
            bool wasErased = kv.Key.Erased;
            kv.Key.Restore(kv.Value);
            if (wasErased != kv.Key.Erased) Db.RaiseErased(kv.Key, kv.Key.Erased);
        }
        foreach (DBObject o in _added) Db.Remove(o);
    }

    public override void Dispose()
    {
        if (!_done) Abort();
    }
}

/// <summary>A transaction that opens and closes objects directly; here the same as a transaction.</summary>
public class OpenCloseTransaction : Transaction
{
    internal OpenCloseTransaction(Database db) : base(db) { }
}
