namespace JalteRo.Core.Export;

/// <summary>
/// The user's changes applied to a KML after it is generated. Lengths and types are keyed by
/// "FDT n" or "FDT n/LINE x" (DS) or by the cable's FDT id (SF); names map old to new.
/// </summary>
public sealed class ExportOverrides
{
    public bool KeepEmptyFolders { get; init; }
    public bool GenerateFolderDescription { get; init; }
    public Dictionary<string, double> SlingTotals { get; } = new();
    public Dictionary<string, double> CableLengths { get; } = new();
    public Dictionary<string, string> CableTypes { get; } = new();
    public Dictionary<string, string> FdtTypes { get; } = new();
    public Dictionary<string, string> ExistingSlackNames { get; } = new();
    public Dictionary<string, string> ExistingJcNames { get; } = new();
}
