/*
 * Turns a latitude and longitude into an Address by calling the Google Geocoding API when a
 * non-blank key was given, or a Nominatim server otherwise; FormatRoadName separately normalises
 * road text. GetFullAddress first looks in a per-instance dictionary keyed by the coordinates at
 * six decimals. On a miss it waits in RateLimit, calls the chosen backend, turns any exception
 * into null, and stores the outcome, null included, before returning it. The cache and the
 * last-request time are instance state shared by every call. Dispose releases the single
 * HttpClient both backends use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using JalteRo.Core.Hpdb;

namespace JalteRo.Hpdb;

/// <summary>
/// Reverse-geocoding for the address columns: Google Maps Geocoding API when a key is
/// configured, free OpenStreetMap Nominatim otherwise. Nominatim needs ~1.1s per request,
/// Google ~0.1s, and both results are cached in memory.
/// </summary>
public sealed class WebGeocoder : IGeocoder, IDisposable
{
    /// <summary>
    /// Leading words accepted as a road prefix; a name starting with none of them gets JLN.
    /// prepended. Matching is ordinal on the upper-cased text and is a plain prefix test with no
    /// word boundary.
    /// </summary>
    private static readonly string[] ValidPrefixes =
    [
        "JLN.", "GG.", "JALAN", "GANG", "LORONG", "LRG.", "LEBUH", "PERSIARAN", "TINGKAT",
        "TKT.", "KOMPLEKS", "KG.", "KAMPUNG", "TAMAN", "TMN.", "BANDAR", "DATARAN", "PLAZA",
        "MEDAN", "BULATAN", "LEBUHRAYA", "HIGHWAY", "EXPRESSWAY", "BATU", "KM", "MILE",
    ];

    /// <summary>
    /// One client serves every request. A reply slower than ten seconds makes GetStringAsync throw,
    /// which GetFullAddress logs and turns into null.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly string? _googleKey;
    private readonly Action<string>? _log;
    private readonly Dictionary<string, Address?> _cache = new();
    /// <summary>
    /// MinValue makes the first RateLimit call wait nothing.
    /// </summary>
    private DateTime _last = DateTime.MinValue;

    public WebGeocoder(string? googleApiKey, Action<string>? log = null)
    {
        // A null, empty or whitespace key selects Nominatim; otherwise the key is trimmed so stray
        // spaces do not reach the URL.
        _googleKey = string.IsNullOrWhiteSpace(googleApiKey) ? null : googleApiKey.Trim();
        _log = log;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("JALTERO-HPDB/2.0 (fiber optic network design tool)");

        if (_googleKey is null)
            _log?.Invoke("No Google Maps API key available - using OpenStreetMap (free, slower).");
    }

    /// <summary>Whether the Google Maps Geocoding API is in use (fast), vs OpenStreetMap.</summary>
    public bool UsesGoogle => _googleKey is not null;

    public Address? GetFullAddress(double latitude, double longitude)
    {
        // Coordinates are rounded to six decimals in invariant culture, so latitudes 1.2345674 and
        // 1.2345671 both become "1.234567" and share one entry.
        var key = latitude.ToString("F6", CultureInfo.InvariantCulture) + ","
                  + longitude.ToString("F6", CultureInfo.InvariantCulture);
        // Cache hits skip RateLimit, so a repeated point costs no wait.
        if (_cache.TryGetValue(key, out var cached))
            return cached;

        RateLimit();
        Address? parts;
        try
        {
            parts = _googleKey is not null ? Google(latitude, longitude) : Osm(latitude, longitude);
        }
        catch (Exception e)
        {
            _log?.Invoke($"Geocoding error for {latitude}, {longitude}: {e.Message}");
            parts = null;
        }

        // Failures are cached as null too, so this instance does not ask again for the same point.
        _cache[key] = parts;
        return parts;
    }

    /// <summary>
    /// Keeps request starts at least 0.1 s apart for Google and 1.1 s for Nominatim. If the
    /// previous call started at t and the next comes at t+0.4 s under Nominatim, it sleeps 0.7 s.
    /// _last is stamped after the sleep and before the request, so time spent waiting for the reply
    /// counts toward the next interval.
    /// </summary>
    private void RateLimit()
    {
        var minInterval = TimeSpan.FromSeconds(_googleKey is not null ? 0.1 : 1.1);
        var remaining = _last + minInterval - DateTime.UtcNow;
        if (remaining > TimeSpan.Zero)
            Thread.Sleep(remaining);
        _last = DateTime.UtcNow;
    }

    private Address? Google(double lat, double lon)
    {
        var url = "https://maps.googleapis.com/maps/api/geocode/json?latlng="
                  + Uri.EscapeDataString(lat.ToString("R", CultureInfo.InvariantCulture) + "," +
                                         lon.ToString("R", CultureInfo.InvariantCulture))
                  + "&key=" + Uri.EscapeDataString(_googleKey!) + "&language=id";
        var json = JsonNode.Parse(_http.GetStringAsync(url).GetAwaiter().GetResult());

        // Any status other than OK, or a missing or empty results array, yields null; otherwise
        // only the first result is read.
        if (json?["status"]?.ToString() != "OK" || json?["results"] is not JsonArray { Count: > 0 } results)
            return null;

        string? road = null, province = null, city = null, dis = null, subdis = null, postal = null;
        var components = results[0]?["address_components"]?.AsArray() ?? [];
        foreach (var comp in components)
        {
            var types = comp?["types"]?.AsArray().Select(t => (string?)t).ToList() ?? [];
            var longName = (string?)comp?["long_name"];

            // The first route component wins, while later administrative or postal components
            // overwrite earlier ones of the same level. Because the checks chain with else, each
            // component fills one field at most.
            if (types.Contains("route") && road is null)
                road = longName;
            else if (types.Contains("administrative_area_level_1"))
                province = longName;
            else if (types.Contains("administrative_area_level_2"))
                city = longName;
            else if (types.Contains("administrative_area_level_3"))
                dis = longName;
            else if (types.Contains("administrative_area_level_4"))
                subdis = longName;
            else if (types.Contains("postal_code"))
                postal = longName;
        }

        return new Address { Road = road, Province = province, City = city, District = dis, Subdistrict = subdis, PostalCode = postal };
    }

    private Address? Osm(double lat, double lon)
    {
        var url = HpdbOptions.NominatimUrl.TrimEnd('/') + "/reverse?format=json&addressdetails=1&zoom=18&lat="
                  + lat.ToString("R", CultureInfo.InvariantCulture) + "&lon="
                  + lon.ToString("R", CultureInfo.InvariantCulture);
        // A reply with no address object gives an empty Address rather than null, and that empty
        // result is cached like any other.
        var addr = JsonNode.Parse(_http.GetStringAsync(url).GetAwaiter().GetResult())?["address"];
        if (addr is null)
            return new Address();

        // Missing keys read as null, and each field falls back once, e.g. to town when city is
        // absent.
        string? At(string k) => (string?)addr![k];
        return new Address
        {
            Road = At("road"),
            Province = At("state"),
            City = At("city") ?? At("town"),
            District = At("suburb") ?? At("neighbourhood"),
            Subdistrict = At("village") ?? At("hamlet"),
            PostalCode = At("postcode"),
        };
    }

    /// <summary>
    /// Normalises a road name to the documented "JLN. ..." pattern.
    /// </summary>
    public static string? FormatRoadName(string? road)
    {
        // Null or empty input gives null. Whitespace-only input trims to empty, gets the JLN.
        // prefix, and comes out as "JLN.".
        if (string.IsNullOrEmpty(road))
            return null;

        var formatted = road.ToUpperInvariant().Trim();

        // For example, "Jalan Merdeka" becomes "JALAN MERDEKA" and then "JLN. MERDEKA", while
        // "GANGMAWAR" becomes "GG. MAWAR". The spaced forms are tested first so the space is
        // removed together with the word.
        if (formatted.StartsWith("JALAN ", StringComparison.Ordinal)) formatted = "JLN. " + formatted[6..];
        else if (formatted.StartsWith("JALAN", StringComparison.Ordinal)) formatted = "JLN. " + formatted[5..];
        else if (formatted.StartsWith("GANG ", StringComparison.Ordinal)) formatted = "GG. " + formatted[5..];
        else if (formatted.StartsWith("GANG", StringComparison.Ordinal)) formatted = "GG. " + formatted[4..];

        // A name with no known prefix, such as "MERDEKA", becomes "JLN. MERDEKA".
        var startsWithValidPrefix = ValidPrefixes.Any(p => formatted.StartsWith(p, StringComparison.Ordinal));
        if (!startsWithValidPrefix)
            formatted = "JLN. " + formatted;

        // This forces a space after JLN. and GG., which can double an existing one. The split on
        // whitespace and the single-space join below collapse such runs back to one.
        formatted = formatted.Replace("JLN.", "JLN. ").Replace("GG.", "GG. ");

        var parts = formatted.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}

/// <summary>Structured address returned by <see cref="WebGeocoder"/>.</summary>
public sealed class Address
{
    /// <summary>
    /// All six parts are optional and set only at creation. Google fills them from address
    /// components, and Nominatim fills them from named address keys.
    /// </summary>
    public string? Road { get; init; }
    public string? Province { get; init; }
    public string? City { get; init; }
    public string? District { get; init; }
    public string? Subdistrict { get; init; }
    public string? PostalCode { get; init; }
}
