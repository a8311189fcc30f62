using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalteRo.Core.Summary;

/// <summary>
/// The lines of an MTEXT's contents, split at the "\P" code or a line break. Each line's leading
/// format codes and closing braces stay where they were when its text is read or replaced.
/// </summary>
public static class MtextLines
{
    /// <summary>
    /// The capture group makes Split keep each separator, so text lines sit at even indexes and
    /// separators at odd ones.
    /// </summary>
    private static readonly Regex Separator = new(@"(\\P|\r?\n)");
    /// <summary>
    /// pre takes leading braces and codes like \W0.8; as a unit, post takes trailing closing
    /// braces, and text is what lies between.
    /// </summary>
    private static readonly Regex Line = new(@"^(?<pre>(?:\{|\}|\\[A-Za-z][^;\\]*;)*)(?<text>.*?)(?<post>\}*)$", RegexOptions.Singleline);

    /// <summary>The written text of every line - leading codes stripped.</summary>
    public static List<string> Read(string contents)
    {
        var lines = new List<string>();
        var parts = Separator.Split(contents);
        // Steps by two to skip the separators Split kept.
        for (var i = 0; i < parts.Length; i += 2)
        {
            lines.Add(Line.Match(parts[i]).Groups["text"].Value);
        }

        return lines;
    }

    /// <summary>The contents with the written text of each line replaced; codes and order are kept.</summary>
    public static string Replace(string contents, params string[] lines)
    {
        var parts = Separator.Split(contents);
        for (var i = 0; i < parts.Length; i += 2)
        {
            var line = i / 2;
            // A missing or null entry leaves that line exactly as it was; extra entries beyond the
            // line count are ignored.
            if (line >= lines.Length || lines[line] is null)
            {
                continue;
            }

            var m = Line.Match(parts[i]);
            // New text is escaped so a typed backslash or brace is not read as a format code.
            parts[i] = m.Groups["pre"].Value + Escape(lines[line]) + m.Groups["post"].Value;
        }

        return string.Concat(parts);
    }

    private static readonly Regex WidthCode = new(@"\\W([0-9.]+);");

    /// <summary>The character width of a line - 1 when it has no width code.</summary>
    public static double WidthOf(string contents, int line)
    {
        var parts = Separator.Split(contents);
        // A line index past the end reads as width 1, not an error.
        if (line * 2 >= parts.Length)
        {
            return 1;
        }

        var m = WidthCode.Match(Line.Match(parts[line * 2]).Groups["pre"].Value);
        return m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width) ? width : 1;
    }

    /// <summary>Whether a line already carries its own width code.</summary>
    public static bool HasWidth(string contents, int line)
    {
        var parts = Separator.Split(contents);
        return line * 2 < parts.Length && WidthCode.IsMatch(Line.Match(parts[line * 2]).Groups["pre"].Value);
    }

    /// <summary>
    /// The contents with a line's character width set to factor - its own width code replaced, or one
    /// added after its leading codes.
    /// </summary>
    public static string SetWidth(string contents, int line, double factor)
    {
        var parts = Separator.Split(contents);
        if (line * 2 >= parts.Length)
        {
            return contents;
        }

        var m = Line.Match(parts[line * 2]);
        // Invariant culture keeps a dot decimal; at most four decimals, so 0.75 gives \W0.75;.
        var code = "\\W" + factor.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ";";
        var pre = m.Groups["pre"].Value;
        // Only the first width code is replaced; "$" is doubled because the replacement string
        // treats it as a group reference.
        pre = WidthCode.IsMatch(pre) ? WidthCode.Replace(pre, code.Replace("$", "$$"), 1) : pre + code;
        parts[line * 2] = pre + m.Groups["text"].Value + m.Groups["post"].Value;
        return string.Concat(parts);
    }

    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
}
