using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace JalteRo.Core.Annotation;

/// <summary>
/// An OTDR PDF's File Name → its Fiber Length, and an OPM PDF's PORT 01 → its dBm. PdfPig gives the
/// text, which is grouped into lines by word position. The rows come back as "File Name: …" /
/// "Fiber Length …" / "FAT A 01 (…)" lines, which are then parsed by tagged regexes.
/// </summary>
public static class MeasurementPdf
{
    // \b after .sor stops at the end of the file name; PDFs often drop a space between a piece
    // of text and the value that follows it, so the labels allow for no whitespace.
    private static readonly Regex FileRx = new(@"File\s*(?:Name)?\s*:\s*(.+?\.sor)\b", RegexOptions.IgnoreCase);
    private static readonly Regex LengthRx = new(@"Fiber\s*Len(?:gth|ght)\s*:?\s*([\d]+(?:[.,]\d+)?)\s*(km|m)\b", RegexOptions.IgnoreCase);
    // The report's wavelength header; a wavelength in the run's file name takes precedence.
    private static readonly Regex WaveRx = new(@"Wavelength\s*:?\s*(\d{3,4})\s*nm", RegexOptions.IgnoreCase);
    private static readonly Regex WaveInName = new(@"[\s_\-](1310|1550|1490|1625)(?!\d)", RegexOptions.IgnoreCase);
    // "PHOTO OTDR 1310nm FDT 12 FAT A 05 01 - Cable 2_3_1.sor" → FDT 12, FAT A 05.
    // The FDT part is optional; zero padding is dropped from the FDT and FAT numbers.
    private static readonly Regex FatHead = new(@"(?:FDT[\s_\-.]*0*(\d{1,3})[\s_\-.]+)?FAT[\s_\-.]*([A-Z])[\s_\-.]*0*(\d{1,3})(?!\d)", RegexOptions.IgnoreCase);
    private static readonly Regex Port1 = new(@"PORT[\s_\-.]*0*1(?!\d)\s*[\(\[]\s*([^\)\]]*?)\s*[\)\]]", RegexOptions.IgnoreCase);

    /// <summary>
    /// A drawing's Sheet: OTDR (fiber length + file name + wavelength per report), OPM (PORT 01 dBm
    /// per report) or Unknown. <paramref name="fdt"/> 0 = any FDT.
    /// </summary>
    public static AbdMeasurements.Sheet Read(string path, int fdt, out bool hasText)
    {
        // An empty line list, such as a scanned PDF with no text layer, gives hasText false and an
        // Unknown sheet.
        var text = Lines(path);
        hasText = text.Count > 0;
        return Parse(text, fdt);
    }

    public static AbdMeasurements.Sheet Parse(IReadOnlyList<string> lines, int fdt)
    {
        // OTDR is checked first, so a report holding both a Fiber Length with a File Name and a
        // PORT 01 row reads as OTDR.
        var isOtdr = lines.Any(l => LengthRx.IsMatch(l)) && lines.Any(l => FileRx.IsMatch(l));
        if (isOtdr) return ParseOtdr(lines, fdt);
        if (lines.Any(l => Port1.IsMatch(l)) && lines.Any(l => FatHead.IsMatch(l))) return ParseOpm(lines, fdt);
        return new AbdMeasurements.Sheet(AbdMeasurements.Kind.Unknown, new Dictionary<string, string>(), new List<string>());
    }

