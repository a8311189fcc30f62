using System.Text.RegularExpressions;

namespace JalteRo.Core.Ids;

/// <summary>Имена и линии ФАТ: MTI (MTI-…-D021-S1-A01) и std (ВЛ.0.6кВ ф.1).</summary>
public static class FatNames
{
    private static readonly Regex MtiFat = new(
        @"^(?<fdt>.+-D\d+)-S(?<line>\d+)-A(?<seq>\d+)$", RegexOptions.IgnoreCase);
    private static readonly Regex MtiFdtNum = new(@"-D(\d+)$", RegexOptions.IgnoreCase);

    /// <summary>ВЛ.0.6кВ ф.2 → «2»; MTI-…-D021-S1-A03 → «S1-A03»; иначе null.</summary>
    public static string? ShortName(string fatId)
    {
        var m = MtiFat.Match(fatId);
        // The rest after "<fdt>-" is returned, for example "S1-A03".
        if (m.Success) return fatId.Substring(m.Groups["fdt"].Length + 1); // «S1-A03»
        int dot = fatId.LastIndexOf('.');
        // In the std scheme this is the text after the last dot; it may be empty.
        return dot < 0 ? null : fatId.Substring(dot + 1);
    }

    /// <summary>Префикс ТО: у ФАТ — до последней точки; у MTI — до -S.</summary>
    public static string FdtPrefix(string fatId)
    {
        var m = MtiFat.Match(fatId);
        if (m.Success) return m.Groups["fdt"].Value;
        int dot = fatId.LastIndexOf('.');
        return dot < 0 ? fatId : fatId.Substring(0, dot);
    }

    /// <summary>
    /// Линия ФАТ: MTI — по номеру сегмента S (S2→B, вне 1–26 — «?»); иначе —
    /// первый символ после последней точки в верхнем регистре, пустой хвост — «?».
    /// </summary>
    public static string LineLetter(string fatId)
    {
        var m = MtiFat.Match(fatId);
        if (m.Success)
        {
            // The line number may overflow int.Parse on very long digit runs.
            int line = int.Parse(m.Groups["line"].Value);
            return line is >= 1 and <= 26 ? ((char)('A' + line - 1)).ToString() : "?";
        }
        var parts = fatId.Split('.');
        string last = parts[parts.Length - 1];
        return last.Length > 0 ? last.Substring(0, 1).ToUpperInvariant() : "?";
    }

    public static bool IsMtiFat(string fatId) => MtiFat.IsMatch(fatId);

    /// <summary>EXT.MTI-РНЧ-VOR.001.033-D021 → «21» (собственный номер МТИ-ТО).</summary>
    public static string? MtiFdtNumber(string name)
    {
        var m = MtiFdtNum.Match(name);
        // Leading zeros are dropped: D021 gives "21".
        return m.Success ? int.Parse(m.Groups[1].Value).ToString() : null;
    }
}
