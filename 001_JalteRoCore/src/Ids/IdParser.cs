using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteRo.Core.Ids;

public readonly record struct FatIdParts(string Prefix, string Line, string Sequence);

/// <summary>
/// Разбор идентификаторов оборудования.
/// </summary>
public static class IdParser
{
    /// <summary>GetFdtNumberFromId: после первого дефиса до первой точки, пусто → 1.</summary>
    public static int ParseFdtNumber(string id, IdScheme scheme)
    {
        if (string.IsNullOrEmpty(id)) return 1;
        if (scheme == IdScheme.Mti)
        {
            var p = MtiSplit(id);
            // A D number of zero or less falls back to 1.
            if (p.Count >= 3 && MtiSegNum(p[2], 'D') is int n and > 0)
                return n;
            return 1;
        }
        int dash = id.IndexOf('-');
        // Examples: "VRZ-018.1" gives 18, "VRZ-x" gives 0 through Atoi, and "VRZ-.1" gives 1.
        if (dash < 0) return 1; // no dash at all → default
        string after = id.Substring(dash + 1);
        int dot = after.IndexOf('.');
        if (dot >= 0) after = after.Substring(0, dot);
        if (after.Length <= 0) return 1; // empty after dash → 1
        return Atoi(after); // atoi takes leading digits including "001" → 1
    }

    /// <summary>
    /// GetIdParts: до последней точки → prefix; «A12» → line «A», sequence «12».
    /// Id без точки → whole id как prefix, пустые line/sequence.
    /// </summary>
    public static FatIdParts ParseFatId(string fatId, IdScheme scheme)
    {
        if (string.IsNullOrEmpty(fatId)) return new FatIdParts("", "", "");
        if (scheme == IdScheme.Mti)
        {
            var p = MtiSplit(fatId);
            // This needs exactly five segments: prefix-X-Dnn-Snn-Ann. Line numbers outside 1–26
            // make the whole id an unparsed prefix.
            if (p.Count == 5 && MtiSegNum(p[3], 'S') is int sn &&
                MtiLineLetter(sn) is string letter &&
                MtiSegNum(p[4], 'A') is not null)
                return new FatIdParts(string.Join("-", p.Take(3)), letter, p[4].Substring(1));
            return new FatIdParts(fatId, "", "");
        }
        int dot = fatId.LastIndexOf('.');
        if (dot < 0) return new FatIdParts(fatId, "", "");
        string tail = fatId.Substring(dot + 1);
        return new FatIdParts(
            fatId.Substring(0, dot),
            tail.Length > 0 ? tail.Substring(0, 1) : "",
            tail.Length > 1 ? tail.Substring(1) : "");
    }

    /// <summary>Префикс ТО из Id опоры: между первой и последней точкой.</summary>
    public static string ParsePoleFdtPrefix(string pole, IdScheme scheme)
    {
        if (string.IsNullOrEmpty(pole)) return "";
        // In the MTI scheme the prefix is the first three segments after the organisation is
        // removed, whatever they contain.
        if (scheme == IdScheme.Mti) return string.Join("-", MtiSplit(pole).Take(3));
        int first = pole.IndexOf('.');
        int last = pole.LastIndexOf('.');
        if (first >= 0 && last != first)
            return pole.Substring(first + 1, last - first - 1);
        return first >= 0 ? pole.Substring(0, first) : pole;
    }

    /// <summary>
    /// Хвост опоры: МТИ (-D021-S1-U019) или «001»/«P018» (с префиксом P
    /// без учёта регистра).
    /// </summary>
    public static int ParsePoleSequence(string pole, IdScheme scheme)
    {
        if (string.IsNullOrEmpty(pole)) return 0;
        if (scheme == IdScheme.Mti)
        {
            if (GetMtiPoleKind(pole) == MtiPoleKind.None) return 0;
            var p = MtiSplit(pole);
            string seg = p[p.Count - 1];
            return Atoi(seg.Length > 0 && char.IsLetter(seg[0]) ? seg.Substring(1) : seg);
        }
        int last = pole.LastIndexOf('.');
        if (last < 0) return 0;
        string tail = pole.Substring(last + 1);
        // Only one leading 'P' is removed: "P018" gives 18.
        if (tail.StartsWith("P", StringComparison.OrdinalIgnoreCase)) tail = tail.Substring(1);
        return Atoi(tail);
    }

    /// <summary>ClassifyExistingPoleId, регистронезависимо; для мусора — null.</summary>
    public static string? ClassifyExistingPole(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        string upper = text.ToUpperInvariant();
        if (upper.StartsWith("EXT.MR", StringComparison.Ordinal)) return "EMR";
        if (upper.StartsWith("EXT.LN", StringComparison.Ordinal) ||
            upper.StartsWith("EXT.P", StringComparison.Ordinal)) return "PARTNER";
        return null;
    }

    /// <summary>FDT-префикс без хвоста: VRZ.001.018 → VRZ.001; без точки — как есть.</summary>
    public static string ExtractFdtPrefix(string fdtId)
    {
        if (string.IsNullOrEmpty(fdtId)) return "";
        int last = fdtId.LastIndexOf('.');
        return last >= 0 ? fdtId.Substring(0, last) : fdtId;
    }

