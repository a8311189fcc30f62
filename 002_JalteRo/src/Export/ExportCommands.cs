using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Commands;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;
using JalteRo.Core.Ids;
using JalteRo.Core.Kml;
using JalteRo.Core.Text;
using JalteRo.Geo;
using JalteRo.Profiles;
using JalteRo.Settings;
using static JalteRo.Cad.CommandScope;

namespace JalteRo.Export;

/// <summary>Export & KMZ - the export data-check window + the KMZ/CSV scripting paths.</summary>
public class ExportCommands
{
    [CommandMethod("KJTEXPORTDS", CommandFlags.UsePickSet)]
    public static void ExportDs() => CommandScope.Run("Export DS", scope => Export(scope, ExportMode.DS));

    [CommandMethod("KJTEXPORTSF", CommandFlags.UsePickSet)]
    public static void ExportSf() => CommandScope.Run("Export SF", scope => Export(scope, ExportMode.SF));

    private static void Export(CommandScope scope, ExportMode mode)
    {
        var sel = ExportService.PromptSelection(scope.Editor, mode == ExportMode.DS ? L.T("the DISTRIBUTION export", "export DISTRIBUSI") : L.T("the SUBFEEDER export", "export SUBFEEDER"));
        var run = ExportService.Read(scope.Document, mode, null, sel, convert: true);
        Show(scope, run);
    }

    /// <summary>Re-scan with the same selection - "after fixing, scan again" on the same pickset.</summary>
    [CommandMethod("KJTEXPORTRESCAN", CommandFlags.Modal | CommandFlags.NoHistory)]
    public static void Rescan() => CommandScope.Run("Re-scan", scope =>
    {
        var prev = ExportWindowHost.Last;
        if (prev == null) return;
        // Drawing paths are compared case-insensitively.
        if (!string.Equals(prev.DrawingPath, scope.Document.Name, StringComparison.OrdinalIgnoreCase))
        {
            scope.Write(L.T("The export window belongs to another drawing - run Export DS/SF in this drawing instead.", "Window export milik drawing lain - jalankan Export DS/SF di drawing ini."));
            return;
        }
        // This reuses the earlier mode, selection and resolved scheme. Because the scheme is
        // passed explicitly, detection no longer changes the result.
        var run = ExportService.Read(scope.Document, prev.Mode, prev.Scheme, prev.Selection, convert: true);
        Show(scope, run);
    });

    private static void Show(CommandScope scope, ExportRun run)
    {
        scope.Write(L.T($"{run.Model.Entities.Count} objects read ({run.Scheme} IDs), {run.Model.Summary.Warnings.Count} warning(s).",
                        $"{run.Model.Entities.Count} objek terbaca (ID {run.Scheme}), {run.Model.Summary.Warnings.Count} peringatan."));
        // Without a UI, each warning is printed to the command line instead.
        if (PluginEntry.HasUi) ExportWindowHost.Show(run);
        else foreach (var w in run.Model.Summary.Warnings) scope.Write(L.T("WARNING: ", "PERINGATAN: ") + w.Message);
    }

    // ===================================================== CSV + KMZ =====================================================

    /// <summary>Scripting path - reads the whole model space and writes the rows plus a warnings file next to the CSV.</summary>
    [CommandMethod("-KJTEXPORTCSV", CommandFlags.Modal)]
    public static void ExportCsvCommand() => CommandScope.Run("-KJTEXPORTCSV", scope =>
    {
        var ed = scope.Editor;
        var modeKw = ed.GetKeywords(new PromptKeywordOptions("\nMode [DS/SF]", "DS SF") { Keywords = { Default = "DS" } });
        Check(modeKw.Status);
        var idKw = ed.GetKeywords(new PromptKeywordOptions("\nID convention [Auto/STD/MTI]", "Auto STD MTI") { Keywords = { Default = "Auto" } });
        Check(idKw.Status);
        var path = ed.GetString(new PromptStringOptions("\nOutput CSV path") { AllowSpaces = true });
        Check(path.Status);

        var mode = modeKw.StringResult == "SF" ? ExportMode.SF : ExportMode.DS;
        // "Auto" maps to null, so Read decides the scheme.
        var scheme = idKw.StringResult switch { "STD" => IdScheme.Std, "MTI" => IdScheme.Mti, _ => (IdScheme?)null };
        // With convert off, no coordinate system is asked for and Converted stays empty.
        var run = ExportService.Read(scope.Document, mode, scheme, selection: null, convert: false);   // CSV has no lon/lat
        ExportCsv.Write(path.StringResult, mode, run.Model.Entities);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("scheme=" + run.Scheme);
        foreach (var w in run.Model.Summary.Warnings) sb.AppendLine($"{w.Kind}: {w.Message}");
        // The warnings file replaces only the last extension: out.csv becomes out.warnings.txt,
        // written as UTF-8 without a BOM.
        File.WriteAllText(Path.ChangeExtension(path.StringResult, ".warnings.txt"), sb.ToString(), new System.Text.UTF8Encoding(false));
        scope.Write($"-KJTEXPORTCSV: {run.Model.Entities.Count} rows, {run.Model.Summary.Warnings.Count} warnings -> {path.StringResult}");
    });

