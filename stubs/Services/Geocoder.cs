// Stand-in for the reverse-geocoding web service (OpenStreetMap Nominatim) that the HPDB module's WebGeocoder asks:
// GET /reverse?format=json&...&lat=..&lon=.. answers Nominatim's JSON shape for the nearest place of places.json.
using System.Globalization;
using System.Text.Json;

namespace JalteRo.Services;

public static class Geocoder
{
    private sealed record Place(double Lat, double Lon, string Road, string Suburb, string Village, string City,
        string State, string Postcode);

    public static void Map(WebApplication app)
    {
        var places = JsonSerializer.Deserialize<List<Place>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "places.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

        app.MapGet("/reverse", (double lat, double lon) =>
        {
            // Nearest by equirectangular distance: plenty for a handful of places.
            var p = places.MinBy(q => Math.Pow(q.Lat - lat, 2) + Math.Pow((q.Lon - lon) * Math.Cos(lat * Math.PI / 180), 2))!;
            return Results.Json(new
            {
                place_id = places.IndexOf(p) + 1,
                lat = p.Lat.ToString(CultureInfo.InvariantCulture),
                lon = p.Lon.ToString(CultureInfo.InvariantCulture),
                display_name = string.Join(", ", p.Road, p.Village, p.Suburb, p.City, p.State, p.Postcode, "Indonesia"),
                address = new
                {
                    road = p.Road,
                    village = p.Village,
                    suburb = p.Suburb,
                    city = p.City,
                    state = p.State,
                    postcode = p.Postcode,
                    country = "Indonesia",
                    country_code = "id",
                },
            });
        });
    }
}
