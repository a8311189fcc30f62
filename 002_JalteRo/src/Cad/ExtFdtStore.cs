using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using JalteRo.Core.Export;
using JalteRo.Core.Ids;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Cad;

/// <summary>
/// Which FDT number an EXTRA FDT is: a drawing can hold several FDTs and each extra one is numbered
/// inside its own host FDT, so <c>FDT 2.095a</c> on <c>FDT002</c> and on <c>FDT007</c> are two fdts that
/// can come out as the same item and be blended by the import. It is read back when that happens: into
/// a free number this drawing has not used (the picked host usually sits on an off-block, so the
/// number is NEW, and the vendor export lists it as its own fdt). Asked once per extra id, kept in the
/// drawing (one field, like the survey scale); changed in the panel.
/// </summary>
public static class ExtFdtStore
{
    /// <summary>
    /// Every saved extra number sits under this single drawing key, so each Set rewrites the whole
    /// map rather than one entry.
    /// </summary>
    private const string Key = "EXT_FDT_NUMBERS";

    public static Dictionary<string, int> Read(Database db) => ExtFdt.ParseNumbers(DrawingStore.Read(db, Key));

    public static void Set(Database db, string writtenId, int number)
    {
        // Read fresh from the drawing so a number saved earlier in the same run is kept when the
        // map is written back.
        var all = Read(db);
        // A zero or negative number removes the entry, so the id is asked for again before the
        // next export.
        if (number > 0)
            all[writtenId.Trim()] = number;
        else
            all.Remove(writtenId.Trim());
        DrawingStore.Write(db, Key, ExtFdt.FormatNumbers(all));
    }

    /// <summary>The fdts with the extras resolved to their own number (what every command shows and exports).</summary>
    public static List<FdtBlock> Resolve(Database db, ToolProfile p, IReadOnlyList<FdtBlock> fdts)
    {
        if (!fdts.Any(f => ExtFdt.IsExt(f.Id)))
            return fdts.ToList(); // nothing written: skip scanning the drawing for every other fdt
        // Only reached when some extra is present, because every fdt id in the drawing is needed
        // to resolve its number.
        var allFdtIds = DwgReader.AllFdtIds(db, p);
        return ExtFdt.Resolve(fdts, Read(db), DwgReader.ResolveScheme(db, p), allFdtIds);
    }

    /// <summary>Extras written on the drawing that have no number saved yet (the import needs one for each, and there is no default for it).</summary>
    public static List<string> Missing(Database db, ToolProfile p)
    {
        var saved = Read(db);
        var allFdtIds = DwgReader.AllFdtIds(db, p);
        // one fdt written as "FDT 2.095a" on two parent fdts must still ask only once
        return allFdtIds.Where(ExtFdt.IsExt).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Where(id => !saved.ContainsKey(id)).ToList();
    }

    /// <summary>Ask once for every extra id that has no number yet, right before the export. Pressing Enter keeps the suggestion.</summary>
    public static void AskMissing(Database db, Editor ed, ToolProfile p)
    {
        // When nothing is missing, the scheme and the full id scan are skipped.
        var missing = Missing(db, p);
        if (missing.Count == 0)
            return;
        var scheme = DwgReader.ResolveScheme(db, p);
        var allFdtIds = DwgReader.AllFdtIds(db, p);
        foreach (var written in missing)
        {
            // Re-read on each pass so numbers given to earlier ids in this loop count as taken for
            // the next suggestion and clash check.
            var saved = Read(db);
            var suggested = ExtFdt.NumberOf(written, allFdtIds, saved, scheme);
            var host = ExtFdt.HostId(written);
            int n;
            while (true)
            {
                var opt = new PromptIntegerOptions(L.T($"\nFDT {written} is an extra FDT at {host}: its own FDT number (its poles start again at 001): ",
                                                       $"\nFDT {written} adalah FDT tambahan di {host}: nomor FDT-nya sendiri (tiangnya mulai lagi dari 001): "))
                {
                    AllowNone = true, AllowZero = false, AllowNegative = false,
                };
                // With AllowNone and UseDefaultValue, pressing Enter returns the suggestion; a
                // status other than OK also falls back to it below.
                opt.DefaultValue = suggested;
                opt.UseDefaultValue = true;
                var pr = ed.GetInteger(opt);
                // Lets CommandScope act on a cancelled prompt before the value is used.
                CommandScope.Check(pr.Status);
                n = pr.Status == PromptStatus.OK ? pr.Value : suggested;
                // The id being numbered is excluded from Taken, so keeping its own current number
                // is never a clash; clash is a default tuple (null id) when nothing matches.
                var clash = Taken(allFdtIds, saved, scheme, written).FirstOrDefault(t => t.number == n);
                if (clash.id == null)
                    break;
                ed.WriteMessage(L.T($"\nFDT {n} is already {clash.id} - type another number.",
                                    $"\nFDT {n} sudah dipakai {clash.id} - ketik nomor lain."));
            }
            // Saved only after a free number is found, so the loop repeats until the user gives
            // one no other fdt uses.
            Set(db, written, n);
            ed.WriteMessage(L.T($"\n{written} = FDT {n} (saved in the drawing; change it in the ZALMEREL NAVIGATOR).",
                                $"\n{written} = FDT {n} (disimpan di drawing; ubah di ZALMEREL NAVIGATOR)."));
        }
    }

