using System.Collections.Generic;
using System.Globalization;

namespace JalteRo.Core.Summary;

/// <summary>One phase on an FDT.</summary>
public sealed class LineQuantity
{
    /// <summary>
    /// Fdt and Letter together make Key, which must match the keys typed into the pre-ABD panel.
    /// </summary>
    public int Fdt { get; init; }
    public string Letter { get; init; } = "";
    /// <summary>Meters to provide.</summary>
    public double Calculated { get; init; }
    /// <summary>Meters of route.</summary>
    public double Route { get; init; }
    public int Fats { get; init; }
    /// <summary>The cable type found for this phase.</summary>
    public string AutoType { get; init; } = "";
    /// <summary>The map handles of the assets that make this phase up.</summary>
    public List<string> Handles { get; } = [];

    /// <summary>How pre-ABD values name this phase - FDT 601/LINE A.</summary>
    public string Key => $"FDT {Fdt.ToString(CultureInfo.InvariantCulture)}/LINE {Letter}";
}

/// <summary>
/// One FDT as the summary draws it: its phases, its sling and its FAT count.
/// </summary>
public sealed class FdtQuantity
{
    public string Id { get; init; } = "";
    public int Num { get; init; }
    public Dictionary<string, int> Poles { get; } = [];
    public List<LineQuantity> Lines { get; } = [];
    /// <summary>Meters of sling to provide.</summary>
    public double Sling { get; set; }
    /// <summary>The map handle of each sling asset.</summary>
    public List<string> SlingHandles { get; } = [];
    public int Fats { get; init; }
    /// <summary>The automatic code for the FDT itself.</summary>
    public string AutoFdtType { get; init; } = "";

    /// <summary>How pre-ABD values name this FDT - FDT 601.</summary>
    public string Key => $"FDT {Num.ToString(CultureInfo.InvariantCulture)}";
}
