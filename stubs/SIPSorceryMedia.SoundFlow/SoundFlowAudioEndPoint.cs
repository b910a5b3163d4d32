// Stand-in for the SIPSorceryMedia.SoundFlow package, written from 004's call sites
// (SoundFlowCallAudio.cs, VoicemailPlayer.cs). Not the real package code.
using SIPSorcery.Media;
using SoundFlow.Abstracts;
using SoundFlow.Abstracts.Devices;
using SipAudioFormat = SIPSorceryMedia.Abstractions.AudioFormat;
using SfAudioFormat = SoundFlow.Structs.AudioFormat;

namespace SIPSorceryMedia.SoundFlow;

/// <summary>
/// Plays 16-bit little-endian mono PCM on a SoundFlow playback device. Samples are queued at the
/// sink format's clock rate and pulled by the device's mixer, resampled to the device rate and
/// scaled by <see cref="Volume"/>. The queue holds at most one second; older samples are dropped.
/// </summary>
public sealed class SoundFlowAudioEndPoint : IDisposable
{
    private readonly string? _deviceName;
    private readonly object _gate = new();
    private readonly Queue<float> _queue = new();
    private SipAudioFormat _format;
    private AudioPlaybackDevice? _device;
    private QueuePlayer? _player;
    private bool _closed;
    // Playback resampling: output falls _pos of the way from _prev to _next, and advances _step
    // source samples per device sample.
    private float _prev, _next;
    private double _pos, _step = 1;

    /// <param name="device">Playback device name; null for the system default.</param>
    /// <param name="encoder">Accepted for the SIPSorcery shape; samples arrive already as PCM.</param>
    public SoundFlowAudioEndPoint(string? device, AudioEncoder encoder)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        _deviceName = device;
    }

    /// <summary>Gain applied to every sample, 1 = unchanged.</summary>
    public float Volume { get; set; } = 1f;

    /// <summary>The open playback device, or null before start and after close.</summary>
    public AudioPlaybackDevice? PlaybackDevice => _device;

    public void SetAudioSinkFormat(SipAudioFormat audioFormat) => _format = audioFormat;

    /// <summary>Opens the device off the caller's thread. A missing or failing device faults the
    /// task (or times it out after five seconds).</summary>
    public async Task StartAudioSink()
    {
        int rate = _format.ClockRate;
        lock (_gate)
        {
            if (_closed) throw new ObjectDisposedException(nameof(SoundFlowAudioEndPoint));
            if (_device is not null) return;
        }
        if (rate <= 0) throw new InvalidOperationException("Set the audio sink format before starting it.");

        var (device, player) = await SoundFlowHelper.OpenAsync(() => Open(rate), p => Teardown(p.Item1, p.Item2))
            .ConfigureAwait(false);
        lock (_gate)
        {
            if (!_closed && _device is null) { (_device, _player) = (device, player); return; }
        }
        Teardown(device, player);
    }

    private (AudioPlaybackDevice, QueuePlayer) Open(int rate)
    {
        var engine = SoundFlowHelper.Engine;
        var device = engine.InitializePlaybackDevice(SoundFlowHelper.Find(engine, _deviceName, capture: false),
            SoundFlowHelper.MonoFloat(rate));
        try
        {
            lock (_gate) { _step = (double)rate / (device.Format.SampleRate > 0 ? device.Format.SampleRate : rate); }
            var player = new QueuePlayer(engine, device.Format, this);
            device.MasterMixer.AddComponent(player);
            device.Start();
            return (device, player);
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    /// <summary>Queues 16-bit little-endian mono samples at the sink format's clock rate.</summary>
    public void PutAudioSample(byte[] pcm16le)
    {
        int limit = Math.Max(_format.ClockRate, 8000);
        lock (_gate)
        {
            for (int i = 0; i + 1 < pcm16le.Length; i += 2)
                _queue.Enqueue((short)(pcm16le[i] | pcm16le[i + 1] << 8) / 32768f);
            while (_queue.Count > limit) _queue.Dequeue();
        }
    }

    // Runs on the audio thread: it must not throw.
    private void Fill(Span<float> buffer, int channels)
    {
        float volume = Volume;
        lock (_gate)
        {
            for (int f = 0; f + channels <= buffer.Length; f += channels)
            {
                while (_pos >= 1)
                {
                    _prev = _next;
                    _next = _queue.Count > 0 ? _queue.Dequeue() : 0f;
                    _pos -= 1;
                }
                float s = Math.Clamp((_prev + (_next - _prev) * (float)_pos) * volume, -1f, 1f);
                _pos += _step;
                buffer.Slice(f, channels).Fill(s);
            }
        }
    }

    /// <summary>Stops and releases the device off the caller's thread.</summary>
    public Task CloseAudioSink()
    {
        AudioPlaybackDevice? device; QueuePlayer? player;
        lock (_gate)
        {
            (device, player) = (_device, _player);
            (_device, _player) = (null, null);
            _queue.Clear();
        }
        return device is null ? Task.CompletedTask : Task.Run(() => Teardown(device, player));
    }

    public void Dispose()
    {
        AudioPlaybackDevice? device; QueuePlayer? player;
        lock (_gate)
        {
            _closed = true;
            (device, player) = (_device, _player);
            (_device, _player) = (null, null);
            _queue.Clear();
        }
        if (device is not null) Teardown(device, player);
    }

    private static void Teardown(AudioPlaybackDevice device, QueuePlayer? player)
    {
        try { device.Stop(); } catch { }
        try { if (player is not null) device.MasterMixer.RemoveComponent(player); } catch { }
        try { player?.Dispose(); } catch { }
        try { device.Dispose(); } catch { }
    }

    /// <summary>The mixer input that pulls from the end point's queue.</summary>
    private sealed class QueuePlayer(AudioEngine engine, SfAudioFormat format, SoundFlowAudioEndPoint owner)
        : SoundComponent(engine, format)
    {
        protected override void GenerateAudio(Span<float> buffer, int channels)
        {
            try { owner.Fill(buffer, Math.Max(channels, 1)); } catch { buffer.Clear(); }
        }
    }
}
