/*
 * Builds test softphones around TunnelSession. ConnectAsync enrols a user on the server, connects
 * and waits for registration; CallAsync dials another Phone and answers from the callee side.
 * Event waits go through Once, which hooks a session event and completes a task on the first
 * matching value, or times out after Wait. The Phone also acts as the session's sound card:
 * StartAsync feeds a generated tone until StopAsync, and Play counts frames to release the tasks
 * created by Hear.
 */
using Welranex.Mobile.Services;
using Welranex.Tests.Server;

namespace Welranex.Tests.Calls;

/// <summary>
/// A softphone for the call tests: the app's TunnelSession on a device enrolled from the in-process
/// server, with a sound card that captures a 440 Hz tone in 20 ms frames and counts what it plays.
/// </summary>
public sealed class Phone : ICallAudio, IAsyncDisposable
{
    /// <summary>
    /// This is the timeout for every event and audio wait, so a missed event surfaces as a
    /// TimeoutException after 10 s instead of a hung test.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Holds the pending Hear waits, each with the played-frame count it needs. Access is guarded
    /// by locking the list itself.
    /// </summary>
    private readonly List<(int Count, TaskCompletionSource Done)> _waits = [];
    private CancellationTokenSource? _capture;
    private int _played;

    public Phone(DevConfig config)
    {
        Config = config;
        // The session gets this object as its audio device, so captured and played audio pass
        // through StartAsync and Play below.
        Session = new TunnelSession(this);
    }

    public DevConfig Config { get; }
    public TunnelSession Session { get; }
    public string Token => Config.ApiToken!;

    public static async Task<Phone> ConnectAsync(ServerFixture server, string user, string password, string? code = null)
    {
        var phone = new Phone(await server.EnrolAsync(user, password, code));
        // Subscribed before connecting, so a quick registration is not missed.
        var registered = phone.Status("Registered");
        await phone.Session.ConnectAsync(phone.Config);
        await registered;
        return phone;
    }

    /// <summary>Calls <paramref name="callee"/> at <paramref name="number"/>; returns once it answered.</summary>
    public async Task CallAsync(Phone callee, string number)
    {
        var ringing = callee.Incoming();
        var dial = Session.CallAsync(number);
        await ringing;
        await callee.Session.AnswerAsync();
        await dial.WaitAsync(Wait);
        Assert.True(Session.CallAnsweredAt is not null && callee.Session.CallAnsweredAt is not null);
    }

    /// <summary>The next time the call reaches <paramref name="state"/> (subscribe before causing it).</summary>
    public Task Next(CallState state) => Once<CallState>(h => Session.CallStateChanged += (s, _) => h(s), s => s == state);

    public Task<IncomingCallInfo> Incoming() => Once<IncomingCallInfo>(h => Session.IncomingCall += h, _ => true);

    public Task<string> Status(string prefix) => Once<string>(h => Session.StatusChanged += h, s => s.StartsWith(prefix));

    /// <summary>
    /// The handler is never removed. TrySetResult turns later matches into no-ops once the task has
    /// completed.
    /// </summary>
    private static Task<T> Once<T>(Action<Action<T>> subscribe, Func<T, bool> match)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => { if (match(v)) done.TrySetResult(v); });
        return done.Task.WaitAsync(Wait);
    }

    /// <summary>Completes once <paramref name="frames"/> more frames were played.</summary>
    public Task Hear(int frames = 10)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The target counts from the frames already played, so Hear(10) with 5 frames played
        // completes at 15.
        lock (_waits) _waits.Add((_played + frames, done));
        return done.Task.WaitAsync(Wait);
    }

    public Task StartAsync(Action<byte[]> onCaptured, CancellationToken ct = default)
    {
        var stop = _capture = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            for (var n = 0; !stop.IsCancellationRequested; n += 320)
            {
                // Each 20 ms frame holds 320 samples of a 440 Hz sine at amplitude 8000, computed
                // at 16000 samples/s. n carries the sample index across frames (0–319, then
                // 320–639), so the wave has no jump between frames.
                onCaptured(CallAudioFormat.ToBytes(Enumerable.Range(n, 320).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000.0))).ToArray()));
                await Task.Delay(20);
            }
        });
        return Task.CompletedTask;
    }

    public void Play(byte[] pcm)
    {
        lock (_waits)
        {
            _played++;
            // Completes every wait whose target has been reached, then removes those waits, all
            // under the same lock that Hear takes.
            foreach (var w in _waits.Where(w => w.Count <= _played)) w.Done.TrySetResult();
            _waits.RemoveAll(w => w.Count <= _played);
        }
    }

    public Task StopAsync()
    {
        _capture?.Cancel();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => Session.DisposeAsync();
}
