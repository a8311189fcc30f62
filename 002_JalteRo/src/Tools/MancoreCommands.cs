/*
 * The KJTMANCORE command reads the selected drawing objects twice. The first read, in DS mode,
 * builds the SISIR routes of each FDT; the second, in SF mode, supplies the sub-feeder entities.
 * Each FDT becomes a MancoreFdt carrying its clusters, ports, SF cable and closure. The workbook
 * path, sheet, feeder cores, SF cable names and first cores are then collected, through
 * MancoreWindow when PluginEntry.HasUi is true and through command-line prompts otherwise. The
 * resulting MancoreRequest goes to the HPDB generator's UpdateMancore, and path and sheet are
 * remembered only after that write returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using JalteRo.Cad;
using JalteRo.Core.Geo;
using JalteRo.Core.Export;
using JalteRo.Core.Hpdb;
using JalteRo.Core.Summary;
using JalteRo.Core.Sisir;
using JalteRo.Core.Text;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using JalteRo.Hpdb;
using JalteRo.Profiles;
using JalteRo.Settings;
using JalteRo.Export;

namespace JalteRo.Tools;

/// <summary>
/// One editable row of MancoreWindow per FDT; FirstCore is text, so AskWindow skips any entry
/// int.TryParse cannot read instead of rejecting it.
/// </summary>
public sealed class MancoreRow
{
    public string FdtId { get; set; } = "";
    public string SfCable { get; set; } = "";
    public string FirstCore { get; set; } = "";
    public string Info { get; set; } = "";
}

public class MancoreCommands
{
    /// <summary>
    /// Runs the whole flow inside CommandScope; each early return ends the command without touching
    /// the workbook.
    /// </summary>
    [CommandMethod("KJTMANCORE")]
    public static void Mancore() => CommandScope.Run("Mancore", scope =>
    {
        var doc = scope.Document;
        var ed = scope.Editor;
        var profile = ProfileStore.ForCommand(doc.Database);

        // 1. SISIR of the drawing (the FAT blocks' absolute measured lengths)
        var ids = ExportService.PromptSelection(ed, L.T("the Mancore", "Mancore"));
        var ds = ExportService.Read(doc, ExportMode.DS, selection: ids);
        // Only a warning: drawings with another ID scheme still go through the same steps.
        if (ds.Scheme != Core.Ids.IdScheme.Mti)
            scope.Write(
                L.T("Note: this drawing does not use MTI IDs - the Mancore is made for MTI drawings.", "Catatan: drawing ini tidak memakai ID MTI - Mancore dibuat untuk drawing MTI."));

        var preset = Presets.Load(profile.KmlPreset);
        var rules = SisirCommands.RulesOf(profile, preset);
        // The lookup turns a drawing point into its converted coordinate, or null when the DS read
        // did not convert that point.
        var sisir = SisirBuilder.Build(ds.Data, rules, xy => ds.Converted.TryGetValue(xy, out var ll) ? ll : null);
        // Stops before the SF read and before any question is asked.
        if (sisir.Fdts.Count == 0)
        {
            scope.Write(L.T("No FDT with FATs found.", "Tidak ada FDT yang punya FAT."));
            return;
        }

        // 2. The PRE-ABD sheet's entities (sub-feeder / JC) + the FAT homepass counts + FDT ports
        var abd = ExportService.Read(doc, ExportMode.SF, selection: ids);
        var pv = SiteStore.PreAbdValuesOf(doc.Database, doc.Name);
        // Grouping by key keeps only the first count for a FAT key seen more than once, so
        // ToDictionary cannot fail on a duplicate.
        var fatTable = ds.Model.Summary.FatHpCounts
            .GroupBy(k => k.Key)
            .ToDictionary(g => g.Key, g => g.First().Value);
        var site = SiteStore.Read(doc.Database);
        // The site's saved cluster wins; a null site or empty cluster falls back to the name
        // derived from the drawing name.
        var defaultCluster = string.IsNullOrEmpty(site?.Cluster) ? Kop.ClusterName(doc.Name) : site.Cluster!;
        var items = new List<MancoreFdt>();
        // Case-insensitive ID order fixes the order of the printed lines, the window rows and the
        // request.
        foreach (var fdt in sisir.Fdts.OrderBy(f => f.Id, StringComparer.OrdinalIgnoreCase))
        {
            // the feeder FDT - its form (It sheet) answers the FDT module and ports
            var itLines = fdt.Cables.Select(c => new HpdbItLine
            {
                FdtId = fdt.Id,
                Line = "LINE " + c.Letter,
                Cluster = ToolSettings.Current.HpdbValues.GetValueOrDefault($"It.Line|{fdt.Id}|LINE {c.Letter}|Cluster", "")
            }).ToList();
            // Each cable letter gives one It line whose cluster comes from the saved HPDB value
            // keyed "It.Line|<FDT>|LINE <letter>|Cluster", empty when nothing is saved; FillDown
            // then works with defaultCluster.
            var filled = HpdbItFormat.FillDown(itLines, defaultCluster);
            string ClusterIn(string line)
            {
                // ClusterIn falls back to defaultCluster whenever the filled line still has an
                // empty cluster.
                var cl = HpdbItFormat.For(filled, fdt.Id, line).Cluster;
                return string.IsNullOrEmpty(cl) ? defaultCluster : cl;
            }

            // The FDT entity is matched on its text, trimmed and ignoring case; without a match,
            // or without an FdtNum, the preset capacity for the FAT count is used as the FDT type.
            var dn = ds.Model.Entities.FirstOrDefault(e => e.Type == "FDT" && e.FdtNum.HasValue
                                                           && e.Text.Trim().Equals(fdt.Id.Trim(), StringComparison.OrdinalIgnoreCase))?.FdtNum;
            var cap = preset.CapacityFor(fdt.Fats.Count());
            var fdtType = dn.HasValue ? pv.FdtType(dn.Value, cap) : cap;
            var ports = HpdbItFormat.FdtPorts(fdtType);
            var item = MancoreLayout.FromDesign(fdt, fatTable, ClusterIn, ports);
            MancoreLayout.AddSubFeeder(item, fdt.Point, abd.Model.Entities);
            // the SF cable ID remembered for this FDT (from a previous run)
            var remembered = SfCableNames.Get(item.FdtId);
            // A non-empty remembered name replaces the sub-feeder cable found by AddSubFeeder; an
            // empty one leaves it.
            if (!string.IsNullOrEmpty(remembered)) item.SfCable = remembered;
            items.Add(item);
            // Splitters print with a "G" prefix, so splitters 1 and 2 read "G1 G2".
            scope.Write($"{item.FdtId}: {string.Join("; ", item.Clusters.Select(c => $"{c.Name} ({c.Fats} FAT, {c.Homepasses} homepass, {(c.Splitters.Count > 0 ? string.Join(" ", c.Splitters.Select(s => "G" + s)) : "no splitter")})"))}"
                        + $" | SF {(item.SfCable.Length > 0 ? item.SfCable : "-- (no SF cable ID)")}"
                        + $" | closure {(item.ClosureName.Length > 0 ? item.ClosureName : "-- (no JC at the SF cable end)")}");
        }

        // 3. The Mancore workbook path + which sheet this feeder's block lives in.
        // With the UI on screen the command line would not have been heard - the choice is one
        // window; without it the question goes to the command line (PluginEntry.HasUi false).
        var hpdb = HpdbHost.Generator;
        var rememberedPath = ToolSettings.Current.HpdbValues.GetValueOrDefault("Mancore.Path", "");
        var rememberedSheet = ToolSettings.Current.HpdbValues.GetValueOrDefault("Mancore.Sheet", "");
        // The comma list is trimmed and blanks dropped, so "3, 7,,12" gives ["3", "7", "12"].
        var spares = profile.MancoreSpareRows.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        var request = PluginEntry.HasUi
            ? AskWindow(items, rememberedPath.Length > 0 ? rememberedPath : Path.Combine(ds.DrawingFolder, "MANCORE.xlsx"),
                rememberedSheet, ds.DrawingFolder, spares)
            : AskCommandLine(ed, items, rememberedPath, rememberedSheet, ds.DrawingFolder, spares);
        if (request == null) return; // window cancelled / ESC on the command line
        var path = request.Path;
        var sheet = request.Sheet;
        // Saved before the write, so SF cable names entered in the window or prompts stay stored
        // even if the workbook cannot be written.
        ToolSettings.Current.Save(); // the SF cable names

        MancoreReport report;
        try
        {
            // Only IOException is turned into a message; any other exception leaves the command
            // unfinished.
            report = hpdb.UpdateMancore(request);
        }
        catch (IOException ex)
        {
            // Excel keeps the file locked while it is open - say so in one line
            scope.Write(L.T($"Could not write {Path.GetFileName(path)}: {ex.Message} - is it open in Excel? Close it and run KJTMANCORE again.",
                $"{Path.GetFileName(path)} tidak bisa ditulis: {ex.Message} - sedang terbuka di Excel? Tutup lalu jalankan KJTMANCORE lagi."));
            return;
        }
        foreach (var ln in report.Lines) scope.Write(ln);
        // Stored only after a successful write, so a locked workbook leaves the previous path and
        // sheet as the next offer.
        ToolSettings.Current.HpdbValues["Mancore.Path"] = path;
        ToolSettings.Current.HpdbValues["Mancore.Sheet"] = sheet;
        ToolSettings.Current.Save();
        scope.Write(L.T(
            $"Mancore: {report.Written} cell(s) written, {report.Kept} typed by the team kept, {report.Placeholders} still to fill (orange) -> {path}",
            $"Mancore: {report.Written} sel ditulis, {report.Kept} isian tim dipertahankan, {report.Placeholders} masih perlu diisi (oranye) -> {path}"));
    });

    /// <summary>
    /// The no-window path (PluginEntry.HasUi false): the same decisions, asked one by one on the
    /// command line - path, sheet, SF cable names, first cores. Escape cancels, Enter keeps
    /// the offered value.
    /// </summary>
    private static MancoreRequest? AskCommandLine(Editor ed, List<MancoreFdt> fdts, string remembered,
        string rememberedSheet, string folder, List<string> spares)
    {
        var hpdb = HpdbHost.Generator;
        var path = AskPath(ed, remembered, folder);
        var sheets = hpdb.WorkbookSheets(path);
        // The remembered sheet is offered if the workbook has no sheets or contains it; otherwise
        // the first sheet, else "FEEDER - 144". Sheets ["A", "B"] with remembered "C" offer "A".
        var offer = rememberedSheet.Length > 0 && (sheets.Count == 0 || sheets.Contains(rememberedSheet))
            ? rememberedSheet : sheets.FirstOrDefault() ?? "FEEDER - 144";
        var r = ed.GetString(new PromptStringOptions(
            $"\nSheet of the feeder{(sheets.Count > 0 ? " [existing: " + string.Join(", ", sheets) + "]" : " (new workbook)")} <{offer}>: ")
        { AllowSpaces = true });
        CommandScope.Check(r.Status);
        var typed = r.StringResult.Trim();
        // Enter takes the offer; a typed name may be new and is then created.
        var sheet = typed.Length > 0 ? typed : offer;
        var request = new MancoreRequest { Path = path, Sheet = sheet, Fdts = fdts, SpareRows = spares };
        // Feeder cores are asked only for a sheet the workbook lacks; Enter (AllowNone) leaves
        // FeederCores unset, and typed values must lie in 12..576.
        if (!sheets.Contains(sheet))
        {
            var c = ed.GetInteger(new PromptIntegerOptions(L.T($"\nNew sheet \"{sheet}\" - feeder cable cores <144>: ",
                $"\nSheet baru \"{sheet}\" - jumlah core kabel feeder <144>: ")) { AllowNone = true, LowerLimit = 12, UpperLimit = 576 });
            CommandScope.Check(c.Status);
            if (c.Status == PromptStatus.OK) request.FeederCores = c.Value;
        }
        foreach (var f in fdts)
        {
            var s = ed.GetString(new PromptStringOptions(
                $"\nSF cable name of {f.FdtId} (vendor's list, e.g. SIT-PNJ-F09-24-C14; . = none) <{(f.SfCable.Length > 0 ? f.SfCable : "--")}>: "));
            CommandScope.Check(s.Status);
            var name = s.StringResult.Trim();
            // Enter keeps the current name, "." clears it, any other text replaces it; only
            // changed names go to SfCableNames.
            if (name.Length > 0) { f.SfCable = name == "." ? "" : name; SfCableNames.Set(f.FdtId, f.SfCable); }
        }
        foreach (var f in fdts)
        {
            var core = ed.GetInteger(new PromptIntegerOptions(
                L.T($"\nFirst feeder core for {f.FdtId} <Enter = where its block is / next free cores>: ",
                    $"\nCore feeder pertama untuk {f.FdtId} <Enter = tempat bloknya / core bebas berikutnya>: "))
            { AllowNone = true, LowerLimit = 1, UpperLimit = 576 });
            CommandScope.Check(core.Status);
            // Enter leaves the FDT out of FirstCores, so the generator picks its place; typed
            // values must lie in 1..576.
            if (core.Status == PromptStatus.OK) request.FirstCores[f.FdtId] = core.Value;
        }
        return request;
    }

    /// <summary>Full-CAD only: not inlined, so MancoreWindow is loaded only where there is a UI.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static MancoreRequest? AskWindow(List<MancoreFdt> fdts, string path, string sheet, string folder, List<string> spares)
    {
        // Info repeats the console summary in short form, with "-" for no splitter and "--" for a
        // missing JC.
        var rows = fdts.Select(f => new MancoreRow
        {
            FdtId = f.FdtId,
            SfCable = f.SfCable,
            Info = string.Join("; ", f.Clusters.Select(c =>
                       $"{c.Name} ({c.Fats} FAT, {c.Homepasses} HP, {(c.Splitters.Count > 0 ? string.Join(" ", c.Splitters.Select(s => "G" + s)) : "-")})"))
                   + " | JC " + (f.ClosureName.Length > 0 ? f.ClosureName : "--")
        }).ToList();
        var hpdb = HpdbHost.Generator;
        var window = new Tools.MancoreWindow(rows, path, sheet, hpdb.WorkbookSheets, folder);
        // Null when the dialog is not confirmed or gives no Choice, which the command treats as a
        // cancel.
        if (CadApp.ShowModalWindow(window) != true || window.Choice is not { } c) return null;
        var request = new MancoreRequest
        {
            Path = c.Path,
            Sheet = c.Sheet,
            Fdts = fdts,
            SpareRows = spares
        };
        if (c.FeederCores is { } cores) request.FeederCores = cores;
        // Zip pairs FDTs and returned rows by position, and any surplus on either side is dropped;
        // unlike the prompts, every row here overwrites the stored SF name, an empty one included.
        foreach (var (f, r) in fdts.Zip(c.Rows))
        {
            f.SfCable = r.SfCable.Trim();
            SfCableNames.Set(f.FdtId, f.SfCable);
            // A blank or non-numeric first core leaves the FDT without a fixed start.
            if (int.TryParse(r.FirstCore.Trim(), out var core)) request.FirstCores[f.FdtId] = core;
        }
        return request;
    }

    /// <summary>
    /// Asks for the workbook path, offering the remembered one or MANCORE.xlsx in the drawing
    /// folder; Enter accepts the offer.
    /// </summary>
    private static string AskPath(Editor ed, string remembered, string folder)
    {
        var initial = remembered.Length > 0 ? remembered : Path.Combine(folder, "MANCORE.xlsx");
        var r = ed.GetString(new PromptStringOptions(L.T($"\nMancore workbook (existing or new) <{initial}>: ",
            $"\nWorkbook Mancore (yang ada atau baru) <{initial}>: ")) { AllowSpaces = true });
        CommandScope.Check(r.Status);
        // Surrounding quotes are stripped so a pasted quoted path is used as typed.
        var typed = r.StringResult.Trim().Trim('"');
        return typed.Length > 0 ? typed : initial;
    }
}
