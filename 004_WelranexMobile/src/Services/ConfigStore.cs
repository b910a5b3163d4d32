using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Welranex.Mobile.Services;

/// <summary>
/// The device config's client secret lives in SecureStorage. When
/// SecureStorage is missing or wedged, this app falls back to a small
/// Protect/Unprotect blob in app data. Only the non-secret active server host
/// (<c>system.baseUrl</c>) and the theme choice stay in Preferences.
/// </summary>
public sealed class ConfigStore
{
    /// <summary>The last loaded config, reused only while its server URL is
    /// still the active one; dropped on every save and clear.</summary>
    private StoredConfig? _cached;

    private static string FallbackPath =>
        Path.Combine(FileSystem.AppDataDirectory, "device.config.dat");

    /// <summary>
    /// True when an active server host is remembered — a per-account device
    /// token may still need to be ensured first (see <c>RealPbxData.HasLiveFeedsAsync</c>).
    /// </summary>
    public bool HasConfig
        => Preferences.Default.ContainsKey("welranex.system.baseUrl");

    /// <summary>Gets the remembered server's configured server URL, or
    /// null if never set.</summary>
    public string? BaseUrl
        => Preferences.Default.Get<string?>("welranex.system.baseUrl", null);

    /// <summary>
    /// The server's host/domain for display as metadata (chips, picker rows)
    /// — <c>new Uri(baseUrl).Host</c>, so <c>http://domain:88</c> shows as
    /// just the domain. Falls back to the raw string if it isn't a parseable
    /// absolute URI at all (defensive, not expected in practice).
    /// </summary>
    public static string HostOf(string? baseUrl)
        => !string.IsNullOrEmpty(baseUrl) && Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            ? uri.Host
            : baseUrl ?? string.Empty;

    /// <summary>Opens <paramref name="path"/> on the configured server's own
    /// domain (e.g. "/help") in the platform's own browser — never an inline
    /// HTML dialog (a big inline sheet is exactly what
    /// "system content goes on the server site, not a native dialog" bans).
    /// No-ops when no server is configured at all.</summary>
    public async Task OpenSystemPathAsync(string path)
    {
        var baseUrl = BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
        {
            return;
        }
        try
        {
            await Launcher.Default.OpenAsync(baseUrl.TrimEnd('/') + path);
        }
        catch (Exception)
        {
            // no-op — the OS will refuse to open a URI with no handler, and
            // the tile simply doesn't navigate rather than crashing the app.
        }
    }

    /// <summary>The user's chosen theme: "System", "Light", or "Dark".
    /// Defaults to "System" (follow the OS) when nothing has been chosen yet.</summary>
    public string ThemeSetting
    {
        get => Preferences.Default.Get("welranex.ui.theme", "System");
        set => Preferences.Default.Set("welranex.ui.theme", value);
    }

    /// <summary>Loads the account config for the remembered active server, or null.</summary>
    public async Task<StoredConfig?> LoadAsync()
    {
        var baseUrl = BaseUrl;
        if (string.IsNullOrEmpty(baseUrl))
        {
            return null;
        }
        var cached = _cached;
        // The cache is only reused for the same active server. After a switch, the secret is read
        // again.
        if (cached is not null && cached.BaseUrl == baseUrl)
        {
            return cached;
        }
        var json = await ReadSecretAsync();
        if (string.IsNullOrEmpty(json))
        {
            // A missing or empty secret means unconfigured.
            return null;
        }
        try
        {
            // Cached only after a successful parse. A malformed secret is re-read and re-parsed on
            // every call.
            return _cached = new StoredConfig(DevConfig.Parse(json), baseUrl);
        }
        catch (Exception)
        {
            // malformed — treat as unconfigured
            return null;
        }
    }

    /// <summary>
    /// Writes the account config secret and remembers this server as the
    /// active one — always-set on every successful provisioning call (login or
    /// register), never write-once.
    /// </summary>
    public async Task SaveAsync(DevConfig config, string baseUrl)
    {
        // The cache is dropped first, so the next LoadAsync reads the new secret.
        _cached = null;
        await WriteSecretAsync(config.Serialize());
        // Written after the secret. If both storage routes throw, the exception propagates and the
        // active server stays unchanged.
        Preferences.Default.Set("welranex.system.baseUrl", baseUrl);
    }

    /// <summary>
    /// Data-only: the secret, the host string, and nothing else. No local
    /// per-server state.
    /// </summary>
    public Task ClearAsync()
    {
        _cached = null;
        // Remove (not Set(null)): the platform storage backings delete the
        // key outright.
        Preferences.Default.Remove("welranex.system.baseUrl");
        // Each removal has its own try, so one failing store doesn't block the other.
        try { SecureStorage.Default.Remove("welranex.device.config"); } catch (Exception) { }
        try { if (File.Exists(FallbackPath)) File.Delete(FallbackPath); } catch (Exception) { }
        return Task.CompletedTask;
    }

    private static async Task<string?> ReadSecretAsync()
    {
        try
        {
            var s = await SecureStorage.Default.GetAsync("welranex.device.config");
            // An empty SecureStorage value falls through to the fallback file.
            if (!string.IsNullOrEmpty(s)) return s;
        }
        catch (Exception) { }
        try
        {
            if (!File.Exists(FallbackPath)) return null;
            var bytes = await File.ReadAllBytesAsync(FallbackPath);
            return Decode(bytes);
        }
        catch (Exception) { return null; }
    }

    private static async Task WriteSecretAsync(string json)
    {
        try
        {
            await SecureStorage.Default.SetAsync("welranex.device.config", json);
            // Deleting the blob after a secure write stops a later SecureStorage failure from
            // reading an outdated secret.
            try { if (File.Exists(FallbackPath)) File.Delete(FallbackPath); } catch { }
            return;
        }
        catch (Exception)
        {
            // SecureStorage unavailable/wedged — app-data blob instead.
        }
        await File.WriteAllBytesAsync(FallbackPath, Encode(json));
    }

    /// <summary>
    /// DPAPI with CurrentUser scope and no extra entropy. Only the same Windows user can unprotect
    /// the blob.
    /// </summary>
    private static byte[] Encode(string json)
        => ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);

    private static string Decode(byte[] bytes)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
}

/// <summary>
/// Account config for one remembered server. <paramref name="BaseUrl"/> is the
/// server URL the <see cref="Config"/>'s secret belongs to.
/// </summary>
public sealed record StoredConfig(DevConfig Config, string BaseUrl);
