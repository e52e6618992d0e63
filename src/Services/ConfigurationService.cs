using Microsoft.Extensions.Configuration;

namespace NortaVan.Services
{
    /// <summary>
    /// إعدادات التطبيق: ملف appsettings.json المرفق مع التطبيق، ثم متغيرات البيئة فوقه
    /// (OpenAI__ApiKey يعطي OpenAI:ApiKey، كما في إعدادات .NET).
    /// </summary>
    public class ConfigurationService
    {
        private static ConfigurationService? _instance;
        public static ConfigurationService Instance => _instance ??= new ConfigurationService();

        private readonly IConfiguration _configuration;

        private ConfigurationService()
        {
            var builder = new ConfigurationBuilder();
            try
            {
                // read off the UI thread, so the wait cannot block on it
                var settings = Task.Run(async () =>
                {
                    using var stream = await FileSystem.OpenAppPackageFileAsync("appsettings.json");
                    var copy = new MemoryStream();
                    await stream.CopyToAsync(copy);
                    copy.Position = 0;
                    return copy;
                }).GetAwaiter().GetResult();
                builder.AddJsonStream(settings);
            }
            catch (Exception ex)
            {
                LoggingService.LogWarning($"لم يُقرأ ملف الإعدادات: {ex.Message}");
            }
            _configuration = builder.AddEnvironmentVariables().Build();
        }

        public string? GetValue(string key) => _configuration[key];
    }
}
