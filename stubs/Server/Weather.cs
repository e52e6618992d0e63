using System.Text.Json.Nodes;

namespace NortaVan.Server;

/// <summary>
/// Stands in for the IP lookup (/json/) and the weather forecast (/v1/forecast) that Home calls:
/// the seed's places, with their weather now.
/// </summary>
public static class WeatherEndpoints
{
    public static void MapWeather(this WebApplication app, Store store)
    {
        var places = store.Seed["places"]!.AsArray().Select(p => p!.AsObject()).ToList();

        // where the caller is: the seed's first place
        app.MapGet("/json/", () =>
        {
            var p = places[0];
            return Results.Json(new { status = "success", lat = (double)p["lat"]!, lon = (double)p["lon"]!,
                                      city = (string?)p["city"], country = (string?)p["country"] });
        });

        // the weather now at the place nearest the coordinates
        app.MapGet("/v1/forecast", (double latitude, double longitude) =>
        {
            var p = places.MinBy(p => Math.Pow((double)p["lat"]! - latitude, 2) + Math.Pow((double)p["lon"]! - longitude, 2))!;
            return Results.Json(new
            {
                latitude = (double)p["lat"]!,
                longitude = (double)p["lon"]!,
                current = new { temperature_2m = (double)p["temperature"]!, weather_code = (int)p["weatherCode"]! }
            });
        });
    }
}
