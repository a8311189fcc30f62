/*
 * Immutable record pairing a homepass text with a FAT block and drop values.
 */
namespace JalteRo.Core.Export;

/// <summary>
/// Length and Leave may be null; ViaPole and Problem default when omitted.
/// </summary>
public sealed record DropResult(
    PointText Homepass,
    FatBlock Fat,
    double? Length,
    XY? Leave,
    double Straight,
    bool ViaPole = false,
    DropProblem Problem = DropProblem.None);
