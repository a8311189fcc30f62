// Stand-in for AutoCAD's API (Autodesk.AutoCAD.DatabaseServices): dictionaries, Xrecords and the drawing's summary info.
using System.Collections;
using System.Collections.Specialized;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>One key and object id of a dictionary.</summary>
public readonly struct DBDictionaryEntry
{
    public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

/// <summary>Named objects, kept in the order added; keys compare ignoring case; erased entries are hidden.</summary>
public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    internal List<KeyValuePair<string, ObjectId>> Items = [];

    private int IndexOf(string key) =>
        Items.FindIndex(kv => kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase) && !kv.Value.IsErased);

    internal IEnumerable<DBObject> Values => this.Select(e => e.Value.Target!);
    public int Count => this.Count();
    public bool Contains(string key) => IndexOf(key) >= 0;
    public ObjectId GetAt(string key) => IndexOf(key) is var i and >= 0 ? Items[i].Value
        : throw new Runtime.Exception(ErrorStatus.KeyNotFound, $"No entry \"{key}\"");
    internal string NameAt(ObjectId id) => Items.First(kv => kv.Value == id).Key;

    /// <summary>Puts the object under the key (adding it to the drawing when it is new); a former entry of that key goes.</summary>
    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        if (Db is null) throw new Runtime.Exception(ErrorStatus.NotApplicable, "Dictionary not in a database");
        Db.TopTransaction?.Snap(this);
        ObjectId id = newValue.Db is null ? Db.Add(newValue, ObjectId) : newValue.ObjectId;
        Items.RemoveAll(kv => kv.Key.Equals(searchKey, StringComparison.OrdinalIgnoreCase));
        Items.Add(new(searchKey, id));
        return id;
    }

    public ObjectId Remove(string key)
    {
        ObjectId id = GetAt(key);
        Remove(id);
        return id;
    }

    public void Remove(ObjectId id)
    {
        Db?.TopTransaction?.Snap(this);
        Items.RemoveAll(kv => kv.Value == id);
    }

    internal void Rename(string oldKey, string newKey)
    {
        int i = IndexOf(oldKey);
        if (i < 0) return;
        Db?.TopTransaction?.Snap(this);
        Items[i] = new(newKey, Items[i].Value);
    }

    public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
        Items.Where(kv => kv.Value.Target is { IsErased: false }).Select(kv => new DBDictionaryEntry(kv.Key, kv.Value)).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A record of typed values stored in a dictionary.</summary>
public class Xrecord : DBObject
{
    internal TypedValue[] Values = [];
    public ResultBuffer? Data
    {
        get => Values.Length == 0 ? null : new ResultBuffer(Values);
        set => Values = value?.AsArray() ?? [];
    }
}

/// <summary>The drawing's properties; custom properties keep their order.</summary>
public sealed class DatabaseSummaryInfo
{
    internal OrderedDictionary Custom = new();
    public IDictionaryEnumerator CustomProperties => Custom.GetEnumerator();
}

/// <summary>Edits a copy of a drawing's summary info.</summary>
public sealed class DatabaseSummaryInfoBuilder
{
    private readonly OrderedDictionary _custom = new();
    public DatabaseSummaryInfoBuilder() { }
    public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
    {
        foreach (DictionaryEntry e in info.Custom) _custom[e.Key] = e.Value;
    }
    public IDictionary CustomPropertyTable => _custom;
    public DatabaseSummaryInfo ToDatabaseSummaryInfo()
    {
        var info = new DatabaseSummaryInfo();
        foreach (DictionaryEntry e in _custom) info.Custom[e.Key] = e.Value;
        return info;
    }
}
