/*
 * Gives external equipment ids of the form EXT.<host id> their own numbers and ids. NumberOf
 * returns a saved number or the next free one, OwnId writes that number into the host id, and
 * Resolve applies both to each unresolved block, keeping the trimmed original id in Written.
 * ParseNumbers and FormatNumbers turn the saved map into "id=number;…" text and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using JalteRo.Core.Export;
using JalteRo.Core.Polyfills;

namespace JalteRo.Core.Ids;

/// <summary>
/// Внешние ТО с собственной нумерацией EXT.&lt;ид-хоста&gt;.
/// </summary>
public static class ExtFdt
{
    private const string Prefix = "EXT.";

    /// <summary>
    /// Works on the trimmed id and needs at least one character after the prefix, so " ext.A "
    /// counts as external but "EXT." does not.
    /// </summary>
    public static bool IsExt(string? id) =>
        id is not null && id.Trim().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) &&
        id.Trim().Length > Prefix.Length;

    /// <summary>EXT.MTI-...-D021 → MTI-...-D021.</summary>
    public static string HostId(string id) =>
        IsExt(id) ? id.Trim().Substring(Prefix.Length).Trim() : id.Trim();

    /// <summary>Id хоста с собственным номером: MTI — в D-сегменте (не меньше двух цифр),<br/>
    /// иначе — вместо цифр после первого дефиса (с той же шириной).</summary>
    public static string OwnId(string id, int number, IdScheme scheme)
    {
        string host = HostId(id);
        string ns = number.ToString(CultureInfo.InvariantCulture);
        // The MTI rule applies only when the host passes IsMtiFdtId; any other host, even under
        // the MTI scheme, takes the dash-digits rule below.
        if (scheme == IdScheme.Mti && IdParser.IsMtiFdtId(host))
        {
            var p = IdParser.MtiSplit(host);
            // Keeps the segment letter and writes at least two digits rather than the old width:
            // D021 with 5 becomes D05, with 123 it becomes D123.
            p[2] = p[2].Substring(0, 1) + number.ToString("00", CultureInfo.InvariantCulture);
            return string.Join("-", p);
        }
        int dot = host.IndexOf('.');
        string body = dot >= 0 ? host.Substring(0, dot) : host;
        string tail = dot >= 0 ? host.Substring(dot) : "";
        int dash = body.IndexOf('-');
        if (dash < 0) return body + "-" + ns + tail;
        int i = dash + 1;
        while (i < body.Length && Polyfills.Polyfill.IsAsciiDigit(body[i])) i++;
        // Width is the count of digits right after the first dash, and PadLeft keeps it but never
        // truncates: "ABC-007.X" with 12 gives "ABC-012.X", with 1234 "ABC-1234.X"; with no dash,
        // "ABC.X" with 12 gives "ABC-12.X".
        int width = i - dash - 1;
        return body.Substring(0, dash + 1) + ns.PadLeft(width, '0') + body.Substring(i) + tail;
    }

    /// <summary>«id=номер;…» → словарь id → номер.</summary>
    public static Dictionary<string, int> ParseNumbers(string? text)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return map;
        foreach (string part in text.Split(';'))
        {
            // Splitting at the last '=' lets a key contain '='; a part with no '=' or with '='
            // first is skipped, as are empty keys and values that are not positive integers, and a
            // repeated key keeps its last value.
            int eq = part.LastIndexOf('=');
            if (eq <= 0) continue;
            string k = part.Substring(0, eq).Trim();
            if (int.TryParse(part.Substring(eq + 1).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0 &&
                k.Length > 0)
                map[k] = v;
        }
        return map;
    }

    public static string FormatNumbers(IReadOnlyDictionary<string, int> map)
    {
        var sb = new StringBuilder();
        foreach (var (k, v) in map.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(k.Trim()).Append('=').Append(v.ToString(CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Номер внешнего ТО: сохранённый (<paramref name="saved"/>), иначе — следующие
    /// за наибольшим из номеров основных ТО и сохранённых номеров EXT, по порядку
    /// ещё не пронумерованных EXT в списке.
    /// </summary>
    public static int NumberOf(string id, IEnumerable<string> allFdtIds,
        IReadOnlyDictionary<string, int> saved, IdScheme scheme)
    {
        string key = id.Trim();
        if (saved.TryGetValue(key, out int given)) return given;
        var ids = allFdtIds.Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Example with the std scheme: ids A-003, EXT.X-01 (unsaved) and EXT.Y-05 (saved as 7)
        // give max(3, 0, 7) + 1 = 8; an empty list gives 1.
        int next = ids.Where(x => !IsExt(x)).Select(x => IdParser.ParseFdtNumber(x, scheme))
                .Concat(ids.Where(IsExt).Select(x => saved.TryGetValue(x, out int v) ? v : 0)).DefaultIfEmpty(0)
                .Max() + 1;
        // Unsaved EXT ids take consecutive numbers in list order, so EXT.X-01 above gets 8 and a
        // later unsaved EXT id gets 9; an id absent from the list gets the number after all of
        // them.
        foreach (var x in ids.Where(x => IsExt(x) && !saved.ContainsKey(x)))
        {
            if (x.Equals(key, StringComparison.OrdinalIgnoreCase)) return next;
            next++;
        }
        return next;
    }

    /// <summary>Внешние ТО получают свой id с собственным номером; исходный id — в Written.</summary>
    public static List<FdtBlock> Resolve(IReadOnlyList<FdtBlock> fdts,
        IReadOnlyDictionary<string, int> saved, IdScheme scheme,
        IEnumerable<string>? allFdtIds = null)
    {
        var ids = (allFdtIds ?? fdts.Select(f => f.Id)).ToList();
        return fdts.Select(f =>
        {
            // A block whose Written is already set was resolved before and is returned as is, so
            // running Resolve again does not renumber it.
            if (!IsExt(f.Id) || f.Written is not null) return f;
            int n = NumberOf(f.Id, ids, saved, scheme);
            return f with { Id = OwnId(f.Id, n, scheme), Written = f.Id.Trim() };
        }).ToList();
    }
}
