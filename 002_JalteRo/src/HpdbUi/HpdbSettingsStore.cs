using JalteRo.Settings;

namespace JalteRo.HpdbUi;

/// <summary>
/// The HPDB settings kept in tools.json (<see cref="ToolSettings.Current"/>): region, OLT feeder line, RT range
/// and the HpdbValues keys that KJTMANCORE and SISIR read as well.
/// </summary>
public sealed class HpdbSettingsStore : IHpdbSettingsStore
{
    private static ToolSettings S => ToolSettings.Current;

    public string Region { get => S.HpdbRegion; set => S.HpdbRegion = value; }

    public string OltFeederLine { get => S.HpdbOltFeederLine; set => S.HpdbOltFeederLine = value; }

    public string RtRange { get => S.HpdbRtRange; set => S.HpdbRtRange = value; }

    /// <summary>"" for a key never set.</summary>
    public string Get(string key) => S.HpdbValues.GetValueOrDefault(key, "");

    public void Set(string key, string value) => S.HpdbValues[key] = value;

    public void Save() => S.Save();
}
