/*
 * Holds a site's area, OLT, POP, city, cluster and pre-ABD fields and converts them to and from a
 * string property map under fixed keys. ToProperties writes trimmed values and YES or NO for the
 * flag, and FromProperties reads them back. The static helpers derive the pre-ABD flag from a file
 * name and pick the most frequent OLT ID across blocks, grouped case-insensitively, with the
 * first-seen spelling kept and the earliest group winning ties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalteRo.Core.Summary;

/// <summary>
/// Area / OLT / POP fields of a site.
/// </summary>
public sealed class SiteInfo
{
    // Property keys
    public static class Names
    {
        public const string Area = "ZALMEREL_AREA";
        public const string OltName = "ZALMEREL_OLT_NAME";
        public const string OltId = "ZALMEREL_OLT_ID";
        public const string PopCode = "ZALMEREL_POP";
        public const string City = "ZALMEREL_CITY";
        public const string Cluster = "ZALMEREL_CLUSTER";
        public const string PreAbd = "ZALMEREL_PRE_ABD";
        /// <summary>
        /// FromProperties checks this set to decide whether any site data is present.
        /// </summary>
        public static readonly string[] All = { Area, OltName, OltId, PopCode, City, Cluster, PreAbd };
    }

    public string Area { get; set; } = "";
    public string OltName { get; set; } = "";
    public string OltId { get; set; } = "";
    public string PopCode { get; set; } = "";
    public string City { get; set; } = "";
    public string Cluster { get; set; } = "";
    public bool PreAbd { get; set; }

    /// <summary>
    /// A shallow copy; every field is a string or a bool, so the copy shares nothing that can be
    /// changed.
    /// </summary>
    public SiteInfo Clone() => (SiteInfo)MemberwiseClone();

    /// <summary>
    /// Only Area decides this; the other fields may still be blank.
    /// </summary>
    public bool IsSet => Area.Trim().Length > 0;

    public Dictionary<string, string> ToProperties() => new()
    {
        [Names.Area] = Area.Trim(),
        [Names.OltName] = OltName.Trim(),
        [Names.OltId] = OltId.Trim(),
        [Names.PopCode] = PopCode.Trim(),
        [Names.City] = City.Trim(),
        [Names.Cluster] = Cluster.Trim(),
        [Names.PreAbd] = PreAbd ? "YES" : "NO"
    };

    public static SiteInfo? FromProperties(IReadOnlyDictionary<string, string> props)
    {
        // Returns null only when none of the keys exist; if at least one is present, each missing
        // key becomes an empty string.
        if (!Names.All.Any(props.ContainsKey)) return null;
        string Get(string k) => props.TryGetValue(k, out var v) ? v.Trim() : "";
        return new SiteInfo
        {
            Area = Get(Names.Area),
            OltName = Get(Names.OltName),
            OltId = Get(Names.OltId),
            PopCode = Get(Names.PopCode),
            City = Get(Names.City),
            Cluster = Get(Names.Cluster),
            PreAbd = Get(Names.PreAbd).Equals("YES", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>True when the file name starts with "PRE ABD".</summary>
    public static bool PreAbdFromFileName(string fileName) =>
        Path.GetFileName(fileName).TrimStart().StartsWith("PRE ABD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pre-ABD site-id rule: the most common non-blank OLT ID among the blocks.
    /// </summary>
    public static string CommonOltId(IEnumerable<string?> blockOltIds) =>
        blockOltIds.Select(v => v?.Trim() ?? "")
            .Where(v => v.Length > 0)
            .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault() ?? "";
}