    /// <summary>
    /// OTDR: one run per Fiber Length line, with the last File Name above it and the wavelength from
    /// that name (else the last Wavelength header). Per FAT key the 1310 run is kept, else the lowest
    /// wavelength. With <paramref name="fdt"/> set, runs of another FDT are skipped when any file
    /// name carries an FDT; runs without a FAT key or length are listed as not found.
    /// </summary>
    public static AbdMeasurements.Sheet ParseOtdr(IReadOnlyList<string> lines, int fdt)
    {
        var runs = new List<(string File, double Wave, double Meters)>();
        string? file = null;
        double wave = 0;
        foreach (var ln in lines)
        {
            var w = WaveRx.Match(ln);
            if (w.Success) wave = double.Parse(w.Groups[1].Value, CultureInfo.InvariantCulture);
            var f = FileRx.Match(ln);
            if (f.Success) file = f.Groups[1].Value.Trim();
            var m = LengthRx.Match(ln);
            // A length before any File Name, or after a name that was already used, is dropped
            // rather than listed as not found.
            if (!m.Success || file == null) continue;
            var v = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            // "1,234 km" becomes 1.234 × 1000 = 1234 m; only a single decimal separator is read,
            // so grouped thousands do not parse as one number.
            var meters = m.Groups[2].Value.Equals("km", StringComparison.OrdinalIgnoreCase) ? v * 1000 : v;
            // The runs repeat the wavelength inside the file's own name (line2_1550, dvb_test28_1310) —
            // that's the wavelength that run was taken at, not the measurement header's.
            var nameWave = WaveInName.Match(Path.GetFileNameWithoutExtension(file));
            var fileWave = nameWave.Success
                ? double.Parse(nameWave.Groups[1].Value, CultureInfo.InvariantCulture)
                : wave;
            runs.Add((file, fileWave, meters));
            // A File Name is used for one length only; a second Fiber Length line under the same
            // name is skipped until a new name appears.
            file = null;
        }
        var notFound = new List<string>();
        // Reports that carry FDT ids in their file names restrict to the requested FDT;
        // reports that don't keep all runs.
        var anyFdt = runs.Any(t => SorFolder.FdtOf(t.File).HasValue);
        var best = new Dictionary<string, (double Wave, double Meters)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (fileName, wv, meters) in runs)
        {
            // A run whose own name has no FDT is kept even when other runs do carry one.
            if (fdt > 0 && anyFdt && SorFolder.FdtOf(fileName) is { } rf && rf != fdt) continue;
            var key = SorFolder.FatKey(fileName);
            if (key == null || meters <= 0)
            {
                if (!notFound.Contains(fileName)) notFound.Add(fileName);
                continue;
            }
            // Of two runs with equal rank the first one read is kept, since only a strictly lower
            // rank replaces it.
            if (!best.TryGetValue(key, out var cur) || Rank(wv) < Rank(cur.Wave))
                best[key] = (wv, meters);
        }
        var result = best.ToDictionary(kv => kv.Key,
            kv => AbdMeasurements.Distance(kv.Value.Meters.ToString("0.###", CultureInfo.InvariantCulture)),
            StringComparer.OrdinalIgnoreCase);
        return new AbdMeasurements.Sheet(AbdMeasurements.Kind.Otdr, result, notFound);

