// Part of the MAUI platform host stand-in: local working versions of the MAUI Essentials, kept under the data folder.
// SecureStorage is plain JSON on disk here: this is a local stand-in, not a secure store.
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace MauiHost;

static class JsonFile
{
    static readonly JsonSerializerOptions options = new() { WriteIndented = true };

    public static T Read<T>(string path) where T : new()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T(); }
        catch (JsonException e) { Console.Error.WriteLine($"[MauiHost] ignoring unreadable {path}: {e.Message}"); return new T(); }
    }

    public static void Write<T>(string path, T value)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, options));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>Preferences in preferences.json: { sharedName ("" = default): { key: invariant text } }.</summary>
sealed class HostPreferences(string path) : IPreferences
{
    readonly object gate = new();
    readonly Dictionary<string, Dictionary<string, string>> data = JsonFile.Read<Dictionary<string, Dictionary<string, string>>>(path);

    static readonly Type[] supported = [typeof(string), typeof(int), typeof(bool), typeof(long), typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset)];

    Dictionary<string, string>? Shared(string? sharedName, bool create)
    {
        var name = sharedName ?? "";
        if (!data.TryGetValue(name, out var d) && create) data[name] = d = new();
        return d;
    }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (gate) return Shared(sharedName, false)?.ContainsKey(key) == true;
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (gate) if (Shared(sharedName, false)?.Remove(key) == true) Save();
    }

    public void Clear(string? sharedName = null)
    {
        lock (gate) if (data.Remove(sharedName ?? "")) Save();
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        if (!supported.Contains(typeof(T))) throw new NotSupportedException($"Preferences do not support {typeof(T)}");
        lock (gate)
        {
            if (value is null) Shared(sharedName, false)?.Remove(key);
            else Shared(sharedName, true)![key] = value switch
            {
                DateTime dt => dt.ToBinary().ToString(CultureInfo.InvariantCulture),
                DateTimeOffset dto => dto.ToString("O", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()!,
            };
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        if (!supported.Contains(typeof(T))) throw new NotSupportedException($"Preferences do not support {typeof(T)}");
        string? text;
        lock (gate) if (Shared(sharedName, false)?.TryGetValue(key, out text) != true) return defaultValue;
        var inv = CultureInfo.InvariantCulture;
        object? result = typeof(T) switch
        {
            var t when t == typeof(string) => text,
            var t when t == typeof(int) => int.TryParse(text, inv, out var v) ? v : null,
            var t when t == typeof(bool) => bool.TryParse(text, out var v) ? v : null,
            var t when t == typeof(long) => long.TryParse(text, inv, out var v) ? v : null,
            var t when t == typeof(double) => double.TryParse(text, inv, out var v) ? v : null,
            var t when t == typeof(float) => float.TryParse(text, inv, out var v) ? v : null,
            var t when t == typeof(DateTime) => long.TryParse(text, inv, out var v) ? DateTime.FromBinary(v) : null,
            var t when t == typeof(DateTimeOffset) => DateTimeOffset.TryParse(text, inv, DateTimeStyles.RoundtripKind, out var v) ? v : null,
            _ => null,
        };
        return result is T r ? r : defaultValue;
    }

    void Save() => JsonFile.Write(path, data);
}

sealed class HostSecureStorage(string path) : ISecureStorage
{
    readonly object gate = new();
    readonly Dictionary<string, string> data = JsonFile.Read<Dictionary<string, string>>(path);

    public Task<string?> GetAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        lock (gate) return Task.FromResult(data.TryGetValue(key, out var v) ? v : null);
    }

    public Task SetAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        lock (gate) { data[key] = value; JsonFile.Write(path, data); }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (gate)
        {
            if (!data.Remove(key)) return false;
            JsonFile.Write(path, data);
            return true;
        }
    }

    public void RemoveAll()
    {
        lock (gate) { data.Clear(); JsonFile.Write(path, data); }
    }
}

sealed class HostDeviceInfo(string idiom) : IDeviceInfo
{
    bool Desktop => idiom is not ("phone" or "tablet");
    /// <summary>
    /// Model, manufacturer, version and platform are fixed values chosen only by idiom here,
    /// whereas MAUI's DeviceInfo reports the running device.
    /// </summary>
    public string Model => Desktop ? "MauiHost Desktop" : "MauiHost " + (idiom == "phone" ? "Phone" : "Tablet");
    public string Manufacturer => "Welranex";
    public string Name => Environment.MachineName;
    public string VersionString => Desktop ? "10.0.19041.0" : "14";
    public Version Version => Desktop ? new Version(10, 0, 19041, 0) : new Version(14, 0);
    public DevicePlatform Platform => Desktop ? DevicePlatform.WinUI : DevicePlatform.Android;
    public DeviceIdiom Idiom => idiom switch { "phone" => DeviceIdiom.Phone, "tablet" => DeviceIdiom.Tablet, _ => DeviceIdiom.Desktop };
    public DeviceType DeviceType => DeviceType.Physical;
}

sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "com.welranex.mobile";
    public string Name => "Welranex";
    public string VersionString => "1.0.0";
    public Version Version => new(1, 0, 0);
    public string BuildString => "1";
    /// <summary>
    /// Does nothing in this stub, unlike MAUI's AppInfo, which opens the app's settings page.
    /// </summary>
    public void ShowSettingsUI() { }
    /// <summary>
    /// Always light here, unlike MAUI, which reports the system's current theme.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

sealed class HostFileSystem : IFileSystem
{
    public HostFileSystem(string dataDirectory)
    {
        AppDataDirectory = Directory.CreateDirectory(Path.Combine(dataDirectory, "appdata")).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataDirectory, "cache")).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    static string PackagePath(string filename)
    {
        ArgumentNullException.ThrowIfNull(filename);
        return Path.Combine(AppContext.BaseDirectory, filename.Replace('\\', '/').TrimStart('/'));
    }

    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
}

sealed class HostLauncher(string logPath) : ILauncher
{
    static readonly string[] schemes = ["http", "https", "mailto", "tel", "sip"];
    readonly object gate = new();

    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(schemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// Every URI is appended to the log file and the Launched list and reported as opened, with no
    /// scheme check, rather than handed to the system to open as MAUI does.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri) => Task.FromResult(Record(uri.OriginalString));
    public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(Record(new Uri(request.File?.FullPath ?? throw new ArgumentException("no file", nameof(request))).AbsoluteUri));
    public async Task<bool> TryOpenAsync(Uri uri) => await CanOpenAsync(uri) && Record(uri.OriginalString);

    bool Record(string uri)
    {
        lock (gate) File.AppendAllText(logPath, uri + Environment.NewLine);
        HostPlatform.RecordLaunch(uri);
        return true;
    }
}

sealed class HostClipboard : IClipboard
{
    /// <summary>
    /// Text lives only in this object, unlike MAUI's Clipboard, which uses the system clipboard
    /// shared with other apps.
    /// </summary>
    volatile string? text;
    public bool HasText => !string.IsNullOrEmpty(text);
    public Task<string?> GetTextAsync() => Task.FromResult(text);
    public Task SetTextAsync(string? value)
    {
        text = value;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }
    public event EventHandler<EventArgs>? ClipboardContentChanged;
}

sealed class HostConnectivity : IConnectivity
{
    /// <summary>
    /// Always reports Internet over Ethernet and never raises ConnectivityChanged, as adding a
    /// handler keeps nothing; MAUI reports the device's actual network state and its changes.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}
