using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace JalteRo.Hpdb;

/// <summary>
/// Decorator that caches reverse-geocoding results on disk, per source file (drawing or KMZ), so repeated builds
/// do not request the same coordinates again.
/// </summary>
public sealed class CachedGeocoder : IGeocoder
{
    private readonly IGeocoder _inner;
    private readonly string _file;
    /// <summary>
    /// A null address can only come from a cache file; lookups add successes only.
    /// </summary>
    private readonly Dictionary<string, Address?> _known;
    private bool _changed;

    public int Hits { get; private set; }
    public int Lookups { get; private set; }

    public CachedGeocoder(IGeocoder inner, string file)
    {
        _inner = inner;
        _file = file;
        // A missing, unreadable or malformed cache file gives an empty cache, so the geocoder
        // never fails to construct.
        _known = Load(file);
    }

    /// <summary>Cache file for a source drawing or KMZ - keyed by its trimmed name, stored with LocalAppData.</summary>
    public static string FileFor(string sourceFileName)
    {
        // Names that differ only in surrounding spaces or extension share one cache file, and
        // invalid file-name characters become '_'.
        var name = Path.GetFileNameWithoutExtension(sourceFileName.Trim());
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalteRo", "geocode", name + ".json");
    }

    /// <summary>
    /// Six decimals with the invariant culture make coordinates within about 1e-6 degrees share an
    /// entry, regardless of the machine's locale.
    /// </summary>
    private static string Key(double lat, double lon)
        => lat.ToString("F6", CultureInfo.InvariantCulture) + "," + lon.ToString("F6", CultureInfo.InvariantCulture);

    public Address? GetFullAddress(double latitude, double longitude)
    {
        var key = Key(latitude, longitude);
        if (_known.TryGetValue(key, out var hit))
        {
            Hits++;
            return hit;
        }

        Lookups++;
        var result = _inner.GetFullAddress(latitude, longitude);
        if (result is not null)
        {
            // Only cache successes - a transient failure must not be remembered.
            _known[key] = result;
            _changed = true;
        }
        return result;
    }

    /// <summary>
    /// Only a changed cache is written, so a run with all hits leaves the file untouched.
    /// </summary>
    public void Save()
    {
        if (!_changed)
            return;

        try
        {
            // The flag stays set if writing fails, so a later Save tries again.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_known, new JsonSerializerOptions { WriteIndented = true }));
            _changed = false;
        }
        catch (Exception)
        {
            // A broken cache must never fail a build.
        }
    }

    private static Dictionary<string, Address?> Load(string file)
    {
        try
        {
            if (File.Exists(file))
                return JsonSerializer.Deserialize<Dictionary<string, Address?>>(File.ReadAllText(file))
                    ?? new Dictionary<string, Address?>();
        }
        catch (Exception)
        {
            // Start fresh.
        }
        return new Dictionary<string, Address?>();
    }
}