    /// <summary>
    /// The user pointed AT an fdt and several fdts sit on that spot (an extra fdt is an extra block, at the
    /// same place as its host): ask which one it meant. Enter keeps what was picked, so the ordinary case
    /// - the fdt itself on its own block - is one click and no question.
    /// </summary>
    public static string PickStacked(Database db, Editor ed, ToolProfile p, ObjectId picked, string pickedId)
    {
        var here = new List<string> { pickedId.Trim() };
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // Anything other than a block reference cannot be stacked, so the pick is returned
            // unchanged.
            if (tr.GetObject(picked, OpenMode.ForRead) is not BlockReference b)
                return pickedId;
            foreach (var other in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
            {
                if (other == picked || tr.GetObject(other, OpenMode.ForRead) is not BlockReference otherBlock)
                    continue;
                // Only fdt-layer blocks whose insertion point lies within 0.5 drawing units of the
                // picked one count as the same spot.
                if (!Wildcard.IsMatch(otherBlock.Layer, p.FdtLayer) || otherBlock.Position.DistanceTo(b.Position) >= 0.5)
                    continue;
                var id = CadUtil.Attribute(tr, otherBlock, p.FdtIdTag);
                // Duplicate ids are dropped ignoring case, so an id written twice on the same spot
                // is offered once.
                if (id != null && !here.Contains(id.Trim(), StringComparer.OrdinalIgnoreCase))
                    here.Add(id.Trim());
            }
        }
        // A lone fdt on its spot returns without a prompt.
        if (here.Count == 1)
            return pickedId;
        // list it like the panel does: the fdt itself first, its extras after
        here = here.OrderBy(ExtFdt.IsExt).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        var list = string.Join(", ", here.Select((x, i) => $"{i + 1} = {x}"));
        // One-based index of the picked id, used as the default answer; the picked id is always in
        // the list, so this is at least 1.
        var at = here.FindIndex(x => x.Equals(pickedId.Trim(), StringComparison.OrdinalIgnoreCase)) + 1;
        var opt = new PromptIntegerOptions(L.T($"\n{here.Count} FDTs on this spot: {list}. Which one: ",
                                               $"\n{here.Count} FDT di titik ini: {list}. Yang mana: ")) { AllowNone = true, AllowZero = false, AllowNegative = false };
        opt.LowerLimit = 1;
        opt.UpperLimit = here.Count;
        opt.UseDefaultValue = true;
        opt.DefaultValue = at;
        var pr = ed.GetInteger(opt);
        CommandScope.Check(pr.Status);
        // The limits keep the answer between 1 and the count, so subtracting 1 always indexes
        // inside the list.
        return pr.Status == PromptStatus.OK ? here[pr.Value - 1] : here[at - 1];
    }

    /// <summary>The written id as it sits with its own FDT number (an extra one is shown under its own number instead of its host's).</summary>
    public static string OwnIdOf(Database db, Editor ed, ToolProfile p, string writtenId)
    {
        if (!ExtFdt.IsExt(writtenId))
            return writtenId;
        // A missing number is asked for first, so NumberOf finds a saved number for this id.
        AskMissing(db, ed, p);
        var scheme = DwgReader.ResolveScheme(db, p);
        return ExtFdt.OwnId(writtenId, ExtFdt.NumberOf(writtenId, DwgReader.AllFdtIds(db, p), Read(db), scheme), scheme);
    }

    /// <summary>Every FDT number taken (by a fdt or an extra one with a saved number), except the one being given away.</summary>
    public static IEnumerable<(string id, int number)> Taken(IEnumerable<string> allFdtIds, IReadOnlyDictionary<string, int> saved,
                                                             IdScheme scheme, string except)
    {
        foreach (var id in allFdtIds.Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Leaves out the id being numbered, so its own number does not count against it.
            if (id.Equals(except.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;
            // A plain fdt takes the number parsed from its id; an extra one counts only once its
            // number is saved.
            if (!ExtFdt.IsExt(id))
                yield return (id, IdParser.ParseFdtNumber(id, scheme));
            else if (saved.TryGetValue(id, out var n))
                yield return (id, n);
        }
    }
}
