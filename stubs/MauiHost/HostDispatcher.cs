// Part of the MAUI platform host stand-in: the main-thread dispatcher (one dedicated thread running queued work).
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace MauiHost;

public sealed class HostDispatcher : IDispatcher
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;
    internal readonly ConcurrentDictionary<HostDispatcherTimer, byte> RunningTimers = new();

    public HostDispatcher(string threadName = "main")
    {
        thread = new Thread(Loop) { Name = threadName, IsBackground = true };
        thread.Start();
    }

    public Thread Thread => thread;
    public bool IsMainThread => Thread.CurrentThread == thread;
    public bool IsDispatchRequired => !IsMainThread;

    public bool Dispatch(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        Task.Delay(delay < TimeSpan.Zero ? TimeSpan.Zero : delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new HostDispatcherTimer(this);

    void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new HostSynchronizationContext(this));
        foreach (var action in queue.GetConsumingEnumerable())
        {
            // Exceptions from queued work are written to standard error and the loop goes on,
            // whereas on a MAUI platform an unhandled exception on the UI thread ends the app.
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine($"[MauiHost main thread] unhandled: {e}"); }
        }
    }
}

sealed class HostSynchronizationContext(HostDispatcher dispatcher) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => dispatcher.Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (dispatcher.IsMainThread) d(state);
        else HostPlatform.RunOnMain(() => d(state));
    }

    public override SynchronizationContext CreateCopy() => this;
}

sealed class HostDispatcherTimer(HostDispatcher dispatcher) : IDispatcherTimer
{
    readonly object gate = new();
    Timer? timer;
    TimeSpan interval;

    public TimeSpan Interval
    {
        get => interval;
        set { interval = value; lock (gate) timer?.Change(Period, Period); }
    }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler? Tick;

    TimeSpan Period => interval < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : interval;

    public void Start()
    {
        lock (gate)
        {
            if (IsRunning) return;
            IsRunning = true;
            dispatcher.RunningTimers[this] = 0;
            timer = new Timer(_ => dispatcher.Dispatch(OnTick), null, Period, Period);
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            if (!IsRunning) return;
            IsRunning = false;
            timer?.Dispose();
            timer = null;
            dispatcher.RunningTimers.TryRemove(this, out _);
        }
    }

    void OnTick()
    {
        if (!IsRunning) return;
        if (!IsRepeating) Stop();
        Tick?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Hands out the one main dispatcher for any thread, so bindings changed from workers still find it.</summary>
public sealed class HostDispatcherProvider(HostDispatcher dispatcher) : IDispatcherProvider
{
    public IDispatcher? GetForCurrentThread() => dispatcher;
}
