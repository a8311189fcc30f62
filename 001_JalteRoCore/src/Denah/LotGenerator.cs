/*
 * Declares the settings, the warning record and the result container for lot generation, all plain
 * data with no logic of their own, so code that fills a LotResult sets its counts and adds to its
 * lists directly.
 */
using System.Collections.Generic;
using JalteRo.Core.Geo;
using JalteRo.Core.Export;

namespace JalteRo.Core.Denah;

/// <summary>
/// Every setting is a settable property with a default, so a bare new LotOptions() can be used as
/// it is.
/// </summary>
public sealed class LotOptions
{
    public double MaxRoadDistance { get; set; } = 35.0;
    public double MaxDepth { get; set; } = 50.0;
    public double DefaultDepth { get; set; } = 25.0;
    public double HalfWidth { get; set; } = 5.0;
    public double MaxHalfWidth { get; set; } = 6.0;
    public double SameBuilding { get; set; } = 1.5;
    public double Frontage { get; set; } = 5.0;
    public double ParallelMin { get; set; } = 2.0;
    public double MinWidth { get; set; } = 4.0;
    public double GapClose { get; set; } = 1.0;
    public double RunAngle { get; set; } = 10;
    public double RunBow { get; set; } = 1;
    public double DepthStep { get; set; } = 2;
    public double Snap { get; set; } = 1;
}

public sealed record LotWarning(string Message, XY At);

public sealed class LotResult
{
    /// <summary>
    /// Lines, Lots and Warnings are get-only but start as empty mutable lists, so entries are added
    /// to them and the lists are never replaced.
    /// </summary>
    public List<(XY a, XY b)> Lines { get; } = new();
    public int RowHouses { get; set; }
    public int SplitHouses { get; set; }
    /// <summary>
    /// Each lot pairs its homepass labels with a list of points.
    /// </summary>
    public List<(List<PointText> homepasses, List<XY> shades)> Lots { get; } = new();
    public List<LotWarning> Warnings { get; } = new();
}
