using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JalteRo.Core;

namespace JalteRo.Core.Annotation;

/// <summary>One event of a <c>.sor</c> trace: its distance along the fibre and its
/// type code. An event whose type has <c>E</c> as its second character closes the
/// fibre.</summary>
public sealed record SorEvent(double Distance, string Type)
{
    public bool IsEnd => Type.Length > 1 && char.ToUpperInvariant(Type[1]) == 'E';
}

/// <summary>A single-trace OTDR <c>.sor</c> file, v1 or v2 (with the <c>Map</c> header).
/// Enough of Bellcore/Telcordia GR-196 to answer the fibre length and the event
/// table; a file whose blocks cannot be read is refused rather than guessed at.</summary>
public sealed class SorTrace
{
    private const double LightSpeed = 2.99792458e8;

    public double Wavelength { get; private set; }

    /// <summary>Group refractive index as the trace was taken, which turns the event
    /// table's time into a distance.</summary>
    public double GroupIndex { get; private set; }

    public double FiberLength
    {
        get
        {
            // The first event marked as an end gives the length; without one, the last event does,
            // and an empty table gives 0.
            var end = Events.FirstOrDefault(e => e.IsEnd);
            if (end is not null) return end.Distance;
            return Events.Count > 0 ? Events[^1].Distance : 0;
        }
    }

    public IReadOnlyList<SorEvent> Events { get; private set; } = [];

    public static SorTrace Read(string path) => Parse(File.ReadAllBytes(path));

    public static SorTrace Parse(byte[] b)
    {
        try
        {
            var r = new Reader(b);
            var v2 = b.Length > 4 && b[0] == 'M' && b[1] == 'a' && b[2] == 'p' && b[3] == 0;
            if (v2) r.Pos = 4;
            // The block count includes the map itself, so only blocks - 1 entries follow. The
            // map's own length is where the first listed block starts.
            r.U16(); var mapLength = r.I32(); var blocks = r.I16();
            var starts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var at = mapLength;
            for (var i = 0; i < blocks - 1; i++)
            {
                // Each block starts where the previous one ended; offsets come only from the
                // summed lengths, never from searching for names.
                var name = r.Str(); r.U16(); var length = r.I32(); starts[name] = at; at += length;
            }
            if (!starts.TryGetValue("FxdParams", out var fxd) || !starts.TryGetValue("KeyEvents", out var keys))
                throw new InvalidDataException("no FxdParams / KeyEvents block");

            var t = new SorTrace();
            r.Pos = fxd;
            if (v2) r.Str();
            // The wavelength is stored in tenths of a nanometre, so 13100 reads as 1310.0.
            r.U32(); r.Pos += 2; t.Wavelength = r.U16() / 10.0; r.I32();
            if (v2) r.I32();
            // Each version entry is skipped as a fixed 10 bytes; the group index follows them.
            var versions = r.U16(); r.Pos += versions * 10;
            // The index is stored times 100000, so 146800 reads as 1.468. Anything outside 1 to 2
            // means the offsets above went astray.
            t.GroupIndex = r.I32() / 100000.0;
            if (t.GroupIndex is < 1 or > 2) throw new InvalidDataException($"group index {t.GroupIndex}");

            r.Pos = keys;
            if (v2) r.Str();
            var n = r.U16();
            var events = new List<SorEvent>();
            for (var i = 0; i < n; i++)
            {
                r.U16();
                var timeOfTravel = r.I32();
                r.Pos += 8;
                var type = System.Text.Encoding.ASCII.GetString(b, r.Pos, 8); r.Pos += 8;
                if (v2) r.Pos += 20;
                r.Str();
                // The event's time field is in units of 100 ps; time times c over the group index
                // gives metres. For example 100000 units at index 1.5 is 10 µs, about 1998.6 m.
                events.Add(new SorEvent(timeOfTravel * 1e-10 * LightSpeed / t.GroupIndex, type));
            }
            t.Events = events;
            return t;
        }
        catch (Exception x) when (x is ArgumentException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("not a readable .sor file", x);
        }
    }

    private sealed class Reader
    {
        private readonly byte[] _b;
        public int Pos;

        public Reader(byte[] b) => _b = b;

        private void Need(int n)
        {
            // A failed check throws IndexOutOfRangeException so a short or truncated file ends in
            // the catch inside Parse.
            if (Pos < 0 || Pos + n > _b.Length) throw new IndexOutOfRangeException();
        }

        public int U16() { Need(2); var v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
        public int I16() { Need(2); var v = BitConverter.ToInt16(_b, Pos); Pos += 2; return v; }
        public int I32() { Need(4); var v = BitConverter.ToInt32(_b, Pos); Pos += 4; return v; }
        public uint U32() { Need(4); var v = BitConverter.ToUInt32(_b, Pos); Pos += 4; return v; }

        public string Str()
        {
            // A string runs to the next zero byte; with no zero byte left the read fails instead
            // of running to the end.
            var nul = Array.IndexOf(_b, (byte)0, Pos);
            if (nul < 0) throw new IndexOutOfRangeException();
            var s = System.Text.Encoding.ASCII.GetString(_b, Pos, nul - Pos);
            Pos = nul + 1;
            return s;
        }
    }
}

/// <summary>Per-fibre records from a folder of <c>.sor</c> traces, keyed by the FAT
/// each trace's file name names.</summary>
public static class SorFolder
{
    /// <summary>A measurement folder holds a few hundred traces; a guess that walks tens of
    /// thousands of folders is never going to land on one and would stall the read.</summary>
    internal const int MaxFolders = 2000;

