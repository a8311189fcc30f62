/*
 * Holds the SISIR engine's sizing rules as init-only values, and derives two of them: how many
 * splitter outputs each FAT takes and how many FATs one splitter feeds.
 */
using System;
using System.Collections.Generic;

namespace JalteRo.Core.Sisir;

/// <summary>Rules carried from Release 10 Section 4: 2-core pigtail,
/// 5 FAT/tube, 12 cores/tube, 1×4 splitters.</summary>
public sealed class SisirRules
{
    public int CoresPerFat { get; init; } = 2;
    public int FatsPerTube { get; init; } = 5;
    public int CoresPerTube { get; init; } = 12;
    public int SplitterOutputs { get; init; } = 4;
    public int OutputsPerFat { get; init; } = 2;
    public IReadOnlyList<string> SpareFeederCores { get; init; } = Array.Empty<string>();
    public PowerBudget Power { get; init; } = PowerBudget.Default;
    /// <summary>Release 10 ¶4.2.1 SLACK_PER_UNIT (m).</summary>
    public double SlackPerUnit { get; init; } = 20;
    /// <summary>Release 10 ¶4.6 TOLERANCE_PERCENT.</summary>
    public double TolerancePercent { get; init; } = 5;

    /// <summary>
    /// This is OutputsPerFat limited to CoresPerFat and at least 1; the defaults give min(2, 2) =
    /// 2.
    /// </summary>
    public int FatOutputs => Math.Max(1, Math.Min(OutputsPerFat, CoresPerFat));
    /// <summary>
    /// Integer division with a floor of 1: the defaults give 4 / 2 = 2, and a splitter with fewer
    /// outputs than one FAT takes still counts as feeding one FAT.
    /// </summary>
    public int FatsPerSplitter => Math.Max(1, SplitterOutputs / FatOutputs);
}
