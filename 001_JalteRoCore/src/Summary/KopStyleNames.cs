using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalteRo.Core.Summary;

/// <summary>
/// Tile style names. A style is stored as a block named KOP {NAME}; BLANK and EXAMPLE are the
/// built-in styles.
/// </summary>
public static class KopStyleNames
{
    public const string Prefix = "KOP ";
    public const string Blank = "BLANK";
    public const string Example = "EXAMPLE";
    public const string Unnamed = "_NEW_";

    /// <summary>
    /// The allowed characters of a style name; a name is at most 40 characters.
    /// </summary>
    private static readonly Regex Allowed = new("^[A-Z0-9][A-Z0-9 _\\-.()&]*$");

    /// <summary>Trimmed, runs of white space made one space, upper-cased.</summary>
    public static string Clean(string name) => Regex.Replace(name.Trim(), @"\s+", " ").ToUpperInvariant();

    /// <summary>Why a typed name is not a usable style name, or null when it is one.</summary>
    public static string? Problem(string name)
    {
        // Checks run on the cleaned name, so case and extra spaces never make a name fail.
        var n = Clean(name);
        if (n.Length == 0)
        {
            return "Type a name.";
        }

        // The 40-character cap applies after cleaning, matching what is saved.
        if (n.Length > 40)
        {
            return "At most 40 characters.";
        }

        return Allowed.IsMatch(n) ? null : "Use letters, digits, spaces and - _ . ( ) & only.";
    }

    /// <summary>
    /// Why a typed name cannot be used for an editor's style, with the styles it must also differ
    /// from. The style's own name (self) may be kept.
    /// </summary>
    public static string? Problem(string name, IEnumerable<string> taken, string? self = null)
    {
        if (Problem(name) is { } problem)
        {
            return problem;
        }

        var clean = Clean(name);
        // Renaming a style to its own name, in any case or spacing, is allowed.
        if (self != null && Clean(self) == clean)
        {
            return null;
        }

        // Taken names are cleaned too, so "kop a" and "KOP  A" collide.
        return taken.Any(t => Clean(t) == clean) ? "This name is already used - type another one." : null;
    }

    /// <summary>The block that stores a style named as typed, cleaned the same way it is saved.</summary>
    public static string BlockName(string style) => Prefix + Clean(style);

    /// <summary>The style named by a block's name - everything after the prefix.</summary>
    public static string StyleOf(string blockName) =>
        blockName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ? blockName.Substring(Prefix.Length).Trim() : blockName.Trim();

    public static bool IsBlank(string style) => Clean(style) == Blank;

    /// <summary>
    /// The built-in check ignores case and spacing, like every other name comparison here.
    /// </summary>
    public static bool IsBuiltIn(string style) => Clean(style) is Blank or Example;

    /// <summary>A name not used by any of the given ones, as an unnamed copy is saved.</summary>
    public static string CopyName(string name, IEnumerable<string> taken)
    {
        var used = new HashSet<string>(taken.Select(Clean));
        // Strips an existing "(COPY)" or "(COPY n)" so copying a copy gives "X (COPY 2)", not "X
        // (COPY) (COPY)".
        var root = Regex.Replace(Clean(name), @"\s*\(COPY( \d+)?\)$", "");
        for (var n = 1;; n++)
        {
            var suffix = n == 1 ? " (COPY)" : $" (COPY {n})";
            // The root is cut to keep the candidate within 40 characters; the suffix always stays
            // whole.
            var candidate = (root.Length + suffix.Length > 40 ? root.Substring(0, 40 - suffix.Length).TrimEnd() : root) + suffix;
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }
    }
}
