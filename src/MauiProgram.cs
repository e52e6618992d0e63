using NortaVan.Services;

namespace NortaVan;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<PointsAnimationService>();

        return builder.Build();
    }
}
