namespace JalteRo.HpdbUi;

/// <summary>
/// Store for the HPDB settings: region, OLT feeder line and RT range,
/// readable and writable by key, with an explicit save.
/// </summary>
public interface IHpdbSettingsStore
{
    /// <summary>
    /// Values set through these properties or through Set may stay pending until Save flushes them.
    /// </summary>
    string Region { get; set; }

    string OltFeederLine { get; set; }

    string RtRange { get; set; }

    /// <summary>Reads a setting by key.</summary>
    string Get(string key);

    /// <summary>Sets a setting by key.</summary>
    void Set(string key, string value);

    /// <summary>Flushes pending changes.</summary>
    void Save();
}
