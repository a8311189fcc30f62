// Stand-in for AutoCAD's API (Autodesk.AutoCAD.EditorInput): selection sets and selection filters.
using System.Collections;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput;

/// <summary>One selected object.</summary>
public class SelectedObject
{
    internal SelectedObject(ObjectId id) => ObjectId = id;

    public ObjectId ObjectId { get; }
}

/// <summary>A set of selected objects.</summary>
public class SelectionSet : IEnumerable<SelectedObject>
{
    private readonly List<SelectedObject> _items;

    internal SelectionSet(IEnumerable<ObjectId> ids) => _items = ids.Select(id => new SelectedObject(id)).ToList();

    public int Count => _items.Count;

    public SelectedObject this[int index] => _items[index];

    public ObjectId[] GetObjectIds() => _items.Select(o => o.ObjectId).ToArray();

    public IEnumerator<SelectedObject> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A filter on DXF group values: code 0 (entity type names) and 8 (layer names), each a comma list of names with
/// the wildcards * and ?, any case. All the values given must match.
/// </summary>
public class SelectionFilter
{
    private readonly TypedValue[] _values;

    public SelectionFilter(TypedValue[] value) => _values = value;

    internal bool Accepts(Entity entity) => _values.All(v => v.TypeCode switch
    {
        0 => Matches(entity.GetRXClass().DxfName, v.Value),
        8 => Matches(entity.Layer, v.Value),
        _ => true,
    });

    private static bool Matches(string name, object? patterns) =>
        (patterns?.ToString() ?? "").Split(',').Any(p =>
            Regex.IsMatch(name, "^" + Regex.Escape(p.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase));
}
