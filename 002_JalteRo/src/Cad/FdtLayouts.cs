using Autodesk.AutoCAD.DatabaseServices;
using JalteRo.Core;
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Profile;
using JalteRo.Core.Summary;
using JalteRo.Profiles;

namespace JalteRo.Cad;

/// <summary>
/// Renames a drawing made with the old pre-FDT summary module, whose sheets are named by a bare number. Each
/// sheet's main viewport is checked against the FAT positions: the sheet is given the FDT whose own FATs show
/// most in it. Sheets whose viewport shows no FAT are given the remaining FDTs in sheet order, but only when
/// their count matches; otherwise they are reported and left alone.
///
/// Later runs rename the viewports after the FDT they are looking at, and extents-zoom to the whole model, so
/// one window can land on more than one FDT. A viewport therefore resolves only to the FDT whose own block has
/// the most FATs showing.
///
/// Only FDTs whose id follows the FDT block-id pattern are considered. No layout is renamed when two sheets
/// would get the same name or when a new name is already used by a layout.
/// </summary>
public static class FdtLayouts
{
    public static List<string> RenameOldSheets(Database db, ToolProfile p, IReadOnlyCollection<(int N, string Id)> fdts)
    {
        var findings = new List<string>();
        var fdtsOrdered = fdts
            .Where(f => IdParser.IsMtiFdtId(f.Id))
            .DistinctBy(f => f.N)
            .OrderBy(f => f.N)
            .ToList();
        if (fdtsOrdered.Count == 0) return findings;

        var names = new List<string>();
        var candidates = new List<(string Name, int Number, int? FdtRow)>();
        var fats = DwgReader.Read(db, p).Fats;
        using (var tx = db.TransactionManager.StartOpenCloseTransaction())
        {
            var dict = (DBDictionary)tx.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
            foreach (var e in dict)
            {
                var layout = (Layout)tx.GetObject(e.Value, OpenMode.ForRead);
                if (layout.ModelType) continue;
                names.Add(layout.LayoutName);
                // Only names that give a number with a false flag become candidates. The rest
                // still go into names.
                if (Kop.SheetNumber(layout.LayoutName, p.SummaryLayout) is not (int number, false)) continue;

                // The viewport with the most FATs showing decides the sheet's FDT. Later runs rename the
                // viewports to follow their FDTs, and extents-zoom over the whole model, so one window can
                // sit on more than one FDT and still show mostly its own. On a tie the lower number wins.
                int? fdtRow = null;
                var vp = KopLayout.MainViewport(tx, layout.BlockTableRecordId);
                if (vp != null)
                {
                    var showing = fdtsOrdered
                        .Select(f => (f.N, Shown: fats.Count(a =>
                            a.Id.StartsWith(f.Id + "-", StringComparison.OrdinalIgnoreCase)
                            && KopLayout.Shows(vp, a.Point.X, a.Point.Y))))
                        .Where(x => x.Shown > 0)
                        .OrderByDescending(x => x.Shown)
                        .ToList();
                    if (showing.Count > 0) fdtRow = showing[0].N;
                }
                candidates.Add((layout.LayoutName, number, fdtRow));
            }
        }
        if (candidates.Count == 0) return findings;

        // Viewports say which FDT each sheet's table belongs to; those that say nothing get their order.
        var plan = new Dictionary<string, (int N, string How)>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in candidates.Where(o => o.FdtRow is not null))
            plan[c.Name] = (c.FdtRow!.Value, "its viewport shows that FDT");
        var unresolved = candidates.Where(o => o.FdtRow is null).OrderBy(o => o.Number).ToList();
        // These are the FDTs no viewport has claimed. They pair with the unresolved sheets in
        // ascending order, lowest sheet number to lowest FDT number.
        var rows = fdtsOrdered.Where(f => plan.Values.All(v => v.N != f.N)).ToList();
        // If the counts differ, every unresolved sheet stays out of the plan, but sheets resolved
        // by viewport are still renamed.
        if (unresolved.Count > 0 && unresolved.Count == rows.Count)
            for (int i = 0; i < unresolved.Count; i++)
                plan[unresolved[i].Name] = (rows[i].N, "by order - its viewport shows no FAT");
        else if (unresolved.Count > 0)
            findings.Add($"Layout(s) {string.Join(", ", unresolved.Select(b => $"\"{b.Name}\""))} show no FAT - "
                + $"not renamed; rename them to the FDT code (e.g. \"{Kop.SheetName(p.SummaryLayout, fdtsOrdered[0].N, true)}\") by hand.");

        var newNames = plan.ToDictionary(kv => kv.Key, kv => Kop.SheetName(p.SummaryLayout, kv.Value.N, true), StringComparer.OrdinalIgnoreCase);
        var dupes = newNames.GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
        // names holds every paper-space layout as it was before any rename, so a new name matching
        // any of them blocks the run, even one this run would rename away.
        var clash = newNames.Where(kv => names.Contains(kv.Value, StringComparer.OrdinalIgnoreCase)).ToList();
        // One duplicate or clash stops every rename, and only the findings are returned.
        if (dupes.Count > 0 || clash.Count > 0)
        {
            foreach (var g in dupes)
                findings.Add($"Layouts {string.Join(" and ", g.Select(kv => $"\"{kv.Key}\""))} both show {g.Key} - no layout renamed; check their viewports.");
            foreach (var kv in clash)
                findings.Add($"Layout \"{kv.Key}\" would be renamed \"{kv.Value}\", but that layout exists already - no layout renamed.");
            return findings;
        }

        var mgr = LayoutManager.Current;
        foreach (var (old, now) in newNames.OrderBy(kv => kv.Value))
        {
            mgr.RenameLayout(old, now);
            findings.Add($"Layout \"{old}\" renamed \"{now}\" ({plan[old].How}).");
        }
        return findings;
    }
}
