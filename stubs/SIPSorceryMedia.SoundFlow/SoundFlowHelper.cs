// Stand-in for the SIPSorceryMedia.SoundFlow package, written from 004's call sites
// (SoundFlowCallAudio.cs, VoicemailPlayer.cs, AudioDevicesPage.cs, SettingsViewModel.cs).
// Not the real package code.
using SoundFlow.Abstracts;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Enums;
using SoundFlow.Structs;
using SipAudioFormat = SIPSorceryMedia.Abstractions.AudioFormat;
using SipCodec = SIPSorceryMedia.Abstractions.AudioCodecsEnum;

namespace SIPSorceryMedia.SoundFlow;

/// <summary>The one SoundFlow engine the end points, sources and device lists share.</summary>
public static class SoundFlowHelper
{
    private static readonly object Gate = new();
    private static MiniAudioEngine? _engine;

    /// <summary>
    /// The shared MiniAudio engine, created on first use. Creating it throws where the native
    /// audio library cannot start; the next read tries again.
    /// </summary>
    public static MiniAudioEngine Engine
    {
        get
        {
            lock (Gate)
            {
                if (_engine is null || _engine.IsDisposed)
                    _engine = new MiniAudioEngine();
                return _engine;
            }
        }
    }

    /// <summary>How long opening a device may take before it counts as failed.</summary>
    internal static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The device called <paramref name="name"/>; null (the system default) when the name
    /// is null or no longer present.</summary>
    internal static DeviceInfo? Find(AudioEngine engine, string? name, bool capture)
    {
        if (string.IsNullOrEmpty(name)) return null;
        engine.UpdateAudioDevicesInfo();
        foreach (var info in capture ? engine.CaptureDevices : engine.PlaybackDevices)
            if (info.Name == name) return info;
        return null;
    }

    /// <summary>Mono 32-bit float at <paramref name="sampleRate"/>, the format every device is
    /// asked for; MiniAudio converts to and from the hardware's own format.</summary>
    internal static AudioFormat MonoFloat(int sampleRate) =>
        new() { Format = SampleFormat.F32, Channels = 1, Layout = ChannelLayout.Mono, SampleRate = sampleRate };

    /// <summary>RTP timestamp units per second: G.722 runs its RTP clock at 8 kHz although it
    /// samples at 16 kHz (RFC 3551).</summary>
    internal static int RtpClockRate(SipAudioFormat format) =>
        format.Codec == SipCodec.G722 ? 8000 : format.ClockRate;

    /// <summary>
    /// Runs <paramref name="open"/> off the caller's thread. If it takes longer than
    /// <see cref="OpenTimeout"/> this throws <see cref="TimeoutException"/>, and a device that
    /// opens later is handed to <paramref name="abandon"/>.
    /// </summary>
    internal static async Task<T> OpenAsync<T>(Func<T> open, Action<T> abandon)
    {
        var task = Task.Run(open);
        try
        {
            return await task.WaitAsync(OpenTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _ = task.ContinueWith(t => { try { abandon(t.Result); } catch { } },
                TaskContinuationOptions.OnlyOnRanToCompletion);
            throw new TimeoutException($"The audio device did not open within {OpenTimeout.TotalSeconds:0} s.");
        }
    }
}