    public static string StripFdtSuffix(string prefix)
    {
        if (string.IsNullOrEmpty(prefix)) return "";
        int dash = prefix.LastIndexOf('-');
        if (dash < 0) return prefix;
        string digits = prefix.Substring(dash + 1);
        if (digits.Length <= 0) return prefix;
        // The suffix is removed only when everything after the last dash is ASCII digits: "VRZ-01"
        // gives "VRZ", while "VRZ-1a" stays as it is.
        foreach (char c in digits) if (!Polyfills.Polyfill.IsAsciiDigit(c)) return prefix;
        return prefix.Substring(0, dash);
    }

    /// <summary>
    /// Код кластера: последний сегмент префикса ТО без числового суффикса после
    /// дефиса; если он пуст — сам id.
    /// </summary>
    public static string ClusterCode(string? fdtId)
    {
        string p = StripFdtSuffix(ExtractFdtPrefix(fdtId?.Trim() ?? ""));
        int d = p.LastIndexOf('.');
        string tail = d >= 0 ? p.Substring(d + 1) : p;
        // Example: "A.VRZ-01.018" gives prefix "A.VRZ-01", which becomes "A.VRZ", and the result
        // is "VRZ".
        return tail.Length > 0 ? tail : fdtId?.Trim() ?? "";
    }

    /// <summary>«MTI XYZ»/«MTI.XYZ» → «XYZ» (снять префикс организации).</summary>
    public static string MtiStripOrg(string id)
    {
        string s = id.Trim(' ');
        return s.StartsWith("MTI ", StringComparison.OrdinalIgnoreCase) ||
               s.StartsWith("MTI.", StringComparison.OrdinalIgnoreCase)
            ? s.Substring(4).TrimStart(' ') : s;
    }

    /// <summary>MTI-id: снять префикс организации, разделить по «-».</summary>
    public static List<string> MtiSplit(string id) => MtiStripOrg(id).Split('-').ToList();

    /// <summary>Сегмент «D021»/«S1» при верной букве → номер; иначе null.</summary>
    public static int? MtiSegNum(string? seg, char letter)
    {
        // A lone letter such as "D" has no digits and gives null.
        if (seg is null || seg.Length < 2 || char.ToUpperInvariant(seg[0]) != letter) return null;
        string digits = seg.Substring(1);
        foreach (char c in digits) if (!Polyfills.Polyfill.IsAsciiDigit(c)) return null;
        return Atoi(digits);
    }

    /// <summary>МТИ-ключ ТО: без точек, не менее 3 сегментов, третий — D-номер.</summary>
    public static bool IsMtiFdtId(string? id)
    {
        // A dot anywhere excludes the MTI scheme, so std-style ids never qualify.
        if (string.IsNullOrEmpty(id) || Polyfills.Polyfill.Contains(id, '.')) return false;
        var p = MtiSplit(id);
        return p.Count >= 3 && MtiSegNum(p[2], 'D') is not null;
    }

    /// <summary>
    /// МТИ-опора: 5 сегментов с D- и S-номером — Distribution;
    /// 4 сегмента с F-номером — Feeder; иначе None.
    /// </summary>
    public static MtiPoleKind GetMtiPoleKind(string? pole)
    {
        if (string.IsNullOrEmpty(pole)) return MtiPoleKind.None;
        var p = MtiSplit(pole);
        if (p.Count == 5 && MtiSegNum(p[2], 'D') is not null && MtiSegNum(p[3], 'S') is not null)
            return MtiPoleKind.Distribution;
        if (p.Count == 4 && MtiSegNum(p[2], 'F') is not null) return MtiPoleKind.Feeder;
        return MtiPoleKind.None;
    }

    public static string? MtiLineLetter(int? sNum) =>
        sNum is >= 1 and <= 26 ? ((char)('A' + (int)sNum - 1)).ToString() : null;

    /// <summary>Буквенная линия МТИ-опоры: S-номер четвёртого сегмента → A…Z.</summary>
    public static string? MtiPoleLine(string pole)
    {
        var p = MtiSplit(pole);
        return p.Count < 4 ? null : MtiLineLetter(MtiSegNum(p[3], 'S'));
    }

    /// <summary>
    /// Схема по списку id ТО: ≥50% валидны по МТИ-правилу → Mti.
    /// </summary>
    public static IdScheme DetectScheme(IEnumerable<string> fdtIds)
    {
        int n = 0, m = 0;
        foreach (string id in fdtIds)
        {
            n++;
            // EXT ids are judged by their host id. A tie counts as MTI, and an empty list gives
            // Std.
            if (IsMtiFdtId(ExtFdt.HostId(id))) m++;
        }
        return m > 0 && 2 * m >= n ? IdScheme.Mti : IdScheme.Std;
    }

    /// <summary>
    /// atoi по C: пропуск пробелов, необязательный знак '-'/'+',
    /// цифры до первого нецифрового символа; ноль цифр — 0;
    /// переполнение — насыщение int (long-аккумулятор).
    /// </summary>
    public static int Atoi(string s)
    {
        int i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        int sign = 1;
        if (i < s.Length && (s[i] == '-' || s[i] == '+'))
        {
            if (s[i] == '-') sign = -1;
            i++;
        }
        long value = 0;
        // Accumulation stops once the value reaches int.MaxValue, so the long cannot overflow. The
        // result is clamped, and "-" gives -int.MaxValue, not int.MinValue.
        while (i < s.Length && Polyfills.Polyfill.IsAsciiDigit(s[i]) && value < int.MaxValue)
        {
            value = value * 10 + (s[i] - '0');
            i++;
        }
        return (int)Math.Min(value, int.MaxValue) * sign;
    }
}
