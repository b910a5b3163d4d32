using Welranex.Mobile.Services.Push;

namespace Welranex.Mobile.Services;

/// <summary>
///   Push registration for incoming calls: the status line for the settings page, and turning push off at the
///   push gateway and the PBX.
/// </summary>
public sealed class PushRegistrations
{
    private readonly ConfigStore _store;
    private readonly PbxApiClient _api;
    private readonly PushGatewayDeviceClient _gateway = new(Http, PushGatewayDeviceClient.DefaultGateways);

    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cached after the first read; UnregisterLockedAsync resets both to null so a removed secret
    /// is not reused.
    /// </summary>
    private static string? s_secret, s_payloadKey;     // this device's SecureStorage entries, cached

    /// <summary>This device's push secret (SecureStorage-backed).</summary>
    private static async Task<string?> SecretAsync() =>
        s_secret ??= await SecureStorage.Default.GetAsync("welranex.push.secret").ConfigureAwait(false);
    /// <summary>
    /// Set under the gate when push is turned off.
    /// </summary>
    private volatile bool _disabled;

    public PushRegistrations(IServiceProvider services, ConfigStore store, PbxApiClient pbx)
    {
        _store = store; _api = pbx;
    }

    public event Action? Changed;

    /// <summary>Status line for the settings page.</summary>
    public string StatusText =>
        Preferences.Default.Get("welranex.push.status", "Not available on this device");

    private static readonly TimeSpan RenewWhenLeft = TimeSpan.FromHours(12);

    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Does nothing yet; force is ignored.
    /// </summary>
    public async Task EnsureAsync(bool force = false)
    {
        await Task.CompletedTask;
    }

    /// <summary>Off: tell the gateway and the PBX to forget the device (best effort), then clear the local
    ///   registration.</summary>
    public async Task DisableAsync()
    {
        // The gate serializes teardown so two disable calls never clear state while the other is
        // still unregistering.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { _disabled = true; await UnregisterLockedAsync().ConfigureAwait(false); }
        finally { _gate.Release(); }
        // Raised after the gate is released, so handlers can call back into this class without
        // waiting on it.
        Changed?.Invoke();
    }

    private async Task UnregisterLockedAsync()
    {
        try
        {
            // Both teardowns in parallel, capped at ten seconds.
            await Task.WhenAll(UnregisterFromGatewayAsync(), UnregisterFromPbxAsync())
                              .WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (Exception) { /* best effort: local state is cleared below regardless */ }
        // Local removal runs even when either remote call fails or the ten-second cap expires.
        SecureStorage.Default.Remove("welranex.push.secret");
        SecureStorage.Default.Remove("welranex.push.payloadkey");
        s_secret = null; s_payloadKey = null;
        Preferences.Default.Remove("welranex.push.lease");
        Preferences.Default.Remove("welranex.push.leaseIssued");
        Preferences.Default.Remove("welranex.push.armed");
        // Removing the status makes StatusText fall back to "Not available on this device".
        Preferences.Default.Remove("welranex.push.status");
    }

    /// <summary>Forget the device at the push gateway.</summary>
    private async Task UnregisterFromGatewayAsync()
    {
        // Read before the entry is removed below; with no stored secret the gateway is not
        // contacted.
        var secret = await SecretAsync().ConfigureAwait(false);
        if (!string.IsNullOrEmpty(secret))
            await _gateway.UnregisterAsync(PushIdentity.FromSecret(secret!), System.Threading.CancellationToken.None).ConfigureAwait(false);
    }

    private async Task UnregisterFromPbxAsync()
    {
        var stored = await _store.LoadAsync().ConfigureAwait(false);
        var cfg = stored?.Config;
        // The PBX is only told when a non-empty API token is stored.
        if (cfg is { ApiToken.Length: > 0 })
            await _api.UnregisterPushAsync(stored!.BaseUrl, cfg!.ApiToken).ConfigureAwait(false);
    }
}
