/*
 * Finds the device's approximate location from its IP address through ip-api.com, then asks
 * Open-Meteo for the current temperature and weather code at those coordinates, and packs both
 * into a WeatherData for display. The two requests share one HttpClient with a ten-second timeout,
 * and both URLs pass through ApiConfig.Outside. Missing coordinates, a missing current block or
 * any thrown exception all give null instead of an error. The weather code is mapped three ways:
 * to an emoji, an image file name and an Arabic description, each with its own fallback for
 * unlisted codes.
 */
using System.Text.Json;

namespace NortaVan.Services;

public class WeatherData
{
    public int Temperature { get; set; }
    public int WeatherCode { get; set; }
    public string Icon { get; set; } = "🌤️";
    public string IconName { get; set; } = "partly_cloudy.png";
    public string Description { get; set; } = "";
    public string City { get; set; } = "";
}

/// <summary>
/// The lower-case names match the JSON keys exactly, because Deserialize is called without
/// case-insensitive options; renaming them would leave them null.
/// </summary>
public class IpApiComResponse
{
    public double? lat { get; set; }
    public double? lon { get; set; }
    public string? city { get; set; }
    public string? country { get; set; }
}

public class OpenMeteoResponse
{
    public CurrentWeather? current { get; set; }
}

/// <summary>
/// The snake_case names must match Open-Meteo's keys for the same reason.
/// </summary>
public class CurrentWeather
{
    public double temperature_2m { get; set; }
    public int weather_code { get; set; }
}

public class WeatherService
{
    public async Task<WeatherData?> GetWeatherByIpAsync()
    {
        try
        {
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var ipApiJson = await httpClient.GetStringAsync(ApiConfig.Outside("http://ip-api.com/json/"));
            var ipResponse = JsonSerializer.Deserialize<IpApiComResponse>(ipApiJson);
            if (ipResponse?.lat == null || ipResponse?.lon == null)
                return null;

            // Invariant culture keeps a dot as the decimal separator, so 24.7 never becomes "24,7"
            // in the query.
            var weatherUrl = $"https://api.open-meteo.com/v1/forecast?latitude={ipResponse.lat.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}&longitude={ipResponse.lon.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}&current=temperature_2m,weather_code&timezone=auto";

            var weatherJson = await httpClient.GetStringAsync(ApiConfig.Outside(weatherUrl));
            var weatherApi = JsonSerializer.Deserialize<OpenMeteoResponse>(weatherJson);
            if (weatherApi?.current == null)
                return null;

            // Math.Round rounds halves to even here, so 21.5 gives 22 and 22.5 gives 22.
            return new WeatherData
            {
                Temperature = (int)Math.Round(weatherApi.current.temperature_2m),
                WeatherCode = weatherApi.current.weather_code,
                Icon = GetWeatherIcon(weatherApi.current.weather_code),
                IconName = GetWeatherMaterialIcon(weatherApi.current.weather_code),
                Description = GetWeatherDescription(weatherApi.current.weather_code),
                City = ipResponse.city ?? "موقعك"
            };
        }
        catch
        {
            // Timeouts, HTTP failures and malformed JSON all end here as null.
            return null;
        }
    }

    private string GetWeatherIcon(int weatherCode) => weatherCode switch
    {
        0 => "☀️", 1 or 2 or 3 => "⛅", 45 or 48 => "🌫️", 51 or 53 or 55 => "🌧️",
        61 or 63 or 65 => "🌧️", 71 or 73 or 75 => "🌨️", 77 => "❄️",
        80 or 81 or 82 => "🌦️", 85 or 86 => "🌨️", 95 => "⛈️", 96 or 99 => "⛈️",
        _ => "🌤️"
    };

    private string GetWeatherMaterialIcon(int weatherCode) => weatherCode switch
    {
        0 => "sunny.png", 1 or 2 => "partly_cloudy.png", 3 => "partly_cloudy.png",
        45 or 48 => "foggy.png", 51 or 53 or 55 => "rainy_light.png",
        61 or 63 => "rainy_light.png", 65 => "rainy_heavy.png",
        71 or 73 => "snowing.png", 75 => "snowing_heavy.png", 77 => "rainy_snow.png",
        80 or 81 => "rainy_light.png", 82 => "rainy_heavy.png",
        85 => "snowing.png", 86 => "snowing_heavy.png",
        95 => "thunderstorm.png", 96 or 99 => "weather_hail.png",
        _ => "partly_cloudy.png"
    };

    private string GetWeatherDescription(int weatherCode) => weatherCode switch
    {
        0 => "صافي", 1 or 2 or 3 => "غيوم متفرقة", 45 or 48 => "ضباب",
        51 or 53 or 55 => "رذاذ", 61 or 63 or 65 => "أمطار", 71 or 73 or 75 or 77 or 85 or 86 => "ثلوج",
        80 or 81 or 82 => "زخات مطر", 95 or 96 or 99 => "عاصفة رعدية", _ => "غائم"
    };
}
