// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): object ids, handles and id collections.
using System.Collections;
using System.Collections.ObjectModel;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>A handle: the object's number in its drawing, written in hex.</summary>
public readonly struct Handle : IEquatable<Handle>
{
    public Handle(long value) => Value = value;
    public long Value { get; }
    public bool Equals(Handle o) => Value == o.Value;
    public override bool Equals(object? o) => o is Handle h && Equals(h);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
    public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
    public override string ToString() => Value.ToString("X");
}

/// <summary>The id of an object in a database (the database and the handle).</summary>
public readonly struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
{
    internal ObjectId(Database db, long handle) { Db = db; H = handle; }
    internal Database? Db { get; }
    internal long H { get; }
    internal DBObject? Target => Db?.Find(H);

    public static ObjectId Null => default;
    public bool IsNull => Db is null || H == 0;
    public bool IsValid => Target is not null;
    public bool IsErased => !IsNull && (Target?.IsErased ?? true);
    public Handle Handle => new(H);
    public Database Database => Db!;
    public RXClass ObjectClass => Target is { } o ? o.GetRXClass() : RXClass.Of(typeof(DBObject));
    /// <summary>
    /// With no transaction this stub returns the object itself; AutoCAD's GetObject needs a top
    /// transaction and throws without one.
    /// </summary>
    public DBObject GetObject(OpenMode mode) => Db!.TopTransaction is { } tr
        ? tr.GetObject(this, mode) : Target ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);

    public bool Equals(ObjectId o) => ReferenceEquals(Db, o.Db) && H == o.H || IsNull && o.IsNull;
    public override bool Equals(object? o) => o is ObjectId id && Equals(id);
    public override int GetHashCode() => IsNull ? 0 : HashCode.Combine(Db, H);
    public int CompareTo(ObjectId o) => H.CompareTo(o.H);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
    public override string ToString() => IsNull ? "(0)" : $"({H:X})";
}

/// <summary>A list of object ids.</summary>
public class ObjectIdCollection : Collection<ObjectId>, IDisposable
{
    public ObjectIdCollection() { }
    public new int Add(ObjectId id) { base.Add(id); return Count - 1; }
    /// <summary>
    /// This does nothing here; AutoCAD's collection frees its native array on Dispose.
    /// </summary>
    public void Dispose() { }
}

/// <summary>A list of objects (e.g. the pieces of a split curve).</summary>
public class DBObjectCollection : Collection<DBObject>, IDisposable
{
    public new int Add(DBObject o) { base.Add(o); return Count - 1; }
    public void Dispose() { }
}

/// <summary>One source-to-clone pair of a cloning run.</summary>
public readonly struct IdPair
{
    public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerXlated)
    { Key = key; Value = value; IsCloned = isCloned; IsPrimary = isPrimary; IsOwnerXlated = isOwnerXlated; }
    public ObjectId Key { get; }
    public ObjectId Value { get; }
    public bool IsCloned { get; }
    public bool IsPrimary { get; }
    public bool IsOwnerXlated { get; }
}

/// <summary>The source-to-clone pairs of a cloning run.</summary>
public class IdMapping : IEnumerable<IdPair>, IDisposable
{
    private readonly Dictionary<ObjectId, IdPair> _pairs = new();
    public void Add(IdPair pair) => _pairs[pair.Key] = pair;
    public IdPair this[ObjectId key] => _pairs[key];
    internal bool TryGet(ObjectId key, out IdPair pair) => _pairs.TryGetValue(key, out pair);
    public IEnumerator<IdPair> GetEnumerator() => _pairs.Values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}
