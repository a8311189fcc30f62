using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using JalteRo.Core.Text;

namespace JalteRo.Tools;

/// <summary>
/// Which cleanup steps to run: pole replacement, pole text placement and FAT moves are on
/// by default; Info blocks, nearest-neighbour Info, labels below the pole and FDT moves are off.
/// </summary>
public sealed class CleanupSteps
{
    /// <summary>
    /// Both of these default to true.
    /// </summary>
    public bool ReplacePoles { get; set; } = true; public bool PlacePoleText { get; set; } = true;
    public bool MoveFats { get; set; } = true;
    /// <summary>
    /// These four default to false.
    /// </summary>
    public bool PlaceInfoBlocks { get; set; }
    public bool InfoNearest { get; set; }
    public bool LabelsBelowPole { get; set; }
    public bool MoveFdts { get; set; }
}

public sealed class CleanupReport
{
    /// <summary>
    /// All counts start at zero.
    /// </summary>
    public int PolesReplaced, TextsMoved, FatsMoved, FdtsMoved, InfoPlaced, InfoDeleted;
    public List<string> Notes { get; } = [];
}
