using System;
using System.Collections.Generic;

namespace JalteRo.Core.Export;

public sealed record PoleText(
    string Text,
    XY Point,
    string Layer,
    string Class,
    string Handle = "")
{
    /// <summary>The spot the pole is measured from: its text point.</summary>
    public double NearX => Point.X;
    public double NearY => Point.Y;
}

public sealed record PolylineData(
    string Layer,
    List<XY> Vertices,
    string Handle = "");

public sealed record PointText(
    string Text,
    XY Point,
    string Handle = "");


public sealed record Segment(XY Start, XY End, string Handle = "");

public sealed record JcBlock(
    string Value,
    XY Point,
    string Layer,
    string Handle = "");

public sealed record SlackBlock(
    string Layer,
    XY Point,
    string Handle = "",
    string Name = "");

public sealed record KeptName(string Handle, string Name, string SavedHandle)
{
}

public static class KeptNames
{
    /// <summary>
    /// Returns handle to trimmed name. A repeated handle keeps the last qualifying name.
    /// </summary>
    public static Dictionary<string, string> Resolve(IEnumerable<KeptName> blocks)
    {
        var cleaned = new List<KeptName>();

        foreach (KeptName block in blocks)
        {
            // Blank or whitespace-only names are dropped and never appear in the result.
            if (block.Name.Trim().Length > 0)
            {
                cleaned.Add(block);
            }
        }

        // Names compare ignoring case, so "Pole" and "pole" count as the same name.
        var savedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unsavedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (KeptName block in cleaned)
        {
            if (block.Handle == block.SavedHandle)
            {
                savedNames.Add(block.Name.Trim());
            }
            else
            {
                unsavedCounts[block.Name.Trim()] = unsavedCounts.TryGetValue(block.Name.Trim(), out int count) ? count + 1 : 1;
            }
        }

        var result = new Dictionary<string, string>();

        foreach (KeptName block in cleaned)
        {
            string name = block.Name.Trim();
            // A block whose handle equals its saved handle always keeps its name; any other keeps
            // it only if no saved block uses the name and exactly one unsaved block has it.
            // unsavedCounts[name] always exists here, since the first check failing means it was
            // counted.
            if (block.Handle == block.SavedHandle || (!savedNames.Contains(name) && unsavedCounts[name] == 1))
            {
                result[block.Handle] = name;
            }
        }

        return result;
    }
}