    // A fibre is `FAT`, a letter and its number, with any separators between them
    // ('FAT A.28', 'FATB_14'). Leading zeros are dropped, and a number is never cut
    // short of a following digit.
    private static readonly Regex FatInName = new(@"FAT[\s_\-.]*([A-Z])[\s_\-.]*0*(\d{1,3})(?!\d)", RegexOptions.IgnoreCase);

    public static string FatKey(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        // A name holding 'LINE' is first read the way the measurement sheets read it.
        if (Regex.IsMatch(stem, "LINE", RegexOptions.IgnoreCase) && AbdMeasurements.FatKey(stem) is { } fromPiece)
            return fromPiece;
        var m = FatInName.Match(stem);
        // The letter is upper-cased and the number padded to two digits, so 'fat a.7' gives 'A07'
        // and 'FAT B 014' gives 'B14'.
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture).ToString("00") : null;
    }

    /// <summary>12 from 'FDT012'; null for anything that is not.</summary>
    public static int? FdtOf(string name)
    {
        var m = FdtInName.Match(name);
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// The lookbehind keeps a word such as 'XFDT12' from counting as an FDT.
    /// </summary>
    private static readonly Regex FdtInName = new(@"(?<![A-Z])FDT[\s_\-.]*0*(\d{1,3})(?!\d)", RegexOptions.IgnoreCase);

    public static AbdMeasurements.Sheet Read(IEnumerable<string> files)
    {
        var best = new Dictionary<string, (double Wavelength, double Length)>(StringComparer.OrdinalIgnoreCase);
        var skipped = new List<string>();
        // Files are taken in name order so the same folder always picks the same trace for a tie.
        foreach (var f in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var key = FatKey(f);
            if (key is null) { skipped.Add(Path.GetFileName(f)); continue; }
            SorTrace t;
            try { t = SorTrace.Read(f); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // An unreadable trace is reported so the user learns which file to look at again.
                skipped.Add(Path.GetFileName(f));
                continue;
            }
            // A trace with no positive length is dropped without being listed as skipped.
            if (t.FiberLength <= 0) continue;
            // A 1310 nm trace (within 5 nm) ranks 0 and wins; otherwise the lowest wavelength
            // wins. A tie keeps the first file in name order.
            if (!best.TryGetValue(key, out var prev) || Rank(t.Wavelength) < Rank(prev.Wavelength))
                best[key] = (t.Wavelength, t.FiberLength);
        }

        var cells = best.ToDictionary(kv => kv.Key, kv => AbdMeasurements.Distance(kv.Value.Length.ToString("0.###", CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);
        double Rank(double wl) => Math.Abs(wl - 1310) < 5 ? 0 : wl;
        return new AbdMeasurements.Sheet(AbdMeasurements.Kind.Otdr, cells, skipped);
    }

    /// <summary>The folders <paramref name="folder"/> and its subfolders, up to
    /// <paramref name="depth"/> levels down, this one first.
    ///
    /// The walk is depth-first with subfolders in name order, so the same folders come
    /// out in the same order every time.</summary>
    internal static IEnumerable<string> Folders(string root, int depth)
    {
        yield return root;
        // A depth of 0 yields only the root; an unreadable folder yields itself with no
        // subfolders.
        if (depth == 0) yield break;
        string[] subs;
        try { subs = Directory.GetDirectories(root); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { yield break; }
        foreach (var sub in subs.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
            foreach (var d in Folders(sub, depth - 1)) yield return d;
    }

    /// <summary>The folder of traces for <paramref name="fdt"/>, looked for under the
    /// drawing's folder and then its parent: a folder named for the FDT first, then one
    /// holding a file named for it; failing both, the only folder with traces when
    /// <paramref name="onlyFdt"/> is set; otherwise <c>null</c>.</summary>
    public static string Guess(string drawingFolder, int fdt, bool onlyFdt)
    {
        foreach (var root in new[] { drawingFolder, Path.GetDirectoryName(drawingFolder) })
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            // The walk is limited to five levels and MaxFolders folders; only folders holding a
            // trace with a readable FAT count.
            var packs = Folders(root, 5).Take(MaxFolders).Where(d => FilesIn(d).Any(f => FatKey(f) is not null)).ToList();
            // The folder's own name is tried first, then the names of the files in it.
            var folder = packs.FirstOrDefault(d => FdtOf(Path.GetFileName(d)) == fdt)
                ?? packs.FirstOrDefault(d => FilesIn(d).Any(f => FdtOf(Path.GetFileName(f)) == fdt));
            if (folder is not null) return folder;
            // With a single FDT on the drawing, a lone folder of traces is taken even if nothing
            // names the FDT.
            if (onlyFdt && packs.Count == 1) return packs[0];
        }
        return null;
    }

    public static List<string> FilesIn(string folder)
    {
        // Only *.sor files count; a missing or unreadable folder gives an empty list instead of
        // throwing.
        try { return Directory.Exists(folder) ? [.. Directory.GetFiles(folder, "*.sor")] : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
