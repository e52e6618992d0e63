/*
 * Loads the list of HTML games from the server's Games endpoint through one HttpClient shared by
 * all instances, with a 30-second timeout.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace NortaVan.Services
{
    // لعبة HTML من السيرفر
    public class GameItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int MaxPoints { get; set; }
        public string HtmlContent { get; set; }
    }

    // قائمة الألعاب (Games)
    public class GamesService
    {
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

        public async Task<List<GameItem>> GetAllGamesAsync()
        {
            // Names match case-insensitively, and a null body yields an empty list, while an error
            // status or a timeout throws to the caller.
            var games = await _httpClient.GetFromJsonAsync<List<GameItem>>($"{ApiConfig.ApiUrl}/Games",
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return games ?? new List<GameItem>();
        }
    }
}
