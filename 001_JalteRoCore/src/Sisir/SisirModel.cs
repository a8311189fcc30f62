using System;
using System.Collections.Generic;
using System.Linq;
using JalteRo.Core.Export;
using JalteRo.Core.Geo;

namespace JalteRo.Core.Sisir;

/// <summary>One FAT with its SISIR values: one FAT = two branch cores = tube & core
/// letter, with its splitter's input fiber up front (Release 10 ¶4).</summary>
public sealed class SisirFat
{
    public int Seq { get; init; }
    public string Id { get; init; } = "";
    public XY Point { get; init; }
    public LonLat? LonLat { get; init; }
    public double Chainage { get; set; }
    public int Tube { get; set; }
    public int CoreA { get; set; }
    public int CoreB { get; set; }
    public int Port { get; set; }
    public int Splitter { get; set; }
    public int OutA { get; set; }
    public int OutB { get; set; }

    /// <summary>Drop level at this FAT (dBm). Null when not yet annotated.</summary>
    public double? Dbm { get; set; }

    /// <summary>
    /// Tube 0 marks a FAT with no core assigned; a second core is shown only when CoreB is above
    /// CoreA, so a single-core FAT reads "T1C3&lt;&gt;A07".
    /// </summary>
    public string CoreLabel => Tube == 0 ? $"(no core)<>A{Seq:00}"
        : CoreB > CoreA ? $"T{Tube}C{CoreA}-C{CoreB}<>A{Seq:00}" : $"T{Tube}C{CoreA}<>A{Seq:00}";
    /// <summary>
    /// Same rule as CoreLabel: OutB is shown only when it is above OutA, e.g. "1-2" or "3".
    /// </summary>
    public string Outputs => OutB > OutA ? $"{OutA}-{OutB}" : $"{OutA}";
}

public sealed class SisirCable
{
    public string Letter { get; init; } = "";
    public int Number { get; init; }
    public string Name => $"S{Number:00}";
    public int Cores { get; set; }
    public string Layer { get; set; } = "";

    /// <summary>Route distance from the FDT along the cable path (m).</summary>
    public double Route { get; set; }

    /// <summary>Ordered cable length: route plus slack and tolerance (m).</summary>
    public double Length { get; set; }
    public string Type => $"ADSS-{Cores}C";
    /// <summary>
    /// Floored at one tube, so a 6-core cable still counts as 1 tube; 48 cores / 12 gives 4 tubes.
    /// </summary>
    public int Tubes(SisirRules r) => Math.Max(1, Cores / r.CoresPerTube);
    /// <summary>
    /// FAT capacity by tubes: 4 tubes × 5 FATs per tube gives 20 FATs.
    /// </summary>
    public int Capacity(SisirRules r) => Tubes(r) * r.FatsPerTube;

    public List<SisirFat> Fats { get; } = new();
    public List<XY> Path { get; } = new();

    /// <summary>
    /// The FAT on each core, by the core's number in the cable (tube by tube, so T2C3 of 12-core
    /// tubes is 15); filled by <see cref="SisirBuilder.Allocate"/>. FATs without a core are not in it.
    /// </summary>
    public Dictionary<int, SisirFat> ByNumber { get; } = new();
}

public sealed class SisirFdt
{
    public string Id { get; init; } = "";
    /// <summary>The FDT's number read from its ID (D06 is 6, VRZ-018.1 is 18); null when not set.</summary>
    public int? Number { get; init; }
    public XY Point { get; init; }
    public LonLat? LonLat { get; init; }
    public List<SisirCable> Cables { get; } = new();
    /// <summary>
    /// Ordered by cable, then by each cable's FAT list order.
    /// </summary>
    public IEnumerable<SisirFat> Fats => Cables.SelectMany(c => c.Fats);
}

public sealed record SisirWarning(string Message, XY? At = null);

public sealed class SisirResult
{
    public List<SisirFdt> Fdts { get; } = new();
    public List<SisirWarning> Warnings { get; } = new();
}
