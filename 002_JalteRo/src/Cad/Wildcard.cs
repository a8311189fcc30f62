using System.Text.RegularExpressions;

namespace JalteRo.Cad;

/// <summary>Name patterns of the profile: * and ? wildcards, comma-separated alternatives, case-insensitive.</summary>
public static class Wildcard
{
    public static bool IsMatch(string value, string patterns) =>
        patterns.Split(',').Select(p => p.Trim()).Any(p => p.Length > 0 && Regex.IsMatch(value,
            "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline));
}
