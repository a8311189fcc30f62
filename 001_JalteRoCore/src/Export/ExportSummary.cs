using JalteRo.Core.Ids;

namespace JalteRo.Core.Export;

/// <summary>
/// What an assembler found in the drawing: counts, warnings and the per-FDT rows the export
/// window shows.
/// </summary>
public sealed class ExportSummary
{
    public ExportMode Mode { get; set; }
    public IdScheme Scheme { get; set; }
    public string DrawingName { get; set; } = "";
    public bool IsPreAbd { get; set; }
    public string DrawingFolder { get; set; } = "";
    public string CoordinateSystem { get; set; } = "";
    public Dictionary<string, int> Counts { get; } = new();
    public List<ExportWarning> Warnings { get; } = new();
    public Dictionary<string, int> FdtFatCounts { get; } = new();
    public Dictionary<string, string> FdtIds { get; } = new();
    public List<string> FdtDisplayKeys { get; } = new();
    public List<CableLine> CableLines { get; } = new();
    public List<KeyValuePair<string, int>> FatHpCounts { get; } = new();
    /// <summary>Slack handle -> its default name.</summary>
    public Dictionary<string, string> SlackDefaultNames { get; } = new();
    public List<string> ExistingSlackNames { get; } = new();
    public List<string> ExistingJcNames { get; } = new();
    /// <summary>SF cable handle -> its FDT id.</summary>
    public Dictionary<string, string> SfCableFdts { get; } = new();
    /// <summary>SF cable handle -> its cable id.</summary>
    public List<KeyValuePair<string, string>> SfCableIds { get; } = new();
}
