// Stands in for the phone's side of MAUI Essentials (Preferences, MainThread, AppInfo, DeviceInfo,
// Connectivity, FileSystem, Launcher, Clipboard, Vibration, Accelerometer, TextToSpeech, DeviceDisplay),
// which throw NotImplementedInReferenceAssemblyException on plain net10.0. Each is set through the
// internal hook MAUI keeps for it (SetDefault / SetCurrent / SetCustomImplementation), by reflection.
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Media;

namespace NortaVan.Host;

internal static class Essentials
{
    /// <summary>Sets every hook to fresh stand-ins owned by <paramref name="host"/>.</summary>
    public static void Install(HeadlessApp host, UiThread ui)
    {
        Hook(typeof(MainThread), "SetCustomImplementation",
            (Func<bool>)(() => ui.IsCurrent), (Action<Action>)ui.Post);
        Hook(typeof(Preferences), "SetDefault", host.PreferenceStore);
        Hook(typeof(FileSystem), "SetCurrent", new HostFileSystem(host.DataDir));
        Hook(typeof(AppInfo), "SetCurrent", new HostAppInfo());
        Hook(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Hook(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
        Hook(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        Hook(typeof(Launcher), "SetDefault", new HostLauncher(host));
        Hook(typeof(Clipboard), "SetDefault", new HostClipboard(host));
        Hook(typeof(Vibration), "SetDefault", new HostVibration(host));
        Hook(typeof(Accelerometer), "SetDefault", host.Accelerometer);
        Hook(typeof(TextToSpeech), "SetDefault", new HostTextToSpeech(host));
    }

    private static void Hook(Type type, string method, params object[] args)
    {
        var m = type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            ?? throw new MissingMethodException(type.FullName, method);
        m.Invoke(null, args);
    }
}

/// <summary>Preferences: in memory, written to preferences.json in the data folder on every change.</summary>
internal sealed class HostPreferences : IPreferences
{
    private readonly string _file;
    public readonly Dictionary<string, object> Values = new();

    public HostPreferences(string dataDir)
    {
        _file = Path.Combine(dataDir, "preferences.json");
        if (!File.Exists(_file)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(_file));
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            var v = p.Value.GetProperty("value");
            object? value = p.Value.GetProperty("type").GetString() switch
            {
                "String" => v.GetString(),
                "Int32" => v.GetInt32(),
                "Int64" => v.GetInt64(),
                "Boolean" => v.GetBoolean(),
                "Double" => v.GetDouble(),
                "Single" => v.GetSingle(),
                "DateTime" => DateTime.FromBinary(v.GetInt64()),
                _ => null,
            };
            if (value != null) Values[p.Name] = value;
        }
    }

    private static string Key(string key, string? shared) => shared == null ? key : shared + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (Values) return Values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (Values) Values.Remove(Key(key, sharedName));
        Save();
    }

    public void Clear(string? sharedName = null)
    {
        lock (Values)
        {
            foreach (var k in Values.Keys.Where(k => sharedName == null ? !k.Contains('/') : k.StartsWith(sharedName + "/")).ToList())
                Values.Remove(k);
        }
        Save();
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (Values)
        {
            if (value is null) Values.Remove(Key(key, sharedName));
            else Values[Key(key, sharedName)] = value;
        }
        Save();
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        object? v;
        lock (Values)
            if (!Values.TryGetValue(Key(key, sharedName), out v)) return defaultValue;
        if (v is T t) return t;
        try { return (T)Convert.ChangeType(v, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)); }
        catch { return defaultValue; }
    }