    /// <summary>Scripting path: mode, ID convention, selection (a pre-made selection is used as is) and output path are asked in turn.</summary>
    [CommandMethod("-KJTEXPORTKMZ", CommandFlags.Modal)]
    public static void ExportKmzCommand() => CommandScope.Run("-KJTEXPORTKMZ", scope =>
    {
        var ed = scope.Editor;
        var modeKw = ed.GetKeywords(new PromptKeywordOptions("\nMode [DS/SF]", "DS SF") { Keywords = { Default = "DS" } });
        Check(modeKw.Status);
        var idKw = ed.GetKeywords(new PromptKeywordOptions("\nID convention [Auto/STD/MTI]", "Auto STD MTI") { Keywords = { Default = "Auto" } });
        Check(idKw.Status);
        var mode = modeKw.StringResult == "SF" ? ExportMode.SF : ExportMode.DS;
        var selection = ExportService.PromptSelection(ed, mode == ExportMode.SF ? L.T("the SUBFEEDER export", "export SUBFEEDER") : L.T("the DISTRIBUTION export", "export DISTRIBUSI"));
        var path = ed.GetString(new PromptStringOptions(L.T("\nOutput KMZ path <next to the drawing>", "\nPath KMZ output <di samping drawing>")) { AllowSpaces = true });
        Check(path.Status);

        var scheme = idKw.StringResult switch { "STD" => IdScheme.Std, "MTI" => IdScheme.Mti, _ => (IdScheme?)null };
        var run = ExportService.Read(scope.Document, mode, scheme, selection, convert: true);
        // A blank answer writes next to the drawing. For example, A1.dwg gives A1.kmz in the
        // drawing folder, or in Documents when that folder is missing.
        var kmz = path.StringResult.Trim().Length > 0 ? path.StringResult.Trim() : Path.Combine(run.DrawingFolder, run.DrawingName + ".kmz");

        // SF cable names - asked per FDT number before the KMZ is built so it carries the right names;
        // the answers are kept in the tool settings.
        foreach (var (handle, fdtNo) in run.Model.Summary.SfCableFdts.OrderBy(k => k.Value, StringComparer.OrdinalIgnoreCase))
        {
            var saved = SfCableNames.Get(fdtNo);
            // A saved name for the FDT wins over the cable's current ID, which is only the prompt
            // default.
            var current = !string.IsNullOrEmpty(saved) ? saved : run.Model.Summary.SfCableIds.FirstOrDefault(k => k.Key == handle).Value ?? "";
            var ask = ed.GetString(new PromptStringOptions(L.T(
                $"\nSF cable name for {fdtNo} (vendor's list, . = none) <{(current.Length > 0 ? current : "old name")}>: ",
                $"\nNama kabel SF untuk {fdtNo} (list vendor, . = tidak ada) <{(current.Length > 0 ? current : "nama lama")}>: "))
                { AllowSpaces = false });
            Check(ask.Status);
            var val = ask.StringResult.Trim();
            // Empty input keeps the stored value. "." stores an empty name, which later falls back
            // to the cable's old ID.
            if (val.Length > 0) SfCableNames.Set(fdtNo, val == "." ? "" : val);
        }
        // The settings are saved once, after every FDT has been asked.
        ToolSettings.Current.Save();
        foreach (var (handle, oldId) in run.Model.Summary.SfCableIds)
        {
            // A cable without an FDT is looked up with an empty FDT number.
            var fdtNo = run.Model.Summary.SfCableFdts.GetValueOrDefault(handle, "");
            var name = SfCableNames.Get(fdtNo);
            foreach (var x in run.Model.Entities.Where(x => x.Type == "CABLE" && x.Handle == handle))
                x.CableId = name.Length > 0 ? name : oldId;     // handle match = exactly this cable
        }

        var kml = KmzExporter.Build(run.Model.Entities, Presets.Load(run.Profile.KmlPreset), run.DrawingName,
                                  new ExportOverrides(), l => scope.Write("  " + l));
        KmlWriter.SaveKmz(kml, kmz);
        scope.Write($"-KJTEXPORTKMZ: {run.Scheme} IDs, " +
                    string.Join(", ", run.Model.Entities.GroupBy(e => e.Type).Select(g => $"{g.Key} {g.Count()}")));
        foreach (var w in run.Model.Summary.Warnings) scope.Write(L.T("WARNING: ", "PERINGATAN: ") + w.Message);
        scope.Write(L.T($"{run.Model.Summary.Warnings.Count} warning(s). KMZ saved: {kmz}",
                        $"{run.Model.Summary.Warnings.Count} peringatan. KMZ disimpan: {kmz}"));
    });
}

