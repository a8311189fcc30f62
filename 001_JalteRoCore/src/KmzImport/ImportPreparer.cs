#region

using JalteRo.Core.Drawing;

#endregion

namespace JalteRo.Core.KmzImport;

/// <summary>One placemark that is becoming an item, the label after the numbering and the layer it goes to, for the list and the drawing alike.</summary>
public sealed class ImportItem
{
    /// <summary>Rule.</summary>
    public ImportRule Rule { get; init; }
    /// <summary>Placemark.</summary>
    public KmlPlacemark Placemark { get; init; }
    /// <summary>The label the item is drawn with, empty where it has none.</summary>
    public string Label { get; init; } = "";
    /// <summary>The layer the item goes on.</summary>
    public string Layer { get; init; } = "";
}

/// <summary>The placemarks that will be drawn, after the numbering and the filter.</summary>
public sealed class PreparedImport
{
    /// <summary>Items.</summary>
    public List<ImportItem> Items { get; } = [];

    /// <summary>The number of placemarks left out by the filter.</summary>
    public int Left { get; set; }

    /// <summary>The labels that were renumbered, each with its new label.</summary>
    public List<(string Name, string Final)> Numbered { get; } = [];

    /// <summary>The labels that occur more than once.</summary>
    public List<string> Repeated { get; set; } = [];
}

/// <summary>
///     The part of an import that the drawing and the points file share: what the options change
///     about a placemark before it is placed, numbering the NNs and finding the names that repeat.
/// </summary>
public static class ImportPreparer
{
    /// <summary>Prepares.</summary>
    /// <param name="rules">Rules.</param>
    /// <param name="o">Options.</param>
    /// <param name="drawingLabels">The labels already on the drawing.</param>
    /// <param name="keep">Whether an item is kept; items it rejects are counted as left out.</param>
    public static PreparedImport Prepare(IReadOnlyList<ImportRule> rules, KmzImportOptions o, IEnumerable<string> drawingLabels, Func<ImportItem, bool> keep = null)
    {
        PreparedImport pre = new();

        // The labels already taken: those on the drawing and the names of all the points in the file.
        IEnumerable<string> taken = drawingLabels.Concat(rules
            .Where(static r => r.Geometry == PlacemarkGeometry.Point)
            .SelectMany(static r => r.Items)
            .Select(static p => ImportLabels.Clean(p.Name)));
        // With NumberNn off, labels pass through unchanged and Numbered stays empty.
        NnNumbering nn = o.NumberNn ? new NnNumbering(o.NnWords, o.NnAfterHighest, taken) : null;

        foreach (ImportRule r in rules.Where(static r => r.On))
        {
            // Only points drawn with text or a block carry a label; lines, areas and plain points
            // get an empty label and are never numbered.
            bool named = r.Geometry == PlacemarkGeometry.Point && r.Draw != DrawAs.Point;
            foreach (KmlPlacemark p in r.Items)
            {
                ImportItem it = new() { Rule = r, Placemark = p, Label = named ? ImportLabels.Clean(p.Name) : "", Layer = ImportPlanner.LayerFor(r, p) };
                // The filter runs before numbering, so items left out use up no number.
                if (keep is not null && !keep(it))
                {
                    pre.Left++;
                    continue;
                }

                if (nn is not null && it.Label.Length > 0)
                {
                    string numbered = nn.Apply(it.Label);
                    if (numbered != it.Label)
                    {
                        pre.Numbered.Add((it.Label, numbered));
                        // ImportItem is init-only, so a renumbered label needs a new item; the
                        // layer is kept from the first one.
                        it = new ImportItem { Rule = r, Placemark = p, Label = numbered, Layer = it.Layer };
                    }
                }

                pre.Items.Add(it);
            }
        }

        // Repeats are looked for after numbering, among the final labels of the kept items only.
        pre.Repeated = ImportLabels.Repeated(pre.Items.Where(static i => i.Label.Length > 0).Select(static i => i.Label));
        return pre;
    }
}
