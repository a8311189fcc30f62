using System.Collections.Generic;

namespace JalteRo.Core.Export;

/// <summary>Everything read from the drawing: OLT and FAT blocks, poles, cables, slings, FAT areas, homepass texts, arrows, JCs and slacks.</summary>
public sealed class DrawingData
{
    /// <summary>
    /// Each list holds what the selection gave, so a doubled design shows up twice here.
    /// </summary>
    public List<FdtBlock> Fdts { get; } = [];
    public List<FatBlock> Fats { get; } = [];
    public List<PoleText> Poles { get; } = [];

    /// <summary>Cables, slings and the FAT-area boundaries - all drawn as plain polylines.</summary>
    public List<PolylineData> Cables { get; } = [];
    public List<PolylineData> Slings { get; } = [];
    public List<PolylineData> FatAreas { get; } = [];
    /// <summary>
    /// House texts that are placed at a point in the drawing.
    /// </summary>
    public List<PointText> HomepassTexts { get; } = [];
    public List<Segment> Arrows { get; } = [];

    /// <summary>
    /// Joint closures, read from the drawing like the other blocks.
    /// </summary>
    public List<JcBlock> Jcs { get; } = [];

    public List<SlackBlock> Slacks { get; } = [];
}

/// <summary>One FAT block for the drawing lookup.</summary>
public sealed record FatBlock(string Id, XY Point, string Handle = "");

/// <summary>One OLT block: its drawing position.</summary>
public sealed record FdtBlock(string Id, XY Point, string OltId, string Handle = "", string? Written = null)
{
    /// <summary>The id to display: the written form when there is one, otherwise the real id.</summary>
    public string ShownId => Written ?? Id;
}
