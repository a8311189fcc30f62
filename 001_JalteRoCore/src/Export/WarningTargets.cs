using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Geo;

namespace JalteRo.Core.Export;

/// <summary>
/// Where a warning's fault is, resolved to the AutoCAD handles of the design to select.
/// Pure, so it is unit-tested without AutoCAD.
/// </summary>
public static class WarningTargets
{
    /// <summary>How close a block, text or polyline must be to count as part of the fault.</summary>
    private const double Reach = 0.01;

    /// <summary>
    /// The design entities a warning points at. Prefers the handles the warning carries,
    /// and otherwise looks around the warning's location.
    /// </summary>
    public static List<string> Of(ExportWarning w, DrawingData data)
    {
        // Handles carried by the warning win outright, even when the warning also has a location;
        // the list is a copy, so callers may change it.
        if (w.Handles is { Count: > 0 })
            return w.Handles.ToList();
        // A null data gives an empty result rather than a lookup.
        if (w.Location is not { } at || data is null)
            return new List<string>();   // a location-less warning has nothing to point at
        return At(data, at);
    }

    /// <summary>
    /// The entities within <see cref="Reach"/> of a point, for warnings that do not carry
    /// handles. Falls back to the lines and arrows touching the point when no block or
    /// text sits there (a cable stub end).
    /// </summary>
    public static List<string> At(DrawingData data, XY at)
    {
        // Strictly less than Reach, so an item exactly 0.01 away is not counted. The distance is
        // planar, so any elevation is ignored.
        bool near(XY p) => Planar.Distance(p, at) < Reach;
        // Every point item within reach is taken, not just the nearest, so two blocks stacked on
        // the same spot are both selected. Empty handles are dropped and each handle appears once.
        var here = data.Fdts.Where(f => near(f.Point)).Select(f => f.Handle)
            .Concat(data.Fats.Where(f => near(f.Point)).Select(f => f.Handle))
            .Concat(data.Poles.Where(p => near(p.Point)).Select(p => p.Handle))
            .Concat(data.HomepassTexts.Where(t => near(t.Point)).Select(t => t.Handle))
            .Concat(data.Jcs.Where(j => near(j.Point)).Select(j => j.Handle))
            .Concat(data.Slacks.Where(s => near(s.Point)).Select(s => s.Handle))
            .Where(h => h.Length > 0)
            .Distinct()
            .ToList();
        // The line fallback runs only when no point item is near. A block sitting on a cable end
        // hides that cable from the result.
        if (here.Count > 0) return here;

        // Nothing of its own sits there, so the fault is a line endpoint:
        // hand back the lines and arrows reaching it.
        return data.Cables.Concat(data.Slings).Concat(data.FatAreas)
            .Where(l => l.Vertices.Any(near))
            .Select(l => l.Handle).Concat(data.Arrows.Where(a => near(a.Start) || near(a.End)).Select(a => a.Handle))
            .Where(h => h.Length > 0)
            .Distinct()
            .ToList();
    }
}