/// <summary>Everything an export run produced - shared by the window, the KMZ button and the CSV command.</summary>
public sealed class ExportRun
{
    public ExportMode Mode { get; init; }
    public IdScheme Scheme { get; init; }
    public IdScheme DetectedScheme { get; init; }
    public ToolProfile Profile { get; init; } = null!;
    public ExportModel Model { get; init; } = null!;
    public string DrawingPath { get; init; } = "";
    public string DrawingName { get; init; } = "";
    public string DrawingFolder { get; init; } = "";
    public string CoordinateSystem { get; init; } = "";
    public DrawingData Data { get; init; } = null!;
    public List<ObjectId>? Selection { get; init; }
    /// <summary>Every grid coordinate -> lon/lat, computed once. Empty on the CSV path.</summary>
    public Dictionary<XY, LonLat> Converted { get; init; } = new();

    /// <summary>Rebuild the model with another scheme without walking the drawing again.</summary>
    public ExportRun WithScheme(IdScheme scheme)
    {
        // Assemble builds a fresh model, so the summary fields are set again. Data and Converted
        // are reused, so neither the drawing walk nor the transforms run again.
        var m = ExportService.Assemble(Mode, Data, scheme, DrawingName);
        m.Summary.DrawingFolder = DrawingFolder;
        m.Summary.CoordinateSystem = CoordinateSystem;
        var r = new ExportRun { Mode = Mode, Scheme = scheme, DetectedScheme = DetectedScheme, Profile = Profile, Model = m,
                                DrawingPath = DrawingPath, DrawingName = DrawingName, DrawingFolder = DrawingFolder,
                                CoordinateSystem = CoordinateSystem, Data = Data, Selection = Selection, Converted = Converted };
        r.ApplyConversion();
        return r;
    }

    /// <summary>Fill Lon/Lat on a freshly built model from the conversions done earlier.</summary>
    public void ApplyConversion()
    {
        // Converted is also empty when nothing with a point was read, and then there is nothing to
        // fill.
        if (Converted.Count == 0) return;                     // CSV path - it has no lon/lat columns
        // Every coordinate the assembled model carries must be a key collected by ConvertAll,
        // because a coordinate that was not collected throws here.
        KmzExporter.ConvertCoordinates(Model.Entities, (x, y) => Converted[new XY(x, y)]);
    }
}

