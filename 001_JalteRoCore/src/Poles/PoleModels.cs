using System;
using System.Collections.Generic;
using JalteRo.Core.Export;

namespace JalteRo.Core.Poles;

public sealed record PoleBlockInfo(object Id, XY Position, PoleKind Kind);

public static class PoleKinds
{
    /// <summary>
    /// True when the trimmed layer contains "EXISTING" in any case, or equals the trimmed
    /// configured layer or starts with it plus a space; with "POLES" configured, "poles 2" matches
    /// but "POLES-2" does not.
    /// </summary>
    public static bool IsExistingLabelLayer(string layer, string existingPoleLayer)
    {
        var trimmedLayer = layer.Trim();
        var trimmedExistingLayer = existingPoleLayer.Trim();
        // A blank configured layer leaves only the substring test.
        return trimmedLayer.IndexOf("EXISTING", StringComparison.OrdinalIgnoreCase) >= 0
            || (trimmedExistingLayer.Length > 0
                && (trimmedLayer.Equals(trimmedExistingLayer, StringComparison.OrdinalIgnoreCase)
                    || trimmedLayer.StartsWith(trimmedExistingLayer + " ", StringComparison.OrdinalIgnoreCase)));
    }
}

public sealed record PlannedLabel(PoleBlockInfo Block, string Name, int Segment);

public sealed record RoutePart(List<XY> Vertices, int Segment);
