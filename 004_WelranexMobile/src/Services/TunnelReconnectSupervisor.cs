using System;
using System.Threading;
using System.Threading.Tasks;
using Welranex.Mobile.Core;

namespace Welranex.Mobile.Services;

/// <summary>
/// App-lifetime auto-reconnect. Watches the tunnel session for disconnects, plus network-change
/// hints from Microsoft.Maui.Networking, and keeps retrying through a <see cref="ReconnectLoop"/>
/// until the tunnel is back, the user signs out, or access is revoked.
/// </summary>
public sealed class TunnelReconnectSupervisor : IAsyncDisposable
{
    private readonly TunnelSession _session;
    private readonly ConfigStore _store;
    private readonly RealPbxData _pbxData;
    private readonly object _gate = new();

    private ReconnectLoop? _loop;

    public TunnelReconnectSupervisor(TunnelSession session, ConfigStore store, RealPbxData pbxData)
    {
        _session = session;
        _store = store;
        _pbxData = pbxData;

        _session.Disconnected += OnTunnelDisconnected;
        _pbxData.AccessRevoked += OnAccessRevoked;
        try
        {
            Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        }
        catch (Exception)
        {
            // Connectivity hints are optional: the Disconnected handler already covers the
            // visible failure mode, so without them the loop just relies on its own retries.
        }
    }

    /// <summary>
    /// Short text for the pending retry, if any. Null when not counting down.
    /// </summary>
    public string? PendingRetryText { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// True while a reconnect loop is armed.
    /// </summary>
    public bool IsSupervising => ActiveLoop is not null;

    public bool IsRetryScheduled => PendingRetryText is not null;

    private ReconnectLoop? ActiveLoop
    {
        get
        {
            lock (_gate)
                return _loop;
        }
    }

    /// <summary>
    /// Starts retrying against <paramref name="config"/>, replacing (and cancelling) any loop that
    /// is already running.
    /// </summary>
    public void Start(DevConfig config)
    {
        var loop = new ReconnectLoop(
            ct => AttemptAsync(config, ct),
            () => _session.IsConnected);

        loop.Attempting += () => SetRetryText(null);
        loop.Waiting += delay =>
        {
            // Rounds to whole seconds with a floor of 1, so a 0.3 s delay shows "Reconnecting in
            // 1s…" rather than 0s, and 2.6 s shows 3s.
            var seconds = Math.Max(1, (int)Math.Round(delay.TotalSeconds));
            SetRetryText($"Reconnecting in {seconds}s…");
        };

        ReconnectLoop? previous;
        // The swap happens under the lock so concurrent Start/StopAsync calls leave exactly one
        // loop in charge; the old loop is cancelled outside the lock.
        lock (_gate)
        {
            previous = _loop;
            _loop = loop;
        }

        if (previous is not null)
        {
            previous.Cancel();
            previous.StopAsync(); // fire-and-forget: the new loop is already the one in charge
        }

        loop.Start();
    }

    /// <summary>Cancels the active loop (if any) and waits for it to finish. Safe to await even
    /// when not retrying — no-ops.</summary>
    public Task StopAsync()
    {
        ReconnectLoop? loop;
        lock (_gate)
        {
            loop = _loop;
            _loop = null;
        }

        SetRetryText(null);
        // Returns the loop's own stop task, so awaiting it also waits out any in-flight attempt.
        return loop?.StopAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Foreground-return / network-change hint: if a reconnect loop is already running, retry it
    /// immediately rather than waiting out the current backoff delay. Otherwise loads the saved
    /// connection and either makes a single <see cref="TunnelSession.ConnectAsync"/> attempt (when
    /// access was revoked) or starts a new loop. Returns null, or a short user-facing reason.
    /// </summary>
    public async Task<string?> ReconnectNowAsync()
    {
        var loop = ActiveLoop;
        // When access is revoked, the armed loop is not used, because its attempts would stand
        // down immediately. The code falls through to a one-off attempt instead.
        if (loop is not null && !_pbxData.IsAccessRevoked)
        {
            loop.RetryNow(); // shortcuts the countdown; the loop's own single-flight guard makes a redundant attempt harmless
            return null;
        }

        var stored = await _store.LoadAsync();
        if (stored is null)
            return "No saved connection — sign in again.";

        // Makes one direct attempt without starting a loop. AttemptAsync refuses to retry while
        // access is revoked.
        if (_pbxData.IsAccessRevoked)
        {
            try
            {
                await _session.ConnectAsync(stored.Config);
            }
            catch (Exception ex)
            {
                return "Reconnect failed: " + ex.Message;
            }

            return null;
        }

        Start(stored.Config);
        return null;
    }

    private async Task<bool> AttemptAsync(DevConfig config, CancellationToken ct)
    {
        // Checked on every attempt, so a sign-out or revocation between retries ends the loop
        // instead of reconnecting with stale credentials.
        if (!_store.HasConfig || _pbxData.IsAccessRevoked)
        {
            // Stand down: either the user signed out mid-cycle, or access was revoked. Neither
            // is recoverable by retrying with the same credentials.
            ActiveLoop?.Cancel();
            SetRetryText(null);
            return false;
        }

        await _session.ConnectAsync(config, ct);
        // Success is judged by the session's state after the call, not by ConnectAsync completing.
        return _session.IsConnected;
    }

    private void OnTunnelDisconnected()
    {
        if (!_store.HasConfig)
        {
            // A user-initiated disconnect (sign-out / switching servers) races with the session's
            // own Disconnected event — stop retrying rather than immediately fighting it.
            StopAsync();
            return;
        }

        // With no armed loop this does nothing; a disconnect alone never starts supervising.
        ActiveLoop?.NotifyDisconnected();
    }

    private void OnAccessRevoked() => StopAsync();

    private void OnConnectivityChanged(object? sender, Microsoft.Maui.Networking.ConnectivityChangedEventArgs e)
    {
        // Only a transition to Internet access is worth acting on.
        if (e.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
            return;

        ActiveLoop?.Poke();
    }

    private void SetRetryText(string? text)
    {
        // Attempting clears the text before every try, so this guard avoids firing Changed when
        // nothing changed.
        if (PendingRetryText == text)
            return;

        PendingRetryText = text;
        Changed?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribes first so no event handler touches the loop while it is being stopped.
        _session.Disconnected -= OnTunnelDisconnected;
        _pbxData.AccessRevoked -= OnAccessRevoked;
        try
        {
            Microsoft.Maui.Networking.Connectivity.Current.ConnectivityChanged -= OnConnectivityChanged;
        }
        catch
        {
        }

        await StopAsync();
    }
}