    public void Save()
    {
        var root = new Dictionary<string, object>();
        lock (Values)
            foreach (var (k, v) in Values)
                root[k] = new { type = v.GetType().Name, value = v is DateTime d ? d.ToBinary() : v };
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>FileSystem: the app's package files are Resources/Raw beside NortaVan.dll; app data and cache under the data folder.</summary>
internal sealed class HostFileSystem(string dataDir) : IFileSystem
{
    private static string PackageDir =>
        Path.Combine(Path.GetDirectoryName(typeof(NortaVan.App).Assembly.Location)!, "Resources", "Raw");

    public string AppDataDirectory => Made(Path.Combine(dataDir, "data"));
    public string CacheDirectory => Made(Path.Combine(dataDir, "cache"));

    private static string Made(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string PackagePath(string filename) =>
        Path.Combine(PackageDir, filename.Replace('\\', '/').TrimStart('/'));

    public Task<Stream> OpenAppPackageFileAsync(string filename)
    {
        var path = PackagePath(filename);
        if (!File.Exists(path)) throw new FileNotFoundException($"app package file not found: {filename}", path);
        return Task.FromResult<Stream>(File.OpenRead(path));
    }

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
}

/// <summary>AppInfo: the app assembly's version 1.0.0.1 reads as VersionString "1.0" and BuildString "1".</summary>
internal sealed class HostAppInfo : IAppInfo
{
    private static readonly Version V = typeof(NortaVan.App).Assembly.GetName().Version ?? new Version(1, 0);
    public string PackageName => "com.nortavan.app";
    public string Name => "NortaVan";
    public string VersionString => $"{V.Major}.{V.Minor}";
    public Version Version => new(V.Major, V.Minor);
    public string BuildString => Math.Max(V.Revision, 0).ToString();
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Does nothing here, whereas MAUI opens the app's system settings page.
    /// </summary>
    public void ShowSettingsUI() { }
}

/// <summary>DeviceInfo: an Android phone (MAUI's Shell and WebView read the platform).</summary>
internal sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "Headless";
    public string Manufacturer => "NortaVan";
    public string Name => "headless phone";
    public string VersionString => "14";
    public Version Version => new(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>DeviceDisplay: a 1080x2340 phone screen at density 3, portrait.</summary>
internal sealed class HostDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    public DisplayInfo MainDisplayInfo => new(1080, 2340, 3, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);
    /// <summary>
    /// The display never changes here, so this event is never raised, unlike MAUI, which raises it
    /// on rotation or other display changes.
    /// </summary>
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

/// <summary>Connectivity: always on the Internet over Wi-Fi.</summary>
internal sealed class HostConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    /// <summary>
    /// This event is never raised here, while MAUI raises it when network access or profiles
    /// change.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

/// <summary>Launcher: prints "launch: URL" and records it.</summary>
internal sealed class HostLauncher(HeadlessApp host) : ILauncher
{
    /// <summary>
    /// Always true here, whereas MAUI checks whether some app can handle the URI.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        host.Record(host.Launched, uri.OriginalString);
        host.Print("launch: " + uri.OriginalString);
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File?.FullPath ?? "file:///"));
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// <summary>Clipboard: one text in memory.</summary>
internal sealed class HostClipboard(HeadlessApp host) : IClipboard
{
    public bool HasText => !string.IsNullOrEmpty(host.ClipboardText);
    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        host.ClipboardText = text;
        host.Print("clipboard: " + text);
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(host.ClipboardText);
}

/// <summary>Vibration: records each vibration's length.</summary>
internal sealed class HostVibration(HeadlessApp host) : IVibration
{
    public bool IsSupported => true;
    public void Vibrate() => Vibrate(TimeSpan.FromMilliseconds(500));

    public void Vibrate(TimeSpan duration)
    {
        host.Record(host.Vibrations, duration);
        host.Print($"vibrate: {duration.TotalMilliseconds} ms");
    }

    /// <summary>
    /// Does nothing in this stub, which never runs a vibration, whereas MAUI stops one in progress.
    /// </summary>
    public void Cancel() { }
}

/// <summary>TextToSpeech: records the text spoken.</summary>
internal sealed class HostTextToSpeech(HeadlessApp host) : ITextToSpeech
{
    /// <summary>
    /// Gives no locales here, whereas MAUI lists the voices the device offers.
    /// </summary>
    public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult(Enumerable.Empty<Locale>());

    /// <summary>
    /// Completes at once and ignores the options and the cancellation token, whereas MAUI's task
    /// ends when the speech finishes or is cancelled.
    /// </summary>
    public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
    {
        host.Record(host.Spoken, text);
        host.Print("speak: " + text);
        return Task.CompletedTask;
    }
}

/// <summary>Accelerometer: supported; readings and shakes are fed by the host (on the UI thread, as Android delivers them).</summary>
public sealed class HostAccelerometer : IAccelerometer
{
    public bool IsSupported => true;
    public bool IsMonitoring { get; private set; }
    public event EventHandler<AccelerometerChangedEventArgs>? ReadingChanged;
    public event EventHandler? ShakeDetected;
    /// <summary>
    /// The sensor speed is ignored here, whereas MAUI uses it to set how often readings arrive.
    /// </summary>
    public void Start(SensorSpeed sensorSpeed) => IsMonitoring = true;
    public void Stop() => IsMonitoring = false;

    /// <summary>Feeds one reading (in g) to the listeners, if monitoring.</summary>
    public void Feed(float x, float y, float z)
    {
        if (IsMonitoring) ReadingChanged?.Invoke(this, new AccelerometerChangedEventArgs(new AccelerometerData(x, y, z)));
    }

    /// <summary>A shake: a few strong readings, then ShakeDetected.</summary>
    public void Shake()
    {
        if (!IsMonitoring) return;
        foreach (var v in new[] { new Vector3(2.5f, 0, 1), new Vector3(-2.5f, 0, 1), new Vector3(2.5f, 0, 1) })
            Feed(v.X, v.Y, v.Z);
        ShakeDetected?.Invoke(this, EventArgs.Empty);
    }
}