/// <summary>Shared export/KMZ helpers so the window and the scripting commands all use one path.</summary>
public static class ExportService
{
    /// <summary>
    /// The export area can be given up front so nothing stops at a prompt: type "M" (or MA) / "B" /
    /// "D" to take a MASTER / BOUNDARY / drawn polygon,
    /// or press Enter to take everything in the model space. null = everything.</summary>
    public static List<ObjectId>? PromptSelection(Editor ed, string what)
    {
        // Already-made selection first - the area keywords are only offered when NOTHING is pre-selected.
        var preselected = ed.SelectImplied();
        // A pickset made before the command is used as is and no prompt is shown.
        if (preselected.Status == PromptStatus.OK) return preselected.Value.GetObjectIds().ToList();
        var pso = new PromptSelectionOptions
        {
            MessageForAdding = L.T("\nSelect objects for " + what + " or [MAster/Boundary/Draw polygon] (Enter = everything in model space): ",
                                   "\nPilih objek untuk " + what + " atau [MAster/Boundary/Draw polygon] (Enter = semua di model space): "),
            AllowDuplicates = false,
        };
        // The display form "MAster" lets "MA" be typed as well as "M".
        pso.Keywords.Add("Master", "MAster", "MAster");
        pso.Keywords.Add("Boundary");
        pso.Keywords.Add("Draw");
        string? keyword = null;
        // Typing an area keyword must end GetSelection at once, so the handler stores the keyword
        // and then throws an AutoCAD exception that the filtered catch below swallows. The keyword
        // has to be stored before the throw, or the filter lets the exception escape.
        pso.KeywordInput += (_, e) => { keyword = e.Input; throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.OK, "area keyword"); };
        PromptSelectionResult? res = null;
        try { res = ed.GetSelection(pso); }
        catch (Autodesk.AutoCAD.Runtime.Exception) when (keyword != null) { }

