/*
 * Holds the data tree the exporter turns into a workbook: an HpdbData holds FDT groups, each group
 * holds lines, each line holds FATs, and each FAT holds its connected homepasses under numeric
 * keys. The group's FAT and homepass totals and a FAT's NumHps are computed from these collections
 * each time they are read, so they always match what has been added.
 */
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Hpdb;

namespace JalteRo.Hpdb;

public sealed record Coord(double Latitude, double Longitude);

public sealed class HpPoint
{
    public Coord? Location { get; init; }
    public string Name { get; init; } = "N/A";
}

public sealed class PoleInfo
{
    public string Id { get; init; } = "N/A";
    public Coord? Location { get; init; }
    /// <summary>
    /// Shared placeholder with Id "N/A" and no location, so NearestPole is never null; the exporter
    /// skips poles whose Id is "N/A" when it looks up street names.
    /// </summary>
    public static readonly PoleInfo None = new();
}

public sealed class FatInfo
{
    public string FatId { get; init; } = "";
    public string FatName { get; init; } = "";
    public Coord Location { get; init; } = new(0, 0);
    public PoleInfo NearestPole { get; init; } = PoleInfo.None;
    public HpPoint? ClosestHomepass { get; init; }
    /// <summary>
    /// The exporter reads this map by the keys 1, 2, 3 and so on, so homes stored under other keys
    /// are not written as rows.
    /// </summary>
    public SortedDictionary<int, HpPoint> ConnectedHps { get; } = new();
    public int NumHps => ConnectedHps.Count;
}

public sealed class LineInfo
{
    public string LineName { get; init; } = "";
    public string CableName { get; init; } = "";
    /// <summary>
    /// Set independently of Fats; FdtGroupInfo.TotalFats counts the Fats lists and does not read
    /// this value.
    /// </summary>
    public int TotalFats { get; init; }
    public string LineCapacity { get; init; } = "";
    public List<FatInfo> Fats { get; } = new();
}

public sealed class FdtGroupInfo
{
    public string GroupId { get; init; } = "";
    public string FdtId { get; set; } = "";
    public Coord? FdtLocation { get; set; }
    public List<LineInfo> Lines { get; } = new();
    public string FdtType { get; set; } = "48C";
    public string FdtDescription { get; set; } = "";
    public string HpConstructionType { get; set; } = "";
    public int TotalFats => Lines.Sum(l => l.Fats.Count);
    public int TotalHps => Lines.Sum(l => l.Fats.Sum(f => f.NumHps));
}

public sealed class HpdbData
{
    public List<FdtGroupInfo> FdtGroups { get; } = new();
    public string ProjectName { get; init; } = "";
    public string? ClusterName { get; init; }
    public string? Rw { get; init; }
}