        // Anything within 5 nm of 1310 ranks 0 and wins; other wavelengths rank by their own
        // value, so 1550 beats 1625. A run with no wavelength found ranks 0 as well and so beats
        // 1550.
        static double Rank(double wl) => Math.Abs(wl - 1310) < 5 ? 0 : wl; // 1310 first, then ascending
    }

    /// <summary>
    /// OPM: group lines from a "FAT X nn" header until its "PORT 01 (dBm)" row, which carries the one
    /// drawing measurement. "PORT 01 (-10.12)" → "-10.12". <paramref name="fdt"/>: when any report
    /// names its FDT, reports of another FDT are skipped; reports without an FDT are kept.
    /// </summary>
    public static AbdMeasurements.Sheet ParseOpm(IReadOnlyList<string> lines, int fdt)
    {
        // Each report block starts with a "PHOTO OPM" header line that carries no FDT/FAT identity;
        // the "FAT X …" line below it does, and FDT may sit on that same line. Without such a line
        // the block stays anonymous — the previous block's FDT/FAT is never reused.
        var records = new List<(int? Fdt, string Fat, string Dbm)>();
        (int? Fdt, string Fat)? cur = null;
        foreach (var ln in lines)
        {
            // A new "PHOTO OPM" header clears the current FAT, so a PORT 01 row is never credited
            // to the previous block.
            if (ln.IndexOf("PHOTO OPM", StringComparison.OrdinalIgnoreCase) >= 0) cur = null;
            var fm = FatHead.Match(ln);
            if (fm.Success)
            {
                int? f = fm.Groups[1].Success ? int.Parse(fm.Groups[1].Value, CultureInfo.InvariantCulture) : null;
                var letter = fm.Groups[2].Value.ToUpperInvariant();
                var nn = int.Parse(fm.Groups[3].Value, CultureInfo.InvariantCulture);
                // The FAT key is the upper-cased letter plus the number padded to two digits: "fat
                // a 5" gives "A05".
                cur = (f, letter + nn.ToString("00"));
            }
            if (cur == null) continue;
            var pm = Port1.Match(ln);
            // Only the first PORT 01 after a FAT header is recorded; clearing the current FAT
            // makes later PORT 01 rows in that block ignored.
            if (pm.Success) { records.Add((cur.Value.Fdt, cur.Value.Fat, pm.Groups[1].Value.Trim())); cur = null; }
        }
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var notFound = new List<string>();
        var anyFdt = records.Any(x => x.Fdt.HasValue);
        foreach (var (rf, rFat, val) in records)
        {
            if (fdt > 0 && anyFdt && rf is { } rv && rv != fdt) continue;
            if (double.TryParse(val.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                result[rFat] = d.ToString("0.00", CultureInfo.InvariantCulture);
            else
                notFound.Add(rFat + " (PORT 01 " + val + ")");
        }
        return new AbdMeasurements.Sheet(AbdMeasurements.Kind.Opm, result, notFound);
    }

    /// <summary>
    /// The PDF's text as lines: words grouped by their baseline, top to bottom, each line left to right.
    /// A file that can't be parsed as a PDF gives an <see cref="InvalidDataException"/>.
    /// </summary>
    public static List<string> Lines(string path)
    {
        try
        {
            using var doc = PdfDocument.Open(path);
            return Lines(doc);
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    public static List<string> Lines(byte[] pdf)
    {
        using var doc = PdfDocument.Open(pdf);
        return Lines(doc);
    }

    private static List<string> Lines(PdfDocument doc)
    {
        var lines = new List<string>();
        foreach (var page in doc.GetPages())
        {
            var words = page.GetWords().Where(x => !string.IsNullOrWhiteSpace(x.Text)).ToList();
            var rows = new List<(double Bottom, double Height, List<Word> Words)>();
            // Words are taken from the highest baseline down, so rows come out top to bottom and
            // each row's first word fixes its baseline.
            foreach (var word in words.OrderByDescending(x => x.BoundingBox.Bottom))
            {
                var h = Math.Max(1, word.BoundingBox.Height);
                // Two words share a row when their baselines differ by less than half the smaller
                // height; heights below 1 count as 1 so thin glyphs still join a row. Rows are
                // matched in creation order, so a word joins the first near row.
                var row = rows.FirstOrDefault(r => Math.Abs(r.Bottom - word.BoundingBox.Bottom) < Math.Min(r.Height, h) * 0.5);
                if (row.Words == null) rows.Add((word.BoundingBox.Bottom, h, new List<Word> { word }));
                else row.Words.Add(word);
            }
            foreach (var row in rows)
                lines.Add(string.Join(" ", row.Words.OrderBy(x => x.BoundingBox.Left).Select(x => x.Text)));
        }
        return lines;
    }

    /// <summary>
    /// One entry per PDF file in the picked folder (or the picked file's folder). A "LINE X" folder
    /// brings the PDFs of its sibling "LINE Y" folders along. A file outside any existing folder is
    /// returned alone if it exists.
    /// </summary>
    public static List<string> OtdrFiles(string picked)
    {
        var dir = Directory.Exists(picked) ? picked : Path.GetDirectoryName(picked);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return File.Exists(picked) ? new List<string> { picked } : new List<string>();

        var scan = new List<string> { dir };
        // Only a folder named exactly "LINE" plus one letter pulls in its siblings, and only
        // siblings of that same form.
        if (Regex.IsMatch(Path.GetFileName(dir), @"^LINE\s*[A-Z]$", RegexOptions.IgnoreCase)
            && Path.GetDirectoryName(dir) is { } parent)
            scan.AddRange(ListOrEmpty(() => Directory.GetDirectories(parent))
                .Where(d => !d.Equals(dir, StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(Path.GetFileName(d), @"^LINE\s*[A-Z]$", RegexOptions.IgnoreCase)));
        // A folder that can't be listed adds no files instead of failing the whole scan; results
        // are sorted case-insensitively with duplicates removed.
        return scan
            .SelectMany(d => ListOrEmpty(() => Directory.GetFiles(d, "*.pdf")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IEnumerable<string> ListOrEmpty(Func<string[]> list)
    {
        try { return list(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Pre-pick of an OTDR report: in the drawing folder, then its parent, the first PDF of the first
    /// folder (scanned to depth 5) named after the FDT. When <paramref name="onlyFdt"/> is set, a folder
    /// with "OTDR" in its path is the fallback. Nothing found → null.
    /// </summary>
    public static string? GuessOtdr(string drawingFolder, int fdt, bool onlyFdt)
    {
        // The drawing folder is searched before its parent; a missing or rootless path is skipped.
        foreach (var scan in new[] { drawingFolder, Path.GetDirectoryName(drawingFolder) }
                     .Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d)))
        {
            // At most 2000 folders are looked at per scanned root.
            var folders = SorFolder.Folders(scan, 5).Take(2000).ToList();
            // FDT-named folders are all tried before any OTDR folder, and a folder with no PDFs is
            // passed over for the next match.
            foreach (var d in folders.Where(d => SorFolder.FdtOf(Path.GetFileName(d)) == fdt))
                if (Pick(d) is { } f) return f;
            if (!onlyFdt) continue;
            foreach (var d in folders.Where(d => d.IndexOf("OTDR", StringComparison.OrdinalIgnoreCase) >= 0))
                if (Pick(d) is { } f) return f;
        }
        return null;
    }

    internal static string? Pick(string d)
        => ListOrEmpty(() => Directory.GetFiles(d, "*.pdf")).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
}
