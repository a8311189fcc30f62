/*
 * Keeps named strings inside a drawing, in one sub-dictionary of the named objects dictionary with
 * one Xrecord per key. Write splits a value into type-1 (string) entries of at most 1000
 * characters each; Read concatenates the type-1 entries back in order. Read works in an open-close
 * transaction and treats AutoCAD errors as an absent value. Write opens, and commits, its own
 * transaction.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace JalteRo.Cad;

/// <summary>
/// Drawing-attached string storage built on DBDictionary → Xrecord, so a
/// drawing carries its stored values with it.
/// </summary>
public static class DrawingStore
{
    private const string DictName = "JALTERO";
    /// <summary>
    /// For example, a 2500-character value is stored as three entries of 1000, 1000 and 500
    /// characters.
    /// </summary>
    private const int ChunkSize = 1000;

    /// <summary>The stored string, or null when absent.</summary>
    public static string? Read(Database db, string key)
    {
        try
        {
            using OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction();
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // A missing sub-dictionary and a missing key both yield null.
            if (!nod.Contains(DictName)) return null;
            DBDictionary dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForRead);
            if (!dict.Contains(key)) return null;
            Xrecord record = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForRead);

            System.Text.StringBuilder sb = new();
            // An Xrecord without data reads back as an empty string, not as null.
            ResultBufferEnumerator it = (record.Data ?? new ResultBuffer()).GetEnumerator();
            while (it.MoveNext())
            {
                TypedValue tv = it.Current;
                // Entries whose type code is not 1 are ignored.
                if (tv.TypeCode == 1) sb.Append((string)tv.Value);
            }

            return sb.ToString();
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // Only AutoCAD runtime errors are swallowed here; any other exception type propagates
            // to the caller.
            return null;
        }
    }

    /// <summary>Store a string, split into chunks of type-1 values.</summary>
    public static void Write(Database db, string key, string value)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
        DBDictionary dict;
        if (nod.Contains(DictName))
        {
            dict = (DBDictionary)tr.GetObject(nod.GetAt(DictName), OpenMode.ForWrite);
        }
        else
        {
            dict = new DBDictionary();
            // The sub-dictionary is created on the first write and reused after that.
            nod.SetAt(DictName, dict);
            tr.AddNewlyCreatedDBObject(dict, true);
        }

        ResultBuffer rb = new();
        for (int i = 0; i < value.Length; i += ChunkSize)
            rb.Add(new TypedValue(1, value.Substring(i, Math.Min(ChunkSize, value.Length - i))));
        // An empty value still gets a single empty entry, so the Xrecord is never left with no
        // data.
        if (rb.AsArray().Length == 0) rb.Add(new TypedValue(1, ""));

        if (dict.Contains(key))
        {
            Xrecord existing = (Xrecord)tr.GetObject(dict.GetAt(key), OpenMode.ForWrite);
            // Replacing Data discards all previous chunks, so a shorter value leaves no stale tail
            // behind.
            existing.Data = rb;
        }
        else
        {
            Xrecord record = new() { Data = rb };
            dict.SetAt(key, record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        // Without this commit, disposing the transaction would abort every change above.
        tr.Commit();
    }
}
