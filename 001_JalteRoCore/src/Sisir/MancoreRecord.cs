namespace JalteRo.Core.Sisir;

using System.Collections.Generic;
using JalteRo.Core.Geo;

/// <summary>
/// One cluster = one block of rows. Each splitter gets its own row,
/// and a cluster with no splitters still gets one row of <c>G--</c>
/// rather than vanishing.
/// </summary>
public sealed class MancoreCluster
{
    /// <summary>The cluster's name as it appears in the legend, e.g. <c>"Cluster 1"</c>.</summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Printed as "&lt;n&gt; HP" on the cluster's first row; the sum of the per-FAT homepass
    /// counts, with a FAT missing from the lookup counting zero.
    /// </summary>
    public int Homepasses { get; set; }
    /// <summary>
    /// Number of FATs across all the cluster's lines, printed as "&lt;n&gt; FAT".
    /// </summary>
    public int Fats { get; set; }

    /// <summary>Each becomes <c>G<i>n</i></c> on its own row.</summary>
    public List<int> Splitters { get; set; } = new();
}

/// <summary>
/// The closure fields and the clusters behind them.
/// </summary>
public sealed class MancoreFdt
{
    /// <summary>E.g. <c>"FDT-1"</c>.</summary>
    public string FdtId { get; set; } = "";

    /// <summary>
    /// FDT cable ports (<c>FDT-1-024C</c> → 24). <c>0</c> when
    /// unknown, which renders as <c>--</c>.
    /// </summary>
    public int FdtPorts { get; set; }

    /// <summary>E.g. <c>"S-BOX-1"</c>.</summary>
    public string ClosureName { get; set; } = "";

    /// <summary>
    /// An empty string prints as "--" in the closure text; a joint closure whose capacity reads
    /// "OTHER" is stored empty.
    /// </summary>
    public string ClosureCapacity { get; set; } = "";

    /// <summary>
    /// Nullable: a closure with no position prints <c>--</c> rather
    /// than <c>0.000000, 0.000000</c>.
    /// </summary>
    public LonLat? ClosureAt { get; set; }

    /// <summary>
    /// Written on every row of the block; empty prints as "--".
    /// </summary>
    public string SfCable { get; set; } = "";

    /// <summary>Sub-feeder core count, read off the cable's capacity.</summary>
    public int SfCores { get; set; } = 24;

    /// <summary>
    /// Order here is row order: each cluster's rows follow the previous cluster's.
    /// </summary>
    public List<MancoreCluster> Clusters { get; set; } = new();
}

/// <summary>One cell, by number and not by letter.</summary>
public sealed record MancoreCell(int Row, int Col, object? Value);

/// <summary>One merged block, vertical over <c>Row1..Row2</c> in one column.</summary>
public sealed record MancoreMerge(int Row1, int Row2, int Col);
