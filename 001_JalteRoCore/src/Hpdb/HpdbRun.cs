/*
 * Holds plain data types: a per-FDT line key record and an export result with output path and
 * counts.
 */
using JalteRo.Core.Geo;
using JalteRo.Core.Xlsx;

namespace JalteRo.Core.Hpdb;

/// <summary>Key line per FDT.</summary>
public sealed record HpdbLineKey(string FdtId, string Line, int Fats, bool Mti);

public sealed class HpdbResult
{
    /// <summary>
    /// Init-only, so the result stays fixed once its initializer runs; defaults to empty.
    /// </summary>
    public string OutputPath { get; init; } = "";
    public int Fdts { get; init; }
    public int Fats { get; init; }
    public int Homepasses { get; init; }
}