        if (keyword != null)
        {
            var db = ed.Document.Database;
            var poly = keyword switch
            {
                "Master" => AreaInput.Master(ed, db),
                "Boundary" => AreaInput.Boundary(ed, db),
                _ => AreaInput.Polygon(ed),
            };
            var ids = AreaInput.ObjectsIn(db, poly);
            ed.WriteMessage(L.T($"\n{ids.Count} object(s) in the area.", $"\n{ids.Count} objek di dalam area."));
            return ids;
        }
        // This is only reached when no keyword was typed, so GetSelection returned and res is set.
        // Cancel aborts the command; any other non-OK status, such as Enter with nothing picked,
        // returns null, which means the whole model space.
        if (res!.Status == PromptStatus.Cancel) throw new System.OperationCanceledException();
        return res.Status == PromptStatus.OK ? res.Value.GetObjectIds().ToList() : null;
    }

    public static ExportModel Assemble(ExportMode mode, DrawingData data, IdScheme scheme, string name)
        => mode == ExportMode.SF
            ? SfAssembler.Assemble(data, scheme, name)
            : DsAssembler.Assemble(data, scheme, name);

    /// <summary>
    /// One read for every caller: extended FDT data, (optional) coordinate system, scheme, the pile of rows.
    /// Selection null = everything in model space. convert=false is the CSV path (no lon/lat).
    /// </summary>
    public static ExportRun Read(Document doc, ExportMode mode, IdScheme? scheme = null, List<ObjectId>? selection = null, bool convert = true)
    {
        var db = doc.Database;
        var profile = ProfileStore.ForCommand(db);
        // Missing FDT data is asked before the drawing is read, so the answers are part of this
        // read.
        ExtFdtStore.AskMissing(db, doc.Editor, profile);     // FDT without data -> asked for the missing ones
        // The profile is cloned because WithAutoScheme changes Scheme in place. The detected
        // scheme is then found by auto-detection without changing the profile used for reading
        // below.
        var detected = DwgReader.ResolveScheme(db, profile.Clone().WithAutoScheme());

        // The explicit scheme wins, then the profile's fixed scheme, then the detected one. For
        // example, "Auto" at the prompt passes null, so a profile fixed to STD still exports STD.
        var use = scheme ?? profile.FixedScheme ?? detected;
        var data = DwgReader.Read(db, profile, selection, mode);
        var name = Path.GetFileNameWithoutExtension(doc.Name);
        var folder = DrawingFolder(doc);

        var converted = new Dictionary<XY, LonLat>();
        if (convert)
        {
            // The coordinate system must exist before ConvertAll, which throws when the drawing
            // has none.
            EnsureCoordinateSystem(doc);
            converted = ConvertAll(db, data);
        }
        // This is read after EnsureCoordinateSystem, so a system chosen just now is reported. On
        // the CSV path it can stay empty.
        var csName = DrawingGeo.GetCoordinateSystemCode(db) ?? "";

        var model = Assemble(mode, data, use, name);
        model.Summary.DrawingFolder = folder;
        model.Summary.CoordinateSystem = csName;
        var run = new ExportRun
        {
            Mode = mode, Scheme = use, DetectedScheme = detected, Profile = profile, Model = model,
            DrawingPath = doc.Name, DrawingName = name, DrawingFolder = folder, CoordinateSystem = csName,
            Data = data, Selection = selection, Converted = converted,
        };
        run.ApplyConversion();
        return run;
    }

    /// <summary>Folder of the drawing, falling back to Documents.</summary>
    public static string DrawingFolder(Document doc)
    {
        var dir = Path.GetDirectoryName(doc.Name);
        // An unsaved drawing has no usable folder, so Documents is used.
        return string.IsNullOrEmpty(dir) || !Directory.Exists(dir)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : dir;
    }

    /// <summary>
    /// When the drawing has no coordinate system yet, ask for one and apply it.
    /// Throws OperationCanceledException when the user declines.
    /// </summary>
    internal static void EnsureCoordinateSystem(Document doc)
    {
        var db = doc.Database;
        if (!DrawingGeo.GetGeoId(db).IsNull) return;
        doc.Editor.WriteMessage(L.T("\nThis drawing has no coordinate system yet - choose the one its coordinates are in (e.g. UTM84-49S).",
                                    "\nDrawing ini belum punya sistem koordinat - pilih sistem koordinat drawing ini (mis. UTM84-49S)."));
        // The centre is offered only when the extents are valid. For example, X 100..300 and Y
        // 50..150 give (200, 100). Empty or unset extents fail the test and no point is offered.
        var coords = db.Extmin.X < db.Extmax.X
            ? (Autodesk.AutoCAD.Geometry.Point3d?)new Autodesk.AutoCAD.Geometry.Point3d((db.Extmin.X + db.Extmax.X) / 2, (db.Extmin.Y + db.Extmax.Y) / 2, 0)
            : null;
        // Ask returns null when the user declines, and that cancels the whole export.
        var code = MapSettingsCommands.Ask(doc.Editor, Settings.MapSettings.Current.LastCoordinateSystem, coords, PluginEntry.HasUi)
                   ?? throw new OperationCanceledException();
        MapSettingsCommands.Apply(doc.Editor, db, code, DrawingGeo.DefaultAnchor(db, code), false);
    }

    /// <summary>
    /// Convert every distinct grid coordinate to lon/lat in ONE go.
    /// </summary>
    internal static Dictionary<XY, LonLat> ConvertAll(Database db, DrawingData d)
    {
        // A HashSet transforms each shared point once. For example, a cable vertex placed exactly
        // on a pole point is converted a single time.
        var pts = new HashSet<XY>();
        foreach (var f in d.Fdts) pts.Add(f.Point);
        foreach (var f in d.Fats) pts.Add(f.Point);
        foreach (var f in d.Poles) pts.Add(f.Point);
        foreach (var f in d.HomepassTexts) pts.Add(f.Point);
        foreach (var f in d.Jcs) pts.Add(f.Point);
        foreach (var f in d.Slacks) pts.Add(f.Point);
        foreach (var c in d.Cables.Concat(d.Slings).Concat(d.FatAreas)) pts.UnionWith(c.Vertices);

        var result = new Dictionary<XY, LonLat>(pts.Count);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var geo = DrawingGeo.Open(tr, db) ?? throw new System.InvalidOperationException(L.T("The drawing has no coordinate system.", "Drawing belum punya sistem koordinat."));
        foreach (var p in pts)
        {
            var ll = geo.TransformToLonLatAlt(new Autodesk.AutoCAD.Geometry.Point3d(p.X, p.Y, 0));
            // X is longitude and Y is latitude. The altitude is dropped.
            result[p] = new LonLat(ll.X, ll.Y);
        }
        return result;
    }
}

/// <summary>Profile helpers.</summary>
internal static class ProfileExtensions
{
    /// <summary>
    /// This mutates and returns the same instance. Callers that need the original profile must
    /// clone it first.
    /// </summary>
    public static ToolProfile WithAutoScheme(this ToolProfile p) { p.Scheme = SchemeChoice.Auto; return p; }
}

/// <summary>An editable value row in the export window (slack, pole number).</summary>
public sealed class EditRow
{
    public string Label { get; init; } = "";                 // "SLACK END", "POLE"
    public string Key { get; init; } = "";
    public string Value { get; set; } = "";
    public string Fdt { get; init; } = "";                   // owning FDT
}

public sealed class CableRow
{
    public string Label { get; init; } = "";                 // cable ID
    public string Key { get; init; } = "";                   // Handle
    public string Length { get; set; } = "";
    public string CableType { get; set; } = "";
}
