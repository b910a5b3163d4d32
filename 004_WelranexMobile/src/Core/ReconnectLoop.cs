namespace Welranex.Mobile.Core;

/// <summary>
/// Single-flight reconnect loop with exponential backoff: attempts while not connected, waits
/// 1 s, 2 s, 4 s ... up to 30 s between failures, and idles while connected until told the link
/// dropped. RetryNow, NotifyDisconnected and Poke cut a wait short; one attempt runs at a time.
/// </summary>
public sealed class ReconnectLoop(Func<CancellationToken, Task<bool>> attempt, Func<bool> isConnected)
{
    private static readonly TimeSpan MinDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(30);
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _wake = new(0);
    private Task _run = Task.CompletedTask;
    private TimeSpan _delay = MinDelay;

    /// <summary>Raised before each attempt.</summary>
    public event Action? Attempting;

    /// <summary>Raised after a failed attempt with the wait before the next one.</summary>
    public event Action<TimeSpan>? Waiting;

    public void Start() => _run = Task.Run(() => RunAsync(_cts.Token));

    public void Cancel() => _cts.Cancel();

    /// <summary>Cancels and waits out the attempt in flight, if any.</summary>
    public Task StopAsync()
    {
        _cts.Cancel();
        return _run;
    }

    public void RetryNow() => Wake();

    public void NotifyDisconnected() => Wake();

    /// <summary>A hint that the network came back: the backoff starts over.</summary>
    public void Poke()
    {
        _delay = MinDelay;
        Wake();
    }

    private void Wake()
    {
        lock (_wake)
        {
            if (_wake.CurrentCount == 0) _wake.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (isConnected())
                {
                    _delay = MinDelay;
                    await _wake.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }
                Attempting?.Invoke();
                bool ok;
                try
                {
                    ok = await attempt(ct).ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    ok = false;
                }
                if (ok || ct.IsCancellationRequested) continue;
                var delay = _delay;
                _delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxDelay.Ticks));
                Waiting?.Invoke(delay);
                await _wake.WaitAsync(delay, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // cancelled: the loop ends
        }
    }
}
