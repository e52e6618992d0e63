/*
 * Builds the MAUI app with App as the root and registers three singletons; the pedometer and audio
 * manager register the platforms' existing default instances rather than new objects.
 */
using NortaVan.Services;
using Plugin.Maui.Audio;
using Plugin.Maui.Pedometer;

namespace NortaVan;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddSingleton<PointsAnimationService>();
        builder.Services.AddSingleton<IPedometer>(Pedometer.Default);
        builder.Services.AddSingleton<IAudioManager>(AudioManager.Current);

        return builder.Build();
    }
}
