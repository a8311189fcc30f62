using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace JalteRo.Core.Annotation;

/// <summary>
/// One row of the "FAT and FDT" annotation dialog: one unit (an FDT) or one FAT under it, with its
/// distance and power. Each value remembers where it came from.
/// </summary>
public sealed class FatInfoRow : INotifyPropertyChanged
{
    private ValueFrom _distanceFrom, _powerFrom;
    private string _distance = "", _power = "";

    public FatInfoRow(bool isFdt, int fdt, string id)
    {
        IsFdt = isFdt;
        Fdt = fdt;
        Id = id.Trim();
        // FDT rows have no key, so imports and pastes matched by key never reach them.
        Key = isFdt ? null : AbdMeasurements.FatKey(Id);
    }

    public bool IsFdt { get; }
    public int Fdt { get; }
    public string Id { get; }
    public string? Key { get; }

    public string Distance
    {
        get => _distance;
        set => SetValue(ref _distance, value, true);
    }

    public string Power
    {
        get => _power;
        set => SetValue(ref _power, value, false);
    }

    public ValueFrom DistanceFrom
    {
        get => _distanceFrom;
        set
        {
            _distanceFrom = value;
            Changed(nameof(DistanceFrom));
            Changed(nameof(From));
        }
    }

    public ValueFrom PowerFrom
    {
        get => _powerFrom;
        set
        {
            _powerFrom = value;
            Changed(nameof(PowerFrom));
            Changed(nameof(From));
        }
    }

    /// <summary>Where the shown values came from, distance and power joined, duplicates dropped.</summary>
    public string From
    {
        get
        {
            // Sources not named here are shown as their upper-case enum name.
            string W(ValueFrom f) => f switch { ValueFrom.None => "", ValueFrom.Drawing => "drawing", ValueFrom.Typed => "typed", _ => f.ToString().ToUpperInvariant() };
            List<string> s = [.. new[] { W(_distanceFrom), W(_powerFrom) }.Where(s => s.Length > 0).Distinct()];
            return string.Join(" / ", s);
        }
    }

    /// <summary>
    /// Sets a value together with its source, whatever the row held before.
    /// </summary>
    public void Set(bool distance, string value, ValueFrom from)
    {
        // Fields are set directly, without SetValue, so the given source wins over the Typed mark
        // a user edit would give.
        if (distance)
        {
            _distance = Clean(value, true);
            _distanceFrom = from;
            Changed(nameof(Distance));
            Changed(nameof(DistanceFrom));
        }
        else
        {
            _power = Clean(value, false);
            _powerFrom = from;
            Changed(nameof(Power));
            Changed(nameof(PowerFrom));
        }

        Changed(nameof(From));
    }

    /// <summary>
    /// A user's edit marks the value as typed; clearing it leaves the value without a source.
    /// </summary>
    private void SetValue(ref string field, string value, bool distance)
    {
        value = Clean(value ?? "", distance);
        // An unchanged value keeps its source, so setting the same text again does not turn a
        // drawing value into a typed one.
        if (value == field) return;
        field = value;
        if (distance) _distanceFrom = value.Length == 0 ? ValueFrom.None : ValueFrom.Typed;
        else _powerFrom = value.Length == 0 ? ValueFrom.None : ValueFrom.Typed;
        Changed(distance ? nameof(Distance) : nameof(Power));
        Changed(distance ? nameof(DistanceFrom) : nameof(PowerFrom));
        Changed(nameof(From));
    }

