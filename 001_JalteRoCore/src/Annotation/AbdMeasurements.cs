using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using JalteRo.Core.Polyfills;

namespace JalteRo.Core.Annotation;

// ABD measurement exports arrive as .csv or .xlsx; reads either.
public static class AbdMeasurements
{
    /// <summary>
    /// Otdr rows carry a cable length per file name; Opm rows carry a power reading per FAT.
    /// </summary>
    public enum Kind { Unknown, Otdr, Opm }

    public sealed record Sheet(
        Kind Kind,
        IReadOnlyDictionary<string, string> Values,
        IReadOnlyList<string> Skipped);

    /// <summary>
    /// Example: "LINE_B-FAT 007" reads as line B, number 7, giving key "B07".
    /// </summary>
    static readonly Regex OtdrName = new(@"LINE[\s_]*([A-Z])[\W_]*FAT[\W_]*0*(\d{1,3})", RegexOptions.IgnoreCase);

    /// <summary>
    /// Fallback for bare names such as "A-3" or "C 12": a letter then up to three digits at the
    /// very end.
    /// </summary>
    static readonly Regex TrailingNumber = new(@"([A-Z])[\s_\-.]*0*(\d{1,3})\s*$", RegexOptions.IgnoreCase);

    public static string? FatKey(string s)
    {
        s = s.Trim();
        var m = OtdrName.Match(s);
        if (!m.Success)
        {
            // A name ending in a file extension is not read by its trailing number.
            if (System.Text.RegularExpressions.Regex.IsMatch(s, @"\.[A-Za-z]{2,4}$")) return null;
            m = TrailingNumber.Match(s);
        }
        if (!m.Success) return null;
        // Numbers pad to two digits, so "A7" and "A07" share a key; three-digit numbers stay three
        // wide.
        return m.Groups[1].Value.ToUpperInvariant() + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture).ToString("00");
    }

    public static Sheet Read(string path) => Parse(Rows(path));

    public static Sheet Parse(IReadOnlyList<string[]> rows)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var skipped = new List<string>();
        for (int h = 0; h < rows.Count; h++)
        {
            var header = rows[h].Select(c => c.Trim().ToUpperInvariant()).ToList();
            // Header matching is by substring, so a column like "FILENAME" or "FAT ID" qualifies.
            var lenCol = header.FindIndex(c => c.Contains("LENGTH") || c.Contains("DISTANCE"));
            var fileCol = header.FindIndex(c => c.Contains("FILE") || c.Contains("NAME"));
            var powCol = header.FindIndex(c => c.Contains("PORT") || c.Contains("VALUE") || c.Contains("LOSS") || c.Contains("POWER"));
            var fatCol = header.FindIndex(c => c.Contains("FAT"));
            // The first header row decides how every row after it is read.
            // OTDR wins when a header fits both kinds.
            var kind = lenCol >= 0 && fileCol >= 0 ? Kind.Otdr
                : powCol >= 0 && fatCol >= 0 ? Kind.Opm : Kind.Unknown;
            if (kind == Kind.Unknown) continue;
            var nameCol = kind == Kind.Otdr ? fileCol : fatCol;
            var valueCol = kind == Kind.Otdr ? lenCol : powCol;
            foreach (var row in rows.Skip(h + 1))
            {
                string Cell(int i) => i < row.Length ? row[i].Trim() : "";
                // Fully blank rows are ignored silently; a row with only one of name or value goes
                // to the skipped list.
                if (Cell(nameCol).Length == 0 && Cell(valueCol).Length == 0) continue;
                var key = FatKey(Cell(nameCol));
                if (key == null || Cell(valueCol).Length == 0)
                    skipped.Add(Cell(nameCol));
                else values[key] = kind == Kind.Otdr ? Distance(Cell(valueCol)) : Cell(valueCol);
            }
            return new(kind, values, skipped);
        }
        return new(Kind.Unknown, values, skipped);
    }

    /// <summary>Metres with the unit printed, as the ABD prints them: "1051m".</summary>
    public static string Distance(string s)
    {
        s = s.Trim();
        // Example: "1050.6" becomes "1051m"; text that is not a plain invariant number is returned
        // trimmed as it came.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? Math.Round(d).ToString(CultureInfo.InvariantCulture) + "m" : s;
    }

    /// <summary>
    /// The first sheet of an .xlsx, as rows of cell text; .csv lines otherwise. No package
    /// opened or added: just the zip parts an export actually carries.
    /// </summary>
    public static List<string[]> Rows(string path)
    {
        if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            return File.ReadAllLines(path)
                .Select(l => l.Split(l.Contains(';') && !l.Contains(',') ? ';' : ',')
                    .Select(c => c.Trim().Trim('"')).ToArray()).ToList();
        // Shared read: the export may still be held open for writing elsewhere.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var shared = new List<string>();
        if (zip.GetEntry("xl/sharedStrings.xml") is { } ss)
        {
            using var s = ss.Open();
            shared.AddRange(XDocument.Load(s).Root!.Elements(ns + "si")
                .Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))));
        }
        var sheet = zip.Entries
            .Where(e => Regex.IsMatch(e.FullName, @"^xl/worksheets/sheet\d+\.xml$", RegexOptions.IgnoreCase))
            .OrderBy(e => int.Parse(Regex.Match(e.FullName, @"\d+").Value, CultureInfo.InvariantCulture))
            .FirstOrDefault();
        var result = new List<string[]>();
        if (sheet == null) return result;
        using var stream2 = sheet.Open();
        foreach (var r in XDocument.Load(stream2).Descendants(ns + "row"))
        {
            var cells = new SortedDictionary<int, string>();
            int next = 0;
            foreach (var c in r.Elements(ns + "c"))
            {
                // Empty cells are omitted entirely: position comes out of the reference, or
                // out of arrival order when the reference is missing.
                int i = c.Attribute("r") is { } a ? Column((string)a) : next;
                next = i + 1;
                var value = (string?)c.Element(ns + "v") ?? "";
                cells[i] = (string?)c.Attribute("t") switch
                {
                    "s" when int.TryParse(value, out var si) && si < shared.Count => shared[si],
                    "inlineStr" => string.Concat(c.Descendants(ns + "t").Select(t => t.Value)),
                    _ => value,
                };
            }
            // Gaps between referenced cells are filled with empty strings so column positions line
            // up with the header.
            var array = new string[cells.Count == 0 ? 0 : cells.Keys.Max() + 1];
            for (int i = 0; i < array.Length; i++) array[i] = cells.TryGetValue(i, out var v) ? v : "";
            result.Add(array);
        }
        return result;
    }

    static int Column(string cellRef)
    {
        int n = 0;
        // Example: "AB12" gives 1×26+2 = 28, returned as zero-based column 27.
        foreach (char ch in cellRef.TakeWhile(char.IsLetter))
            n = n * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return n - 1;
    }
}
