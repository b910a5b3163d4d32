namespace Welranex.Mobile.Services;

/// <summary>Call-media seam. Captured and played audio is 16-bit mono PCM.</summary>
public interface ICallAudio
{
    /// <summary>Start the mic→app loop, delivering each captured frame to
    /// <paramref name="onCapturedPcm16Mono16k"/>.</summary>
    Task StartAsync(Action<byte[]> onCapturedPcm16Mono16k, CancellationToken ct = default);

    /// <summary>Play received audio (app→speaker).</summary>
    void Play(byte[] pcm16Mono16k);
    Task StopAsync();

    /// <summary>A capture device failed; the argument describes the error. Default
    /// implementation raises nothing.</summary>
    event Action<string>? DeviceError { add { } remove { } }

    /// <summary>Local dial-pad confirmation tone for a key press. Default: no-op.</summary>
    void PlayKeyTone(char key) { }

    /// <summary>Incoming-call ringtone start/stop. Default: no-op.</summary>
    Task StartRingingAsync() => Task.CompletedTask;
    /// <summary>
    /// The ringing members return completed tasks by default, so awaiting them on an implementation
    /// that omits them finishes at once.
    /// </summary>
    Task StopRingingAsync() => Task.CompletedTask;
}