    /// <summary>
    /// Trims the value; a distance drops a trailing "m" unit that follows a digit, so "56m" becomes "56".
    /// </summary>
    public static string Clean(string value, bool distance)
    {
        value = value.Trim();
        // The digit check keeps a value that is only "m", or ends in a letter before the m,
        // unchanged.
        if (distance && value.EndsWith("m", StringComparison.OrdinalIgnoreCase) && value.Length > 1 && char.IsDigit(value[^2]))
            value = value[..^1].Trim();
        return value;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Filling the "FAT and FDT" rows: from values found in the drawing, or from pasted spreadsheet cells.
/// </summary>
public static class FatInfoValues
{
    /// <summary>Filled = how many rows took a value; KeptTyped = keys whose typed value was kept; Unknown = names matching no row.</summary>
    public sealed record Result(int Filled, IReadOnlyList<string> KeptTyped, IReadOnlyList<string> Unknown);

    /// <summary>
    /// Values by FAT key for the FAT rows of one FDT. Only keys that occur exactly once among those rows
    /// take a value, and a typed value is kept.
    /// </summary>
    public static Result Import(IEnumerable<FatInfoRow> rows, int fdt,
        IReadOnlyDictionary<string, string> values, bool distance, ValueFrom from)
    {
        // Keys shared by two rows under this FDT are left out, so an ambiguous name fills neither;
        // their values are reported as unknown.
        var targets = rows.Where(r => !r.IsFdt && r.Fdt == fdt && r.Key is not null)
            .GroupBy(r => r.Key!, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        int filled = 0;
        var kept = new List<string>();
        var unknown = new List<string>();
        // Ordering by key makes the kept and unknown lists come out sorted.
        foreach (KeyValuePair<string, string> kv in values.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            string key = kv.Key, value = kv.Value;
            if (!targets.TryGetValue(key, out FatInfoRow? r)) { unknown.Add(key); continue; }
            // A value the user typed is never overwritten by an import; its key is reported as
            // kept instead.
            if ((distance ? r.DistanceFrom : r.PowerFrom) == ValueFrom.Typed) { kept.Add(key); continue; }
            r.Set(distance, value, from);
            filled++;
        }

        return new(filled, kept, unknown);
    }

    /// <summary>
    /// Pasted spreadsheet text: either a sheet whose first column names the FAT and whose last non-empty
    /// cell holds the value, matched by key, or a plain column pasted down from the selected row.
    /// Pasted values count as typed.
    /// </summary>
    public static Result Paste(IReadOnlyList<FatInfoRow> rows, int start, bool distance, string text)
    {
        // Line endings are normalised and blank lines dropped, so row offsets in a column paste
        // count only non-empty lines.
        List<string[]> lines = [.. text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => l.Split('\t').Select(c => c.Trim()).ToArray()).Where(c => c.Any(x => x.Length > 0))];
        int filled = 0;
        var kept = new List<string>();
        var unknown = new List<string>();
        // Sheet mode needs every line to have two or more cells and more than half of the first
        // cells to be FAT names; otherwise the first column is pasted down.
        bool sheet = lines.Count > 0 && lines.All(c => c.Length >= 2)
            && lines.Count(c => AbdMeasurements.FatKey(c[0]) is not null) * 2 > lines.Count;
        if (sheet)
        {
            // Unlike Import, matching here spans all FDTs, and a paste overwrites typed values
            // too, so the kept list is always empty.
            Dictionary<string, FatInfoRow> byKey = rows
                .Where(r => !r.IsFdt && r.Key is not null).GroupBy(r => r.Key!, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (string[] c in lines)
            {
                string? key = AbdMeasurements.FatKey(c[0]);
                // The last non-empty cell after the first is taken, so columns in between are
                // ignored.
                string? v = c.Skip(1).LastOrDefault(x => x.Length > 0);
                if (key is null || v is null || !byKey.TryGetValue(key, out FatInfoRow? r))
                { if (c[0].Length > 0) unknown.Add(c[0]); continue; }
                r.Set(distance, v, ValueFrom.Typed);
                filled++;
            }

            return new(filled, kept, unknown);
        }

        // Pasting stops at the last row; extra lines are dropped without being reported.
        for (int k = 0; k < lines.Count && start + k < rows.Count; k++)
        { rows[start + k].Set(distance, lines[k][0], ValueFrom.Typed); filled++; }

        return new(filled, kept, unknown);
    }

    /// <summary>
    /// Where each value came from, one line per row that has a source, so it survives a save and reopen.
    /// </summary>
    public static string SaveSources(IEnumerable<FatInfoRow> rows) =>
        string.Join("\n", rows.Where(r => r.DistanceFrom != ValueFrom.None || r.PowerFrom != ValueFrom.None)
            .Select(r => $"{r.Id}|{r.DistanceFrom}|{r.PowerFrom}"));

    public static void LoadSources(IEnumerable<FatInfoRow> rows, string? saved)
    {
        if (string.IsNullOrWhiteSpace(saved)) return;
        var from = new Dictionary<string, (ValueFrom D, ValueFrom P)>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in saved!.Split('\n'))
        {
            string[] c = line.Split('|');
            // Lines without exactly three fields, or with an unknown source name, are skipped.
            if (c.Length == 3 && Enum.TryParse(c[1], out ValueFrom d) && Enum.TryParse(c[2], out ValueFrom p))
                from[c[0].Trim()] = (d, p);
        }

        foreach (FatInfoRow r in rows)
            if (from.TryGetValue(r.Id, out var f))
            {
                // A source is restored only where the row holds a value, so an empty field is
                // never given a source.
                if (r.Distance.Length > 0 && f.D != ValueFrom.None) r.DistanceFrom = f.D;
                if (r.Power.Length > 0 && f.P != ValueFrom.None) r.PowerFrom = f.P;
            }
    }

    /// <summary>The block's own text: a non-empty distance in distance form, anything else trimmed.</summary>
    public static string BlockText(string value, bool distance) =>
        distance && value.Trim().Length > 0 ? AbdMeasurements.Distance(value) : value.Trim();
}
