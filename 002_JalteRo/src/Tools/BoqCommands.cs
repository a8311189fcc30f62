/*
 * Runs the KJTBOQ command, which counts a DS or SF drawing into a BOQ workbook made from the
 * profile's template. The flow first guesses the type, resolves the site header and picks the
 * counted entities (the navigator area for a DS, or a prompt). Ds or Sf then builds the fill
 * request and fills two shared lists: info, the per-column explanations, and notes, the warnings
 * printed at the end. Columns pairs each sheet column with the accessories typed in an earlier
 * run, which are stored in the drawing under BOQ_ACTUAL; the window edits them and SaveActual
 * stores them back. Typed amounts become extra cells before the template is filled into a new or
 * overwritten xlsx beside the drawing.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Core.Boq;
using JalteRo.Core.Export;
using JalteRo.Core.Summary;
using JalteRo.Core.Text;
using JalteRo.Export;

namespace JalteRo.Tools;

/// <summary>The BOQ (Bill Of Quantity) of a DS or SF drawing, written into the profile's BOQ template (Resources\ZalmerelBoq.xlsx beside the plug-in by default).</summary>
public class BoqCommands
{
    [CommandMethod("KJTBOQ", CommandFlags.Modal)]
    public static void Boq()
        => Cad.CommandScope.Run("BOQ", scope =>
        {
            Document doc = scope.Document;
            Database db = doc.Database;
            Editor ed = scope.Editor;
            // The guess only sets the default keyword, so the user can still pick either type.
            string guess = GuessSf(doc.Name) ? "SF" : "DS";
            PromptResult kind = ed.GetKeywords(new PromptKeywordOptions(L.T("\nBOQ type [DS/SF]", "\nJenis BOQ [DS/SF]"), "DS SF") { Keywords = { Default = guess } });
            Cad.CommandScope.Check(kind.Status);
            // Any answer other than SF is treated as DS.
            ExportMode mode = kind.StringResult == "SF" ? ExportMode.SF : ExportMode.DS;
            // Site info chosen in the navigator wins; the store's suggestion for this drawing is
            // used only when that gives null.
            SiteInfo? site = NavigatorCommands.SiteOrAsk(scope) ?? Cad.SiteStore.Suggest(db, doc.Name);
            List<ObjectId>? selection = Selection(scope, mode);
            ExportRun run = ExportService.Read(doc, mode, selection: selection, convert: true);
            (string oltName, string cluster) names = HeaderNames(doc.Name, site, run);
            string oltName = names.oltName;
            string cluster = names.cluster;
            // The site is rebuilt so that Ds and Sf receive the resolved header names instead of
            // the raw site values; only Area is carried over.
            site = new SiteInfo { Area = site.Area, OltName = oltName, Cluster = cluster };
            scope.Write(L.T($"BOQ header: OLT Name \"{oltName}\", Cluster \"{cluster}\" (change them in Site Info, ZALMEREL NAVIGATOR).", $"Header BOQ: OLT Name \"{oltName}\", Cluster \"{cluster}\" (ubah di Site Info, ZALMEREL NAVIGATOR)."));
            var info = new List<string>();
            var notes = new List<string>();
            // Ds and Sf append to info and notes, and Columns reads info by index, so the order of
            // the info entries decides which column each explanation belongs to.
            BoqFillRequest request = mode == ExportMode.DS ? Ds(scope, run, site, notes, info) : Sf(scope, run, site, notes, info);
            // Accessories saved by an earlier run become the starting values of each column.
            List<BoqColumn> columns = Columns(request, mode, info, ReadActual(db));
            // With a UI, closing the window without confirming aborts the whole command. Without a
            // UI, the columns keep the saved accessories and these are still applied below.
            if (PluginEntry.HasUi && !ShowWindow(columns, mode == ExportMode.SF, notes)) throw new OperationCanceledException();
            // The typed accessories are stored only after the window was confirmed, and before the
            // template and output checks, so they survive even when no file is written.
            if (PluginEntry.HasUi) SaveActual(db, columns);
            foreach (BoqColumn column in columns)
            {
                Dictionary<string, double> actual = BoqAccessories.Parse(column.Typed);
                // A column with no parsed amounts adds no cells, so the template's own numbers
                // stay in that column.
                if (actual.Count == 0) continue;
                request.Cells.AddRange(BoqAccessories.Cells(column.Column, column.Sf, actual));
                // The summary follows the order of BoqAccessories.All, not the order in which the
                // amounts were typed.
                string summary = string.Join(", ", BoqAccessories.All.Where(a => actual.ContainsKey(a.Key)).Select(a => a.Label + " " + BoqAccessories.Format(actual[a.Key])));
                scope.Write(L.T($"{column.Title} actual accessories: {summary}", $"{column.Title} aksesoris aktual: {summary}"));
            }
            string? template = Template(scope, run.Profile.BoqTemplate);
            if (template == null) return;
            string? output = OutputPath(ed, run.DrawingFolder, run.DrawingName);
            if (output == null) return;
            request.Replace = BoqLayout.Placeholders(cluster);
            request.Template = template;
            request.Output = output;
            // An IOException usually means the output workbook is open elsewhere. In that case the
            // command stops here, so the notes below are printed only after a successful write.
            try { Hpdb.HpdbHost.Generator.FillBoq(request); }
            catch (IOException ex) { scope.Write(L.T($"Could not write {output}: {ex.Message} Close it in Excel and run KJTBOQ again.", $"Tidak bisa menulis {output}: {ex.Message} Tutup file di Excel lalu jalankan KJTBOQ lagi.")); return; }
            foreach (string note in notes) scope.Write(L.T("NOTE: ", "CATATAN: ") + note);
            scope.Write(L.T($"BOQ {mode} -> {output} (Excel calculates the totals when it opens the file).", $"BOQ {mode} -> {output} (Excel menghitung totalnya saat file dibuka)."));
        });

    /// <summary>OLT Name and Cluster for the BOQ header, from the site info and the feeders known for the drawing's FDTs.</summary>
    private static (string OltName, string Cluster) HeaderNames(string drawingPath, SiteInfo site, ExportRun run)
    {
        // The file name without its extension, together with each FDT id, is the lookup key into
        // SisirCache. FDTs with no cached feeder are dropped.
        string drawing = Path.GetFileNameWithoutExtension(drawingPath);
        IEnumerable<(string, string)> feeders = run.Data.Fdts.Select(f => SisirCache.Feeder(drawing, f.Id)).Where(f => f != null)!
            .Select(f => (f!.OltName, f.Cluster));
        // The site values and the feeder pairs are handed to BoqLayout, which decides how they are
        // combined.
        return BoqLayout.HeaderNames(site.OltName, site.Cluster, site.Area, feeders);
    }

    /// <summary>Whether the drawing's name carries an SF token. Default: DS.</summary>
    private static bool GuessSf(string drawingPath) => Regex.IsMatch(Path.GetFileNameWithoutExtension(drawingPath), @"(^|[\s_\-])SF([\s_\-]|$)", RegexOptions.IgnoreCase);

    /// <summary>The counted entities of the MASTER, as explicit object ids: for a DS the area chosen in the navigator. With no chosen area, or for an SF, the user selects them.</summary>
    private static List<ObjectId>? Selection(Cad.CommandScope scope, ExportMode mode)
    {
        // For an SF, any stored area is ignored and the user always selects the entities.
        Database db = scope.Document.Database;
        if (mode == ExportMode.DS)
        {
            List<XY>? area = Cad.SiteStore.ReadArea(db);
            // A stored area needs at least three points to form a polygon; with fewer points, or
            // none, the user is prompted instead.
            if (area != null && area.Count >= 3)
            {
                scope.Write(L.T("Counting the MASTER area chosen in the ZALMEREL NAVIGATOR.", "Menghitung area MASTER yang dipilih di ZALMEREL NAVIGATOR."));
                return Cad.AreaInput.ObjectsIn(db, area, default);
            }
        }
        return ExportService.PromptSelection(scope.Editor, L.T("the BOQ (the MASTER only)", "BOQ (MASTER saja)"));
    }

    /// <summary>The columns the BoQ window shows: one per FDT for a DS; for an SF one per FDT when the sheet has several FDT columns, otherwise column M alone.</summary>
    private static List<BoqColumn> Columns(BoqFillRequest request, ExportMode mode, List<string> info, Dictionary<string, Dictionary<string, string>> saved)
    {
        // Per-FDT columns are used only for an SF whose sheet has more than one FDT column.
        if (mode == ExportMode.SF && request.SfFdtColumns > 1)
            return Enumerable.Range(0, request.SfFdtColumns).Select(i =>
            {
                string col = BoqLayout.SfFdtColumn(i);
                // The title is taken from row 1 of sheet BoM AE among the cells already in the
                // request; the column letter stands in when there is none.
                string? title = request.Cells.FirstOrDefault(c => c.Sheet == "BoM AE" && c.Address == col + "1")?.Text;
                // The key SF plus the title is what SaveActual stores under, so a changed title
                // starts with an empty accessory list.
                return Column("SF " + (title ?? col), col, true, i < info.Count ? info[i] : "", request, saved, title ?? col);
            }).ToList();
        // A single-column SF joins all info lines into one text. A DS gets one column per FDT,
        // numbered from 1 in its key and placed from ColumnName(4) onwards.
        return mode == ExportMode.SF
            ? [Column("SF", "M", true, string.Join("\n", info), request, saved)]
            : Enumerable.Range(0, request.FdtColumns).Select(i => Column("FDT " + (i + 1).ToString(CultureInfo.InvariantCulture), BoqLayout.ColumnName(4 + i), false, i < info.Count ? info[i] : "", request, saved)).ToList();
    }

    /// <summary>
    /// Typed is a copy, so edits in the window do not change the saved map read from the drawing.
    /// </summary>
    private static BoqColumn Column(string key, string column, bool sf, string info, BoqFillRequest request, Dictionary<string, Dictionary<string, string>> saved, string? title = null)
        => new() { Key = key, Title = title ?? key, Column = column, Sf = sf, Info = info,
            Cells = BoqAccessories.Column(request, column),
            Typed = saved.TryGetValue(key, out Dictionary<string, string>? typed) ? new Dictionary<string, string>(typed) : new Dictionary<string, string>() };

    /// <summary>The window loads its own WPF assemblies, so it is reached through a member the runtime resolves on first call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool ShowWindow(List<BoqColumn> columns, bool sf, List<string> notes) => Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new BoqWindow(columns, sf, notes)) == true;

    /// <summary>The accessories typed in the BOQ window, kept in the drawing so the next KJTBOQ starts from the same lists: column key -> (accessory key -> amount text). Empty or absent keeps the template numbers.</summary>
    private const string ActualKey = "BOQ_ACTUAL";

    private static Dictionary<string, Dictionary<string, string>> ReadActual(Database db)
    {
        string json = Cad.DrawingStore.Read(db, ActualKey);
        // A missing or blank record yields an empty map.
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, Dictionary<string, string>>();
        // Malformed JSON, or a JSON null, also yields an empty map, so a damaged record only loses
        // the saved accessories.
        try { return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json) ?? new Dictionary<string, Dictionary<string, string>>(); }
        catch (JsonException) { return new Dictionary<string, Dictionary<string, string>>(); }
    }

    private static void SaveActual(Database db, List<BoqColumn> columns)
    {
        // The stored map is read again so that keys of columns not shown in this run, such as DS
        // keys during an SF run, are kept.
        Dictionary<string, Dictionary<string, string>> all = ReadActual(db);
        string before = JsonSerializer.Serialize(all);
        foreach (BoqColumn column in columns)
        {
            // Clearing every amount of a column removes its key, which returns that column to the
            // template numbers.
            if (column.Typed.Count == 0) all.Remove(column.Key);
            else all[column.Key] = column.Typed;
        }
        string json = JsonSerializer.Serialize(all);
        // The drawing is written only when the serialized map changed, so an unchanged run leaves
        // the drawing unmodified.
        if (json != before) Cad.DrawingStore.Write(db, ActualKey, json);
    }

    /// <summary>The span lengths and the DS cells of a DS drawing: one per FDT and one for the feeder.</summary>
    private static BoqFillRequest Ds(Cad.CommandScope scope, ExportRun run, SiteInfo site, List<string> notes, List<string> info)
    {
        // Copies of the design in the drawing: the BOQ should count the MASTER only.
        (int Count, XY Median)? design = DesignCopies.Detect(run.Data.Fats);
        // Copies are only reported; the count still uses whatever was selected.
        if (design is { } dc) scope.Write(DesignCopies.Message(dc, "FAT IDs") + L.T(" - select the MASTER only.", " - pilih MASTER saja."));
        PreAbdValues preAbd = Cad.SiteStore.PreAbdValuesOf(scope.Document.Database, scope.Document.Name);
        DsBoq ds = BoqQuantities.Ds(run.Model, Presets.Load(run.Profile.KmlPreset), NavigatorData.LengthOf, preAbd, site.OltName, site.Cluster);
        // An empty DS still produces a request, with this note printed after the write.
        if (ds.Fdts.Count == 0) notes.Add(L.T("No FDT with cables found: the BOQ is empty.", "Tidak ada FDT dengan kabel: BOQ kosong."));
        foreach (BoqFdt fdt in ds.Fdts)
        {
            string lines = string.Join(", ", fdt.Lines.Select(l => $"LINE {l.Letter} {l.Type} {M(l.Route)} {l.Fats} FAT"));
            // Pole keys starting with POLE_ count as new poles and all others as existing ones.
            // For example, {POLE_A: 3, B: 2} gives 3 new and 2 existing.
            int newPoles = fdt.Poles.Where(p => p.Key.StartsWith("POLE_", StringComparison.Ordinal)).Sum(p => p.Value);
            int existing = fdt.Poles.Where(p => !p.Key.StartsWith("POLE_", StringComparison.Ordinal)).Sum(p => p.Value);
            string line = L.T($"FDT {fdt.Num} ({fdt.Id}, {fdt.Capacity}): {lines}; sling {M(fdt.Sling)}; poles {newPoles} new, {existing} existing; {fdt.Homepass} HP", $"FDT {fdt.Num} ({fdt.Id}, {fdt.Capacity}): {lines}; sling {M(fdt.Sling)}; tiang {newPoles} baru, {existing} existing; {fdt.Homepass} HP");
            scope.Write(line);
            // One info line per FDT, in ds.Fdts order, which Columns pairs with FDT column i.
            info.Add(line);
        }
        return BoqLayout.Ds(ds, notes);
    }

    /// <summary>The SF quantities plus the FAT and homepass counts per FDT read from the DS KMZ found near the drawing; without one, a note says Total Core SF and HP are 0.</summary>
    private static BoqFillRequest Sf(Cad.CommandScope scope, ExportRun run, SiteInfo site, List<string> notes, List<string> info)
    {
        (int Count, XY Median)? fdtCopies = DesignCopies.Detect(run.Data.Fdts.Select(f => (f.Id, f.Point)));
        if (fdtCopies is { } dc) scope.Write(DesignCopies.Message(dc, "FDT IDs") + L.T(" - select the MASTER only.", " - pilih MASTER saja."));
        List<string> fdts = BoqQuantities.FdtIds(run.Model);
        List<DsFdtCount> counts = new();
        // The DS KMZ is searched only for a drawing with a rooted path, so an unsaved drawing gets
        // no FAT or homepass counts.
        DsKmzMatch? dsKmz = Path.IsPathRooted(scope.Document.Name) ? DsKmz.Find(scope.Document.Name, fdts, l => scope.Write("  " + l)) : null;
        if (dsKmz != null)
        {
            counts = dsKmz.Fdts;
            info.Add(L.T($"DS design: {dsKmz.Path} ({dsKmz.Written:yyyy-MM-dd HH:mm}): {counts.Sum(d => d.Fats)} FAT, {counts.Sum(d => d.Homepass)} HP.", $"Desain DS: {dsKmz.Path} ({dsKmz.Written:yyyy-MM-dd HH:mm}): {counts.Sum(d => d.Fats)} FAT, {counts.Sum(d => d.Homepass)} HP."));
            // Each FDT's FAT count is converted to cores by SfCoresOf, and the converted values
            // are summed. For example, two FDTs give 'A n FAT -> x + B m FAT -> y = x+y core'.
            string formula = string.Join(" + ", counts.Select(d => $"{d.FdtId} {d.Fats} FAT -> {BoqLayout.SfCoresOf(d.Fats)}"));
            info.Add(L.T($"Total Core SF: {formula} = {counts.Sum(d => BoqLayout.SfCoresOf(d.Fats))} core", $"Total Core SF: {formula} = {counts.Sum(d => BoqLayout.SfCoresOf(d.Fats))} core"));
            // FDT ids are compared without case; drawing FDTs absent from the KMZ only get a note.
            foreach (string id in fdts.Where(i => !counts.Any(d => d.FdtId.Equals(i, StringComparison.OrdinalIgnoreCase))))
                notes.Add(L.T($"FDT {id} is not in that DS KMZ: its FATs and homepass are not counted.", $"FDT {id} tidak ada di KMZ DS itu: FAT dan homepass-nya tidak dihitung."));
            List<string> stale = NewerDrawings(dsKmz);
            if (stale.Count > 0) notes.Add(L.T($"{string.Join(", ", stale)} was saved after this KMZ: export the DS KMZ again if the design changed.", $"{string.Join(", ", stale)} disimpan setelah KMZ ini: export ulang KMZ DS bila desain berubah."));
        }
        else if (fdts.Count > 0) notes.Add(L.T($"No DS KMZ with FDT {string.Join(", ", fdts)} found next to the drawing (its folder, the folder above and the folders beside it): Total Core SF and HP are 0. Export the DS KMZ there and run KJTBOQ again.", $"Tidak ada KMZ DS dengan FDT {string.Join(", ", fdts)} di dekat drawing (foldernya, folder di atasnya dan folder di sampingnya): Total Core SF dan HP = 0. Export KMZ DS ke sana lalu jalankan KJTBOQ lagi."));

        // The counts list is empty when no KMZ was found, which is why the note states that Total
        // Core SF and HP are 0.
        SfBoq sf = BoqQuantities.Sf(run.Model, Presets.Load(run.Profile.KmlPreset), NavigatorData.LengthOf, counts, site.OltName, site.Cluster);
        // A snapshot of the KMZ lines, taken before the cable lines are added, serves as the
        // shared header of every per-FDT column.
        var general = info.ToList();
        info.AddRange(SfLines(sf.Cables, sf.Closures, sf.Poles));
        foreach (string line in info) scope.Write(line);
        if (sf.Parts.Count > 1)
        {
            // One column per FDT in sheet BoM AE; column M holds the total.
            string columns = BoqLayout.SfFdtColumn(0) + "-" + BoqLayout.SfFdtColumn(sf.Parts.Count - 1);
            scope.Write(L.T($"{sf.Parts.Count} FDT: one column each in sheet BoM AE ({columns}), column M = the total.", $"{sf.Parts.Count} FDT: satu kolom per FDT di sheet BoM AE ({columns}), kolom M = totalnya."));
            // For several FDTs, info is rebuilt with one entry per part in sf.Parts order,
            // matching SfFdtColumn(i) in Columns.
            info.Clear();
            foreach (SfFdtPart part in sf.Parts)
            {
                List<string> partLines = SfLines(part.Cables, part.Closures, part.Poles);
                DsFdtCount? count = counts.FirstOrDefault(d => d.FdtId.Equals(part.FdtId, StringComparison.OrdinalIgnoreCase));
                // The DS line is added only for parts whose FDT appears in the KMZ counts.
                if (count != null) partLines.Add(L.T($"DS: {count.Fats} FAT, {count.Homepass} HP -> Total Core SF {BoqLayout.SfCoresOf(count.Fats)}", $"DS: {count.Fats} FAT, {count.Homepass} HP -> Total Core SF {BoqLayout.SfCoresOf(count.Fats)}"));
                foreach (string l in partLines) scope.Write("  " + part.FdtId + ": " + l);
                info.Add(string.Join("\n", general.Concat(partLines)));
            }
        }
        return BoqLayout.Sf(sf, notes);
    }

    /// <summary>The cable, closure and pole lines of an SF, for the whole drawing or for one FDT.</summary>
    private static List<string> SfLines(IEnumerable<SfCable> cables, IReadOnlyDictionary<int, int> closures, IReadOnlyDictionary<string, int> poles)
    {
        // Cables are listed by ascending core count.
        var lines = cables.OrderBy(c => c.Cores).Select(c => L.T($"SF cable {c.Cores}C: route {M(c.Route)}, {c.Slacks} slack", $"Kabel SF {c.Cores}C: rute {M(c.Route)}, {c.Slacks} slack")).ToList();
        // Closures are listed by core size, formatted as count x size, for example 2 x 24C; a dash
        // means none.
        lines.Add(L.T("Joint closures: ", "Joint closure: ") + (closures.Count == 0 ? "-" : string.Join(", ", closures.OrderBy(j => j.Key).Select(j => $"{j.Value} x {j.Key}C"))));
        int newPoles = poles.Where(p => p.Key.StartsWith("POLE_", StringComparison.Ordinal)).Sum(p => p.Value);
        int existing = poles.Where(p => !p.Key.StartsWith("POLE_", StringComparison.Ordinal)).Sum(p => p.Value);
        lines.Add(L.T($"Poles: {newPoles} new, {existing} existing", $"Tiang: {newPoles} baru, {existing} existing"));
        return lines;
    }

    /// <summary>The drawings in the KMZ's folder saved more than five minutes after it: the KMZ may be stale.</summary>
    private static List<string> NewerDrawings(DsKmzMatch match)
    {
        try
        {
            // Only .dwg files directly in the KMZ's folder are checked. The five-minute margin
            // keeps a drawing that was saved right after its export from being reported as newer.
            return Directory.GetFiles(Path.GetDirectoryName(match.Path)!, "*.dwg").Where(f => File.GetLastWriteTime(f) > match.Written.AddMinutes(5)).Select(Path.GetFileName).Where(n => n != null).Select(n => n!).ToList();
        }
        catch (System.Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new List<string>(); }
    }

    /// <summary>The profile's BOQ template, or the one shipped in Resources; null, with a message, when the file is missing.</summary>
    private static string? Template(Cad.CommandScope scope, string own)
    {
        // A profile setting made only of whitespace counts as unset, and the template shipped in
        // Resources beside the plug-in assembly is used instead.
        string path = own.Trim().Length > 0 ? own.Trim() : Path.Combine(Path.GetDirectoryName(typeof(BoqCommands).Assembly.Location)!, "Resources", "ZalmerelBoq.xlsx");
        if (File.Exists(path)) return path;
        // The message depends on whether the missing file came from the profile or is the shipped
        // template.
        scope.Write(own.Trim().Length > 0 ? L.T($"The BOQ template of the profile is missing: {path} (KJTSETTINGS > BOQ).", $"Template BOQ di profil tidak ada: {path} (KJTSETTINGS > BOQ).") : L.T($"The BOQ template is missing ({path}) - reinstall JALTERO.", $"Template BOQ tidak ada ({path}) - install ulang JALTERO."));
        return null;
    }

    /// <summary>DrawingName-BOQ.xlsx next to the drawing; if it exists, overwrite it or generate a new one (-BOQ (2), (3)...).</summary>
    private static string? OutputPath(Editor ed, string folder, string drawingName)
    {
        string path = Path.Combine(folder, drawingName + "-BOQ.xlsx");
        if (!File.Exists(path)) return path;
        // The default answer is New, so accepting the prompt never overwrites an existing file.
        PromptResult keyword = ed.GetKeywords(new PromptKeywordOptions(L.T("\n" + Path.GetFileName(path) + " exists. [Overwrite/New file]", "\n" + Path.GetFileName(path) + " sudah ada. [Overwrite/New file]"), "Overwrite New") { Keywords = { Default = "New" } });
        Cad.CommandScope.Check(keyword.Status);
        if (keyword.StringResult == "Overwrite") return path;
        // Numbers are tried from 2 upwards until a name is free. For example, if X-BOQ.xlsx and
        // X-BOQ (2).xlsx exist, the result is X-BOQ (3).xlsx.
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(folder, drawingName + "-BOQ (" + n.ToString(CultureInfo.InvariantCulture) + ").xlsx");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Math.Round rounds halves to the even number, so 12.5 becomes 12 m and 13.5 becomes 14 m.
    /// </summary>
    private static string M(double meters) => Math.Round(meters).ToString("0", CultureInfo.InvariantCulture) + " m";
}
