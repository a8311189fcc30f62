// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): the base of every stored object, with xdata.
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>An object that can live in a database: id, handle, owner, erased flag and xdata.</summary>
public abstract class DBObject : RXObject
{
    internal Database? Db;
    internal long H;
    internal ObjectId Owner;
    internal bool Erased;
    /// <summary>Xdata per registered application, in order; arrays are replaced, never changed.</summary>
    internal List<KeyValuePair<string, TypedValue[]>> Xd = [];

    public ObjectId ObjectId => Db is null || H == 0 ? ObjectId.Null : new ObjectId(Db, H);
    public Handle Handle => new(H);
    public Database Database => Db!;
    public bool IsErased => Erased;

    public void UpgradeOpen() => Db?.TopTransaction?.Snap(this);
    public void Erase() => Erase(true);

    /// <summary>Erases (true) or unerases (false); containers hide erased objects.</summary>
    public void Erase(bool erasing)
    {
        if (Erased == erasing) return;
        Db?.TopTransaction?.Snap(this);
        Erased = erasing;
        OnErased(erasing);
        Db?.RaiseErased(this, erasing);
    }

    internal virtual void OnErased(bool erasing) { }

    public RXClass GetRXClass() => RXClass.Of(GetType());

    public ResultBuffer? GetXDataForApplication(string appName)
    {
        foreach (KeyValuePair<string, TypedValue[]> kv in Xd)
            if (kv.Key.Equals(appName, StringComparison.OrdinalIgnoreCase))
                return new ResultBuffer([new TypedValue(1001, kv.Key), .. kv.Value]);
        return null;
    }

    /// <summary>All xdata; setting it replaces the data of each application named (an application alone removes its data).</summary>
    public ResultBuffer? XData
    {
        get => Xd.Count == 0 ? null : new ResultBuffer(Xd.SelectMany(kv => (TypedValue[])[new TypedValue(1001, kv.Key), .. kv.Value]).ToArray());
        set
        {
            if (value is null) return;
            string? app = null;
            List<TypedValue> data = [];
            void Flush()
            {
                if (app is null) return;
                int i = Xd.FindIndex(kv => kv.Key.Equals(app, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) Xd.RemoveAt(i);
                if (data.Count > 0) Xd.Insert(i >= 0 ? i : Xd.Count, new(app, data.ToArray()));
            }
            foreach (TypedValue tv in value)
            {
                if (tv.TypeCode == 1001) { Flush(); app = (string)tv.Value; data = []; }
                else data.Add(tv);
            }
            Flush();
        }
    }

    /// <summary>A copy that belongs to no database.</summary>
    public virtual object Clone()
    {
        var copy = (DBObject)MemberwiseClone();
        foreach (FieldInfo f in Fields(GetType())) f.SetValue(copy, CopyValue(f.GetValue(this)));
        copy.Db = null;
        copy.H = 0;
        copy.Owner = ObjectId.Null;
        copy.Erased = false;
        copy.AfterClone(this);
        return copy;
    }

    /// <summary>Fixes up owned parts of a fresh copy.</summary>
    internal virtual void AfterClone(DBObject source) { }

    /// <summary>The object's state, for undo.</summary>
    internal object?[] Snapshot() => Fields(GetType()).Select(f => CopyValue(f.GetValue(this))).ToArray();

    /// <summary>Takes another object's state (not its identity: database, handle, owner, erased flag).</summary>
    internal void CopyFrom(DBObject other)
    {
        foreach (FieldInfo f in Fields(GetType()))
            if (f.DeclaringType != typeof(DBObject) || f.Name == nameof(Xd)) f.SetValue(this, CopyValue(f.GetValue(other)));
    }

    internal void Restore(object?[] state)
    {
        FieldInfo[] fields = Fields(GetType());
        for (int i = 0; i < fields.Length; i++) fields[i].SetValue(this, CopyValue(state[i]));
    }

    private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

    private static FieldInfo[] Fields(Type type)
    {
        lock (FieldCache)
        {
            if (FieldCache.TryGetValue(type, out FieldInfo[]? f)) return f;
            List<FieldInfo> all = [];
            for (Type? t = type; t is not null && t != typeof(RXObject); t = t.BaseType)
                all.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return FieldCache[type] = all.ToArray();
        }
    }

    /// <summary>Lists and arrays are copied (one level); everything else is shared.</summary>
    private static object? CopyValue(object? v) => v switch
    {
        Array a => a.Clone(),
        System.Collections.IList l when v.GetType().IsGenericType => Activator.CreateInstance(v.GetType(), l),
        _ => v,
    };
}

/// <summary>Arguments of the database's object events.</summary>
public class ObjectEventArgs : EventArgs
{
    public ObjectEventArgs(DBObject obj) => DBObject = obj;
    public DBObject DBObject { get; }
}

/// <summary>Arguments of <see cref="Database.ObjectErased"/>.</summary>
public class ObjectErasedEventArgs : ObjectEventArgs
{
    public ObjectErasedEventArgs(DBObject obj, bool erased) : base(obj) => Erased = erased;
    public bool Erased { get; }
}

/// <summary>A group code and its value.</summary>
public readonly struct TypedValue
{
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    public TypedValue(int typeCode) : this(typeCode, null!) { }
    public short TypeCode { get; }
    public object Value { get; }
    public override string ToString() => $"({TypeCode},{Value})";
}

/// <summary>Group codes.</summary>
public enum DxfCode
{
    Start = 0,
    ExtendedDataRegAppName = 1001,
    ExtendedDataAsciiString = 1000,
    ExtendedDataInteger16 = 1070,
}

/// <summary>A list of typed values.</summary>
public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
{
    private readonly List<TypedValue> _values = [];
    public ResultBuffer() { }
    public ResultBuffer(params TypedValue[] values) => _values.AddRange(values);
    public void Add(TypedValue value) => _values.Add(value);
    public TypedValue[] AsArray() => _values.ToArray();
    public ResultBufferEnumerator GetEnumerator() => new(_values);
    IEnumerator<TypedValue> IEnumerable<TypedValue>.GetEnumerator() => _values.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _values.GetEnumerator();
    public void Dispose() { }
}

/// <summary>Walks a <see cref="ResultBuffer"/>.</summary>
public sealed class ResultBufferEnumerator : IEnumerator<TypedValue>
{
    private readonly List<TypedValue> _values;
    private int _i = -1;
    internal ResultBufferEnumerator(List<TypedValue> values) => _values = values;
    public TypedValue Current => _values[_i];
    object System.Collections.IEnumerator.Current => Current;
    public bool MoveNext() => ++_i < _values.Count;
    public void Reset() => _i = -1;
    public void Dispose() { }
}
