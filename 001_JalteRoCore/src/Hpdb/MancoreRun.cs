using JalteRo.Core.Ids;
using JalteRo.Core.Sisir;
using JalteRo.Core.Xlsx;

namespace JalteRo.Core.Hpdb;

/// <summary>Input per-project IGNRI Mancore Calculation.</summary>
public sealed class MancoreRequest
{
    /// <summary>
    /// The workbook is used as a template.
    /// </summary>
    public string Path { get; set; } = "";                 // IgnriMancore.xlsx (template)
    public string Sheet { get; set; } = "";                // "" = sheet pertama
    /// <summary>
    /// The default feeder has 144 cores.
    /// </summary>
    public int FeederCores { get; set; } = 144;

    /// <summary>FDT proyek.</summary>
    public List<MancoreFdt> Fdts { get; set; } = [];

    /// <summary>Core awal per FDT, diisi pemakai.</summary>
    public Dictionary<string, int> FirstCores { get; set; } = new();

    /// <summary>
    /// Each request gets its own copy of the default spares, so edits never change
    /// MancoreLayout.DefaultSpares.
    /// </summary>
    public List<string> SpareRows { get; set; } = [.. MancoreLayout.DefaultSpares];
}

public sealed class MancoreReport
{
    public int Written { get; set; }                       // baris ditulis
    /// <summary>
    /// Counts rows that were already in sync and so were not counted as written.
    /// </summary>
    public int Kept { get; set; }                          // baris yang sudah sinkron
    public int Placeholders { get; set; }                  // baris placeholder
    public List<string> Lines { get; } = [];
}
