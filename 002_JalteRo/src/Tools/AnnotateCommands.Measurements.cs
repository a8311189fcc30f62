/*
 * Writes OTDR fiber lengths and OPM loss values into the ABD attributes of FAT INFO block
 * references in model space. On the command line, FillMeasurements handles each chosen FDT in
 * turn. It asks AskSheet for an OTDR source and an OPM source; AskSheet proposes a default path
 * from the drawing's folder, prompts, and passes the reply to ReadSource. ReadSource chooses a
 * reader from the shape of the path (PDF, folder, .sor file or sheet) and returns a Sheet of
 * values keyed by FAT number, or null. The values are matched to FATs whose number is unambiguous,
 * gathered by FAT text, and written in one transaction to blocks whose NAME matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using JalteRo.Cad;
using JalteRo.Core.Text;
using JalteRo.Profiles;

namespace JalteRo.Tools;

/// <summary>ABD annotation on existing FAT INFO blocks.</summary>
public partial class AnnotateCommands
{
    /// <summary>Writes the OTDR length and the OPM loss onto the FAT INFO block of every FAT of the given FDTs
    /// that has either on file - the fiber length comes from an OTDR source (.sor folder, report PDF or sheet)
    /// and the loss from the OPM report's PORT 1 value (PDF or sheet); the two tags are the ABD tags in
    /// KJTSETTINGS. With a UI the window does this. FDTs without either value are left alone, and a FAT number
    /// that fits more than one FAT is reported, not filled.</summary>
    private static void FillMeasurements(CommandScope scope, ToolProfile p, Core.Export.ExportModel model,
        List<Core.Export.ExportEntity> fdts)
    {
        // With a UI, the window does the whole job and nothing below runs.
        if (PluginEntry.HasUi)
        {
            FillWithWindow(scope, p, model, fdts);
            return;
        }

        var db = scope.Document.Database;
        // Only FAT entities with non-blank text are kept, grouped by FDT number. A FAT without an
        // FDT number is filed under key 0.
        var fats = model.Entities.Where(e => e.Type == "FAT" && e.Text.Trim().Length > 0)
            .GroupBy(e => e.FdtNum.GetValueOrDefault()).ToDictionary(g => g.Key, g => g.ToList());
        // Keyed by trimmed FAT text, ignoring case, and shared by all FDTs. If two FDTs hold FATs
        // with the same text, the later FDT's values overwrite the earlier ones.
        var known = new Dictionary<string, (string? Distance, string? Loss)>(StringComparer.OrdinalIgnoreCase);
        // The OTDR source kind is asked once and used for every FDT.
        var source = AskOtdrSource(scope);
        foreach (var f in fdts)
        {
            // An FDT with no FAT is skipped before any prompt. The null-forgiving FdtNum assumes
            // each given FDT has a number.
            if (!fats.TryGetValue(f.FdtNum!.Value, out var here)) continue;
            // The FDT suffix is added only when several FDTs are processed, so each prompt says
            // which FDT it belongs to.
            var note = fdts.Count > 1 ? L.T($" for FDT {f.FdtNum} ({f.Text})", $" untuk FDT {f.FdtNum} ({f.Text})") : "";
            // onlyFdt is true when one FDT is selected and is passed on to the folder and file
            // guesses. A source other than Sor, Pdf or Excel asks nothing and gives no OTDR
            // values.
            var otdrSheet = source switch
            {
                OtdrSource.Sor => AskSheet(scope, L.T(
                        $"OTDR .sor files{note}: one file of their folder", $"File .sor OTDR{note}: satu file di foldernya"),
                    "OTDR", f.FdtNum!.Value, fdts.Count == 1, source),
                OtdrSource.Pdf => AskSheet(scope,
                    L.T($"OTDR report PDF{note} (every PDF of its folder is read)",
                        $"PDF laporan OTDR{note} (semua PDF di foldernya dibaca)"),
                    "OTDR", f.FdtNum!.Value, fdts.Count == 1, source),
                OtdrSource.Excel => AskSheet(scope, L.T($"OTDR sheet{note} (fiber length per FAT)",
                    $"Sheet OTDR{note} (panjang fiber per FAT)"), "OTDR", f.FdtNum!.Value, fdts.Count == 1, source),
                _ => null,
            };
            // OPM is asked for every FDT. The default OtdrSource.Excel argument does not matter
            // here, because AskSheet only consults the source for OTDR.
            var opmSheet = AskSheet(scope, L.T($"OPM report PDF or sheet{note} (PORT 1 value per FAT)",
                $"PDF laporan OPM atau sheet{note} (nilai PORT 1 per FAT)"), "OPM", f.FdtNum!.Value);
            // Values are sorted by the Kind the reader detected, not by the prompt that produced
            // them. A file given at the OTDR prompt that reads as OPM supplies the loss. If both
            // sheets have the same Kind, the OTDR one wins because it comes first.
            var measured = new[] { otdrSheet, opmSheet }.Where(s => s != null)!.ToList<Core.Annotation.AbdMeasurements.Sheet>();
            var distance = measured.FirstOrDefault(s => s.Kind == Core.Annotation.AbdMeasurements.Kind.Otdr)?.Values;
            var loss = measured.FirstOrDefault(s => s.Kind == Core.Annotation.AbdMeasurements.Kind.Opm)?.Values;
            // Both are null when both prompts were declined or cancelled, or when neither file
            // gave usable values.
            if (distance == null && loss == null)
            {
                scope.Write(L.T($"FDT {f.FdtNum}: no OTDR / OPM values - its FAT INFO blocks are left as they are.",
                    $"FDT {f.FdtNum}: tidak ada nilai OTDR / OPM - blok FAT INFO-nya dibiarkan."));
                continue;
            }
            // FAT numbers repeat inside one site - filling them all would copy one FAT's values onto the rest,
            // so an ambiguous number is reported rather than filled by a guess.
            var numbered = here.GroupBy(x => Core.Annotation.AbdMeasurements.FatKey(x.Text) ?? "")
                .Where(g => g.Key.Length > 0).ToList();
            // Every FAT whose key occurs more than once is reported, and none of its members is
            // filled. FATs for which FatKey gives null or empty are dropped without a message.
            foreach (var g in numbered.Where(g => g.Count() > 1))
                scope.Write(L.T($"FAT number {g.Key} fits {string.Join(", ", g.Select(x => x.Text))} - not filled, type those by hand.",
                    $"Nomor FAT {g.Key} cocok dengan {string.Join(", ", g.Select(x => x.Text))} - tidak diisi, ketik manual."));
            var skipped = new List<string>();
            foreach (var fat in numbered.Where(g => g.Count() == 1))
            {
                // Each source is looked up by the FAT key. Example: for key 03 with an OTDR value
                // but an OPM sheet that lacks 03, distance1 is set and loss1 is null. Key 03 is
                // then listed as skipped, and known still stores the distance alone.
                string? distance1 = distance != null && distance.TryGetValue(fat.Key, out var a) ? a : null;
                string? loss1 = loss != null && loss.TryGetValue(fat.Key, out var b) ? b : null;
                // && binds tighter than ||. A FAT is listed only when a source was read but has no
                // value for it.
                if (distance != null && distance1 == null || loss != null && loss1 == null) skipped.Add(fat.Key);
                // Stored under the FAT's trimmed text, which is what each block's NAME attribute
                // is compared with later.
                if (distance1 != null || loss1 != null) known[fat.First().Text.Trim()] = (distance1, loss1);
            }
            if (skipped.Count > 0)
                scope.Write(L.T($"FDT {f.FdtNum}: no value in the sheet for FAT {string.Join(", ", skipped)}.",
                    $"FDT {f.FdtNum}: tidak ada nilai di sheet untuk FAT {string.Join(", ", skipped)}."));
            // Includes ambiguous keys too, so a repeated FAT number is not also reported as a
            // stray.
            var sheetFats = new HashSet<string>(numbered.Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
            // Keys from either source that match no FAT of this FDT, listed once each and sorted.
            var strays = new[] { distance, loss }.Where(v => v != null).SelectMany(v => v!.Keys)
                .Distinct().Where(k => !sheetFats.Contains(k)).OrderBy(k => k).ToList();
            if (strays.Count > 0)
                scope.Write(L.T($"FDT {f.FdtNum}: the sheet has FAT {string.Join(", ", strays)} - no such FAT in the selection, not used.",
                    $"FDT {f.FdtNum}: sheet berisi FAT {string.Join(", ", strays)} - FAT itu tidak ada di pilihan, tidak dipakai."));
        }

        if (known.Count == 0) return;               // nothing to fill - say nothing more
        var filledCount = 0;
        var filledNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missingAttr = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // All attribute edits for every FDT share one transaction and are committed together at
        // the end.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in CadUtil.ModelSpace(tr, db, OpenMode.ForRead))
            {
                // Only INSERT entities are opened as objects, and a block counts only if its
                // effective name equals the FatInfoBlock setting, ignoring case.
                if (id.ObjectClass.DxfName != "INSERT" || tr.GetObject(id, OpenMode.ForRead) is not BlockReference br
                    || !CadUtil.EffectiveName(tr, br).Equals(p.FatInfoBlock, StringComparison.OrdinalIgnoreCase)) continue;
                // A missing NAME becomes "", which matches no stored FAT text because blank FATs
                // were filtered out.
                var number = CadUtil.Attribute(tr, br, "NAME")?.Trim() ?? "";
                if (!known.TryGetValue(number, out var v)) continue;
                // A tag that SetAttribute could not set is collected for the message below, yet
                // the block still counts as filled.
                if (v.Distance != null && !CadUtil.SetAttribute(tr, br, p.AbdDistanceTag, v.Distance)) missingAttr.Add(p.AbdDistanceTag);
                if (v.Loss != null && !CadUtil.SetAttribute(tr, br, p.AbdLossTag, v.Loss)) missingAttr.Add(p.AbdLossTag);
                // filledCount counts blocks and filledNumbers counts distinct names. Two blocks
                // named FAT 05 both receive the values, giving 2 blocks of 1 FAT.
                filledNumbers.Add(number);
                filledCount++;
            }
            tr.Commit();
        }
        scope.Write(L.T($"FAT INFO: {filledCount} block(s) of {filledNumbers.Count} FAT(s) filled with the OTDR length / OPM value.",
            $"FAT INFO: {filledCount} blok dari {filledNumbers.Count} FAT diisi panjang OTDR / nilai OPM."));
        // FATs that had values but no FAT INFO block with that NAME anywhere in model space.
        var missingBlocks = known.Keys.Where(k => !filledNumbers.Contains(k)).OrderBy(k => k).ToList();
        if (missingBlocks.Count > 0)
            scope.Write(L.T($"No {p.FatInfoBlock} block for {string.Join(", ", missingBlocks)} - add one to each in the MASTER (copy a FAT INFO block and change its NAME), then KJTABDANNOTATE again.",
                $"Tidak ada blok {p.FatInfoBlock} untuk {string.Join(", ", missingBlocks)} - tambahkan satu untuk masing-masing di MASTER (salin blok FAT INFO lalu ganti NAME-nya), lalu KJTABDANNOTATE lagi."));
        if (missingAttr.Count > 0)
            scope.Write(L.T($"The {p.FatInfoBlock} block has no attribute {string.Join(" / ", missingAttr)} - check the tags in KJTSETTINGS (ABD annotation).",
                $"Blok {p.FatInfoBlock} tidak punya atribut {string.Join(" / ", missingAttr)} - cek tag di KJTSETTINGS (ABD annotation)."));
    }

    /// <summary>Asks for the measurement: the OTDR for a selection goes per FDT (that FDT's folder may hold
    /// the file); defaults from the drawing's folder. A dash is an explicit "no values"; plain Enter accepts
    /// the default. Null when there is no such source.</summary>
    /// <param name="source">For an OTDR reading: where the length comes from - a .sor file,
    /// an OTDR report PDF, or a sheet.</param>
    private static Core.Annotation.AbdMeasurements.Sheet? AskSheet(CommandScope scope, string what, string kind,
        int fdt = 0, bool onlyFdt = false, OtdrSource source = OtdrSource.Excel)
    {
        // The drawing's path, used both as the folder for guesses and by GuessSheet. When its
        // directory is empty, the .sor and PDF guesses are not tried.
        var file = scope.Document.Name;
        var folder = Path.GetDirectoryName(file);
        var otdr = kind == "OTDR";
        string? path = null;
        // For .sor, the default is the first file, ignoring case, in the guessed folder.
        // ReadSource later reads that file's whole folder.
        if (otdr && source == OtdrSource.Sor && !string.IsNullOrEmpty(folder)
            && Core.Annotation.SorFolder.Guess(folder, fdt, onlyFdt) is { } sorFolder)
            path = Core.Annotation.SorFolder.FilesIn(sorFolder)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        else if (otdr && source == OtdrSource.Pdf && !string.IsNullOrEmpty(folder))
            path = Core.Annotation.MeasurementPdf.GuessOtdr(folder, fdt, onlyFdt);
        else if (!otdr || source == OtdrSource.Excel)
            path = GuessSheet(file, kind);
        string? reply;
        // Command-line prompt. The default shown in angle brackets is what plain Enter returns.
        if (!PluginEntry.HasUi)
        {
            var r = scope.Editor.GetString(new PromptStringOptions(
                L.T($"\n{what} (- = none) <{path ?? "none"}>", $"\n{what} (- = tidak ada) <{path ?? "tidak ada"}>"))
            { AllowSpaces = true });                // file paths contain spaces
            CommandScope.Check(r.Status);
            // Surrounding quotes are removed so a pasted quoted path works. A dash gives null, and
            // an empty reply takes the default, which is null when nothing was guessed.
            var typed = r.StringResult.Trim().Trim('"');
            reply = typed == "-" ? null : (typed.Length == 0 ? path : typed);
        }
        else
        {
            // Dialog filters: OPM accepts PDF, Excel or CSV. OTDR is limited to the chosen source
            // type. Cancel means no values.
            const string pdf = "OPM report PDF, Excel or CSV (*.pdf;*.xlsx;*.csv)|*.pdf;*.xlsx;*.csv";
            const string pdfOtdr = "OTDR report PDF (*.pdf)|*.pdf";
            const string sorOtdr = "OTDR .sor (*.sor)|*.sor";
            var open = new PromptOpenFileOptions(L.T($"\n{what} (Cancel = none)", $"\n{what} (Cancel = tidak ada)"))
            {
                Filter = otdr
                    ? source == OtdrSource.Pdf ? pdfOtdr
                        : source == OtdrSource.Sor ? sorOtdr
                        : "Excel or CSV (*.xlsx;*.csv)|*.xlsx;*.csv"
                    : pdf,
                AllowUrls = false,
            };
            // The dialog opens in the default file's folder, or the drawing's folder when there is
            // no default.
            var folder0 = path != null ? Path.GetDirectoryName(path) : Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(folder0)) open.InitialDirectory = folder0;
            if (path != null) open.InitialFileName = Path.GetFileName(path);
            var fn = scope.Editor.GetFileNameForOpen(open);
            reply = fn.Status == PromptStatus.OK ? fn.StringResult : null;
        }
        if (reply == null) return null;
        // The typed or picked path goes to ReadSource with the same OTDR flag, FDT and source.
        return ReadSource(reply, otdr, fdt, source, scope.Write);
    }

    /// <summary>Opens an OTDR / OPM source for the annotation - a .sor folder (or one .sor) for OTDR, PDF
    /// reports (one file, or every PDF of a folder) or an Excel sheet / CSV. A file that is not there or not
    /// readable says so and yields null; a readable file with none of the headers it looks for says so as
    /// well.</summary>
    private static Core.Annotation.AbdMeasurements.Sheet? ReadSource(string path, bool otdr, int fdt,
        OtdrSource source, Action<string> write)
    {
        var kind = otdr ? "OTDR" : "OPM";
        var isPdf = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        // && binds tighter than ||. This branch takes any .pdf path, or a folder when reading OPM
        // or OTDR from PDFs.
        if (isPdf || Directory.Exists(path) && (!otdr || source == OtdrSource.Pdf))
        {
            // OPM reads the single PDF, or every PDF in the folder in name order ignoring case.
            // For OTDR, MeasurementPdf.OtdrFiles chooses the files.
            var files = (!otdr
                    ? isPdf ? [path] : Directory.GetFiles(path, "*.pdf").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
                    : Core.Annotation.MeasurementPdf.OtdrFiles(path))
                .ToList();
            return ReadPdfs(write, files, kind, fdt);
        }

        // An OTDR folder whose source is not Pdf, or a .sor file. Either way the whole folder is
        // read, so choosing one .sor brings in every .sor beside it.
        if (otdr && (Directory.Exists(path) || path.EndsWith(".sor", StringComparison.OrdinalIgnoreCase)))
        {
            var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path)!;
            var files = Core.Annotation.SorFolder.FilesIn(folder);
            if (files.Count == 0)
            {
                write(L.T($"No .sor file in {folder} - skipped.", $"Tidak ada file .sor di {folder} - dilewati."));
                return null;
            }

            var sheet = Core.Annotation.SorFolder.Read(files);
            write(L.T($"{Path.GetFileName(folder)}: {files.Count} .sor file(s), fiber length of {sheet.Values.Count} FAT(s) (1310 nm first)",
                $"{Path.GetFileName(folder)}: {files.Count} file .sor, panjang fiber {sheet.Values.Count} FAT (1310 nm diutamakan)")
                + (sheet.Skipped.Count > 0
                    ? L.T($"; not used (no FAT number in the name, or unreadable): {string.Join(", ", sheet.Skipped)}.",
                        $"; tidak dipakai (tanpa nomor FAT di nama, atau tidak terbaca): {string.Join(", ", sheet.Skipped)}.")
                    : "."));
            // Only when an FDT is known. The first .sor file whose name gives an FDT number is
            // compared with it, and a mismatch is noted but still used.
            if (fdt > 0)
                if (files.Select(f => Core.Annotation.SorFolder.FdtOf(Path.GetFileName(f))).Where(n => n != null).FirstOrDefault() is { } named
                    && named != fdt)
                    write(L.T($"Note: these files are named FDT {named}, picked for FDT {fdt}.",
                        $"Catatan: file ini bernama FDT {named}, dipilih untuk FDT {fdt}."));
            // A folder that yields no lengths returns null, so that FDT counts as having no OTDR
            // values.
            return sheet.Values.Count > 0 ? sheet : null;
        }

        // Anything left here is a sheet or CSV path, because folders and PDFs were handled above
        // and .sor paths too for OTDR.
        if (!File.Exists(path))
        {
            write(L.T($"{path} not found - skipped.", $"{path} tidak ditemukan - dilewati."));
            return null;
        }
        try
        {
            // AbdMeasurements.Read decides the Kind from the headers it finds. Unknown means
            // neither header set was present.
            var sheet = Core.Annotation.AbdMeasurements.Read(path);
            write(sheet.Kind != Core.Annotation.AbdMeasurements.Kind.Unknown
                ? L.T($"{Path.GetFileName(path)}: {sheet.Kind.ToString().ToUpperInvariant()}, {sheet.Values.Count} FAT value(s)",
                    $"{Path.GetFileName(path)}: {sheet.Kind.ToString().ToUpperInvariant()}, {sheet.Values.Count} nilai FAT")
                + (sheet.Skipped.Count > 0 ? L.T($" (rows without a FAT number: {string.Join(", ", sheet.Skipped)}).", $" (baris tanpa nomor FAT: {string.Join(", ", sheet.Skipped)}).") : ".")
                : L.T($"{Path.GetFileName(path)}: no OTDR (File Name / Fiber Length) or OPM (FAT Number / PORT 1 Value) header found - skipped.",
                    $"{Path.GetFileName(path)}: tidak ada header OTDR (File Name / Fiber Length) atau OPM (FAT Number / PORT 1 Value) - dilewati."));
            // An unknown sheet was already reported above and gives no values.
            return sheet.Kind == Core.Annotation.AbdMeasurements.Kind.Unknown ? null : sheet;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Xml.XmlException or UnauthorizedAccessException)
        {
            // Only I/O, format, XML and access errors are caught and turned into a skip. Any other
            // exception propagates to the caller.
            write(L.T($"Could not read {Path.GetFileName(path)} ({e.Message}) - is it open in Excel? Skipped.",
                $"{Path.GetFileName(path)} tidak bisa dibaca ({e.Message}) - sedang terbuka di Excel? Dilewati."));
            return null;
        }
    }
}
