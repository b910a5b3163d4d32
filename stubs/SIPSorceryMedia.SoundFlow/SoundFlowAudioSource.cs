// Stand-in for the SIPSorceryMedia.SoundFlow package, written from 004's call sites
// (SoundFlowCallAudio.cs). Not the real package code.
using SIPSorcery.Media;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Extensions.WebRtc.Apm;
using SipAudioFormat = SIPSorceryMedia.Abstractions.AudioFormat;

namespace SIPSorceryMedia.SoundFlow;

/// <summary>
/// Captures from a SoundFlow capture device: float samples are mixed to mono, resampled to the
/// source format's clock rate, converted to 16-bit, cut into frames of samplesPerFrame, encoded
/// with the <see cref="AudioEncoder"/> and raised as <see cref="OnAudioSourceEncodedSample"/>.
/// </summary>
public sealed class SoundFlowAudioSource : IDisposable
{
    private readonly string? _deviceName;
    private readonly AudioEncoder _encoder;
    private readonly short[] _frame;
    private readonly object _gate = new();
    private SipAudioFormat _format;
    private AudioCaptureDevice? _device;
    private int _fill;
    private bool _closed;
    // Capture resampling: the next output sample lies _pos of the way from _prev to the next
    // input sample; each output advances _step input samples.
    private float _prev;
    private double _pos, _step = 1;
    // Real time since the device started, and samples emitted since: a device without a clock
    // (ALSA's null device) hands over samples as fast as they are taken, and the surplus is dropped.
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private long _emitted, _due;

    /// <param name="device">Capture device name; null for the system default.</param>
    public SoundFlowAudioSource(string? device, AudioEncoder encoder, int samplesPerFrame)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentOutOfRangeException.ThrowIfLessThan(samplesPerFrame, 1);
        _deviceName = device;
        _encoder = encoder;
        _frame = new short[samplesPerFrame];
    }

    /// <summary>One encoded frame and its length in RTP timestamp units.</summary>
    public event Action<uint, byte[]>? OnAudioSourceEncodedSample;

    /// <summary>A failure while capturing or encoding.</summary>
    public event Action<string>? OnAudioSourceError;

    public void SetAudioSourceFormat(SipAudioFormat audioFormat)
    {
        lock (_gate) { _format = audioFormat; _fill = 0; }
    }

    /// <summary>
    /// Would turn on WebRTC echo cancellation, noise suppression and gain control against the
    /// far-end <paramref name="referenceDevice"/>. No audio processing is served here, so
    /// captured audio passes through unchanged.
    /// </summary>
    public void EnableAudioProcessing(AudioDevice? referenceDevice, bool enableNoiseSuppression,
        NoiseSuppressionLevel noiseSuppressionLevel, bool transientNoiseSuppression, bool enableHighPassFilter,
        bool enableAutoGainControl, bool adaptDigital, int streamDelayMs)
    {
    }

    /// <summary>Opens the device off the caller's thread. A missing or failing device faults the
    /// task (or times it out after five seconds).</summary>
    public async Task StartAudio()
    {
        int rate = _format.ClockRate;
        lock (_gate)
        {
            if (_closed) throw new ObjectDisposedException(nameof(SoundFlowAudioSource));
            if (_device is not null) return;
        }
        if (rate <= 0) throw new InvalidOperationException("Set the audio source format before starting it.");

        var device = await SoundFlowHelper.OpenAsync(() => Open(rate), Teardown).ConfigureAwait(false);
        lock (_gate)
        {
            if (!_closed && _device is null) { _device = device; return; }
        }
        Teardown(device);
    }

    private AudioCaptureDevice Open(int rate)
    {
        var engine = SoundFlowHelper.Engine;
        var device = engine.InitializeCaptureDevice(SoundFlowHelper.Find(engine, _deviceName, capture: true),
            SoundFlowHelper.MonoFloat(rate));
        try
        {
            lock (_gate) { _step = (double)(device.Format.SampleRate > 0 ? device.Format.SampleRate : rate) / rate; _pos = 0; _fill = 0; _emitted = 0; _clock.Restart(); }
            int channels = Math.Max(device.Format.Channels, 1);
            device.OnAudioProcessed += (samples, _) => Captured(samples, channels);
            device.Start();
            return device;
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    // Runs on the audio thread: it must not throw.
    private void Captured(Span<float> samples, int channels)
    {
        var ready = new List<(uint, byte[])>(2);
        try
        {
            lock (_gate)
            {
                if (_closed) return;
                _due = (long)(_clock.Elapsed.TotalSeconds * _format.ClockRate) + 2 * _frame.Length;
                for (int i = 0; i + channels <= samples.Length; i += channels)
                {
                    float x = 0;
                    for (int c = 0; c < channels; c++) x += samples[i + c];
                    x /= channels;
                    for (; _pos < 1; _pos += _step)
                        Emit(_prev + (x - _prev) * (float)_pos, ready);
                    _pos -= 1;
                    _prev = x;
                }
            }
            // Raised outside the lock, so a handler may close or reconfigure the source.
            foreach (var (duration, encoded) in ready)
                OnAudioSourceEncodedSample?.Invoke(duration, encoded);
        }
        catch (Exception ex)
        {
            try { OnAudioSourceError?.Invoke(ex.Message); } catch { }
        }
    }

    private void Emit(float sample, List<(uint, byte[])> ready)
    {
        if (_emitted >= _due) return;
        _emitted++;
        _frame[_fill++] = (short)Math.Clamp(MathF.Round(sample * 32767f), short.MinValue, short.MaxValue);
        if (_fill < _frame.Length) return;
        _fill = 0;
        var encoded = _encoder.EncodeAudio((short[])_frame.Clone(), _format);
        uint duration = (uint)((long)_frame.Length * SoundFlowHelper.RtpClockRate(_format) / _format.ClockRate);
        ready.Add((duration, encoded));
    }

    /// <summary>Stops and releases the device off the caller's thread.</summary>
    public Task CloseAudio()
    {
        AudioCaptureDevice? device;
        lock (_gate) { device = _device; _device = null; _fill = 0; }
        return device is null ? Task.CompletedTask : Task.Run(() => Teardown(device));
    }

    public void Dispose()
    {
        AudioCaptureDevice? device;
        lock (_gate) { _closed = true; device = _device; _device = null; }
        if (device is not null) Teardown(device);
    }

    private static void Teardown(AudioCaptureDevice device)
    {
        try { device.Stop(); } catch { }
        try { device.Dispose(); } catch { }
    }
}
