using JalteRo.Core.Geo;

namespace JalteRo.Core.Hpdb;

/// <summary>
/// Input per-project untuk ekspor HPDB. RandomSeed opsional untuk hasil yang bisa
/// diulang (null = acak).
/// </summary>
public sealed class HpdbOptions
{
    /// <summary>
    /// Base address of the Nominatim reverse geocoder that WebGeocoder asks when no Google key is available. The
    /// plug-in sets it from ToolSettings.NominatimUrl; the HPDB module shares this core, so it reads the same value.
    /// </summary>
    public static string NominatimUrl { get; set; } = "https://nominatim.openstreetmap.org";

    /// <summary>
    /// Has no default, so it stays null until it is set.
    /// </summary>
    public string ProjectName { get; set; }
    public string Region { get; set; } = "";
    public string OltFeederLine { get; set; } = "";
    public HpdbItValues? It { get; set; }
    /// <summary>Kunci geocoding; kosong → kunci bawaan (<see cref="BuiltInKeys"/>).</summary>
    public string Rw { get; set; }
    /// <summary>
    /// The same seed gives repeatable output across runs.
    /// </summary>
    public int? RandomSeed { get; set; }
    /// <summary>
    /// RtMin and RtMax bound the ring-tube number; nothing here checks that RtMin is at most RtMax.
    /// </summary>
    public int RtMin { get; set; } = 1;  // rt 1..5 — Ring Tube
    public int RtMax { get; set; } = 5;
    /// <summary>Nama sumber KMZ untuk header IT_value.</summary>
    public string SourceFileName { get; set; } = "";
    /// <summary>
    /// Keyed by FDT id; the dictionary compares keys case-sensitively.
    /// </summary>
    public Dictionary<string, string> FdtTypes { get; set; } = new(); // FDT_TYPE per FDT
}

public sealed class HpdbItValues
{
    public DateTime? RfsDate { get; set; }
    public string Area { get; set; } = "";
    public string Site { get; set; } = "";
    public string OltCode { get; set; } = "";
    public string FeederCable { get; set; } = "";
    public string OltLongitude { get; set; } = "";
    public string OltLatitude { get; set; } = "";
    public string OltAddress { get; set; } = "";
    public string Mitra { get; set; } = "";
    public List<HpdbItLine> Lines { get; set; } = [];
}

public sealed class HpdbItLine
{
    public string FdtId { get; set; } = "";
    public string Line { get; set; } = "";
    public string Cluster { get; set; } = "";
    public string SfCable { get; set; } = "";
    public string OltPort { get; set; } = "";
    public string OtbPort { get; set; } = "";
}
