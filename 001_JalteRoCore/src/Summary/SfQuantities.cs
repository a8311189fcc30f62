/*
 * Tallies the numbers a sub feeder bill of quantities prints, taking them from an export model,
 * and renders them as fixed-width text lines. From makes one pass over each entity type. Cables
 * are grouped by core count with their route, slack and KMZ lengths, closures by capacity and
 * existing flag, slacks into new and existing, and poles by key. The slack list is built before
 * the cable loop because each cable row counts the slacks lying on it. The totals are recomputed
 * from the rows on every read, so they cannot drift from the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Boq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Kml;
using Polyfills;

namespace JalteRo.Core.Summary;

/// Every number the Sub Feeder BOQ prints, taken off the model.
public sealed class SfQuantities
{
    /// How far a slack may sit from a cable and still count as on it.
    public const double SlackOnCableMeters = 20;

    public List<string> FdtIds {get; } = new();
    public List<SfCableRow> Cables {get; } = new();
    public List<SfClosureRow> Closures {get; } = new();

    /// New slacks only.
    public int NewSlacks {get; private set;}
    /// The handle of every new slack.
    public List<string> NewSlackHandles {get; } = new();
    /// Every existing slack found, named or not.
    public List<SfExistingSlack> ExistingSlacks {get; } = new();

    /// <summary>
    /// A cable's route is rounded before it is added, so Route is the sum of whole-meter pieces,
    /// not the rounded sum of raw lengths.
    /// </summary>
    public double Route => Cables.Sum(c => c.Route);
    public double Length => Cables.Sum(c => c.Length);
    public int AllPoles => Poles.Values.Sum();

    /// <summary>
    /// Pole counts by kind.
    /// </summary>
    public Dictionary<string, int> Poles {get; } = new();

    /// <summary>
    /// The handles behind each pole count.
    /// </summary>
    public Dictionary<string, List<string>> PoleHandles {get; } = new();

    /// <summary>
    /// A closure row is either all new or all existing, so these two totals together cover every
    /// counted closure.
    /// </summary>
    public int ClosuresNew => Closures.Where(c => !c.Existing).Sum(c => c.Count);
    public int ClosuresExisting => Closures.Where(c => c.Existing).Sum(c => c.Count);

    public static SfQuantities From(ExportModel model, Preset preset, Func<ExportEntity, double> lengthOf)
    {
        var q = new SfQuantities();
        q.FdtIds.AddRange(BoqQuantities.FdtIds(model));

        // Slacks first, because each cable counts the slacks on it.
        var slacks = model.Entities.Where(e => e.Type == "SLACK" && e.Point != null).ToList();

        // When every slack has map coordinates, count them along the cable's WGS84 route;
        // otherwise fall back to the planar distance test.
        var allOnMap = slacks.All(s => s.LonLat != null);
        // This list is only read when allOnMap holds, and then it holds every slack.
        var slackLonLat = slacks.Where(s => s.LonLat != null).Select(s => s.LonLat!.Value).ToList();

        foreach (var cable in model.Entities.Where(e => e.Type == "CABLE"))
        {
            var cores = DesignSummary.CoresOf(cable.Layer);
            // There is one row per core count. For example, two 24-core cables and one 48-core
            // cable give two rows, and the 24-core row ends with Pieces = 2.
            var row = q.Cables.FirstOrDefault(x => x.Cores == cores);
            if (row == null) q.Cables.Add(row = new SfCableRow {Cores = cores});

            var route = Math.Round(lengthOf(cable));
            // The WGS84 test needs at least two vertices. A cable with fewer falls back to the
            // planar test even when every slack has map coordinates. A slack near two cables
            // counts toward each of them.
            var slackCount = allOnMap && cable.VerticesWgs84.Count > 1
                ? KmlPostProcessor.SlacksOnCable(cable.VerticesWgs84, slackLonLat)
                : slacks.Count(s => Near(s.Point!.Value, cable.Vertices));

            row.Pieces++;
            row.Route += route;
            row.Slacks += slackCount;
            row.Length += BoqLayout.KmzLength(route, slackCount, preset.SlackLengthPerUnit, preset.TolerancePercentage);
            if (cable.Handle.Length > 0) row.Handles.Add(cable.Handle);
        }

        // Fibre size ascending.
        q.Cables.Sort((a, b) => a.Cores.CompareTo(b.Cores));

        foreach (var jc in model.Entities.Where(e => e.Type == "JC"))
        {
            // Existing is read from the layer name alone, matched case-insensitively.
            var existing = jc.Layer.ToUpperInvariant().Contains("EXISTING");
            var row = q.Closures.FirstOrDefault(x => x.Capacity == jc.Capacity && x.Existing == existing);
            if (row == null) q.Closures.Add(row = new SfClosureRow {Capacity = jc.Capacity, Existing = existing});
            row.Count++;
            if (jc.Handle.Length > 0) row.Handles.Add(jc.Handle);
        }

        var defaults = model.Summary.SlackDefaultNames;
        foreach (var slack in slacks)
        {
            // When the summary has no default name for the handle, Numbered falls back to the
            // slack's own text, so Named comes out false.
            if (slack.Existing)
                q.ExistingSlacks.Add(new SfExistingSlack(
                    slack.Handle, slack.Text, defaults.GetValueOrDefault(slack.Handle, slack.Text), slack.Point!.Value));
            else { q.NewSlacks++; if (slack.Handle.Length > 0) q.NewSlackHandles.Add(slack.Handle); }
        }

        foreach (var pole in model.Entities.Where(e => e.Type == "POLE"))
        {
            var key = DesignSummary.PoleKey(pole);
            // A key not yet present reads as 0, so the first pole of a kind stores 1.
            q.Poles[key] = q.Poles.GetValueOrDefault(key) + 1;
            // Poles with an empty handle are still counted, so a kind's handle list can be shorter
            // than its count.
            if (pole.Handle.Length > 0)
                (q.PoleHandles.TryGetValue(key, out var handles)
                    ? handles
                    : q.PoleHandles[key] = new()).Add(pole.Handle);
        }

        return q;
    }

    /// <summary>
    /// A slack is on the cable if it sits within SlackOnCableMeters of the polyline.
    /// </summary>
    private static bool Near(XY p, IReadOnlyList<XY> line)
    {
        // Each segment is tested in turn. A one-vertex line falls through to a point distance
        // check, and an empty line returns false.
        for (var i = 0; i + 1 < line.Count; i++)
            if (Planar.DistanceToSegment(p, line[i], line[i + 1]) <= SlackOnCableMeters) return true;
        return line.Count == 1 && Planar.Distance(p, line[0]) <= SlackOnCableMeters;
    }

    public List<string> Report()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var report = new List<string> {"  SUB FEEDER (SF) - FDT " + string.Join(", ", FdtIds), "  SF CABLE (m)          route   slack    KMZ"};

        foreach (var c in Cables)
            report.Add(string.Format("  {0,-14}{1,12}{2,8}{3,8}",
                c.Label, c.Route.ToString("0", inv), c.Slacks, c.Length.ToString("0", inv)));
        report.Add(string.Format("  {0,-14}{1,12}{2,8}{3,8}",
            "Total", Route.ToString("0", inv), Cables.Sum(c => c.Slacks), Length.ToString("0", inv)));

        report.Add("  JOINT CLOSURE");
        foreach (var jc in Closures)
            report.Add(string.Format("  {0,-24}{1,6}", (jc.Existing ? "EXISTING " : "") + jc.Capacity, jc.Count));

        report.Add($"  SLACK  new {NewSlacks}, existing {ExistingSlacks.Count}");
        foreach (var s in ExistingSlacks)
            report.Add($"    {s.Name}{(s.Named ? $"  (was {s.Numbered})" : "")}");

        report.Add("  POLES");
        // Only kinds with a nonzero count are printed. Flag kinds follow, marked with "!".
        foreach (var (key, label, _) in Quantities.PoleRows)
            if (Poles.GetValueOrDefault(key) > 0)
                report.Add(string.Format("  {0,-24}{1,6}", label, Poles[key]));
        foreach (var (key, label) in Quantities.FlagRows)
            if (Poles.GetValueOrDefault(key) > 0)
                report.Add(string.Format("  ! {0,-22}{1,6}", label, Poles[key]));
        // AllPoles sums every key in Poles, including keys listed in neither PoleRows nor
        // FlagRows, so it can exceed the sum of the printed rows.
        report.Add(string.Format("  {0,-24}{1,6}", "All poles", AllPoles));

        return report;
    }
}
