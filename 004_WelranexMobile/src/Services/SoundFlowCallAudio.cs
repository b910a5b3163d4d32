/*
 * Plays call audio through SoundFlow devices and negotiates codecs through a SIPSorcery encoder. A
 * ringer loop on its own device synthesises a two-tone ring and runs until its token is cancelled.
 * StartAsync opens the speaker first and then the microphone, and can then switch on echo
 * processing that uses the speaker as reference. Captured frames go to the callback and received
 * PCM goes to the speaker. The lock `_gate` guards the ring token and the endpoint fields, and
 * device tasks are awaited outside it.
 */
using System.Linq;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SoundFlow.Extensions.WebRtc.Apm;
using SIPSorceryMedia.SoundFlow;
using Welranex.Mobile.Core;
using Welranex.Mobile.Platforms.Windows;

namespace Welranex.Mobile.Services;

/// <summary>
/// Desktop call audio: device I/O (SoundFlow) + codec negotiation (SIPSorcery <see cref="AudioEncoder"/>).
/// The speaker and microphone endpoints are opened when a call starts and closed when it stops;
/// the ringer plays on its own device. When echo cancellation is enabled, WebRTC APM processing
/// runs on the microphone path with the speaker device as its far-end reference.
/// </summary>
public sealed class SoundFlowCallAudio : ICallAudio
{
    private readonly DesktopUiState _ui;
    private readonly IAudioRoute _route;

    private AudioEncoder? _encoder;               // codec negotiation + encode/decode
    private SoundFlowAudioSource? _source;        // microphone path
    private SoundFlowAudioEndPoint? _sink;        // speaker path
    private Action<byte[]>? _onCaptured;
    /// <summary>
    /// Volatile because Play and OnEncodedSample read it on audio threads without taking `_gate`.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// True only while the speaker started without error; Play checks it so it never writes to a
    /// dead sink.
    /// </summary>
    private bool _sinkUp;

    private CancellationTokenSource? _ringCts;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _toneGate = new(1, 1);

    public SoundFlowCallAudio(DesktopUiState ui, IAudioRoute route)
    {
        _ui   = ui;
        _route = route;
    }

    public event Action<string>? DeviceError;

    // ── ICallAudio ───────────────────────────────────────────────────────────────

    public Task StartRingingAsync()
    {
        CancellationToken ct;
        lock (_gate)
        {
            // A second start while ringing is ignored, so only one ring loop ever runs.
            if (_ringCts is not null) return Task.CompletedTask;
            _ringCts = new CancellationTokenSource();
            ct = _ringCts.Token;
        }
        _ = Task.Run(() => RingLoopAsync(ct));
        return Task.CompletedTask;
    }

    public Task StopRingingAsync()
    {
        CancellationTokenSource? cts;
        // The source is swapped out under the lock, so concurrent stops cancel and dispose it only
        // once.
        lock (_gate) { cts = _ringCts; _ringCts = null; }
        cts?.Cancel();
        cts?.Dispose();
        return Task.CompletedTask;
    }

    public void PlayKeyTone(char key) => WindowsKeyTones.Play(key);

    // ── Ringer (own device, 2 s on / 4 s off) ────────────────────────────────────

    private async Task RingLoopAsync(CancellationToken ct)
    {
        SoundFlowAudioEndPoint? ring = null;
        try
        {
            // This encoder has no linear or Opus formats because the sink format below is set to
            // PCMU.
            var codec = new AudioEncoder(includeLinearFormats: false, includeOpus: false);
            ring = new SoundFlowAudioEndPoint(_ui.RingerDeviceName, codec) { Volume = (float)(_ui.RingerVolume / 100.0) };
            ring.SetAudioSinkFormat(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU));
            await ring.StartAudioSink().ConfigureAwait(false);

            const double f1 = 440, f2 = 480, fs = 8000, amp = 7000;
            double p1 = 0, p2 = 0;
            // Phase steps in radians per sample, for example 2π·440/8000 ≈ 0.3456.
            double s1 = 2 * Math.PI * f1 / fs, s2 = 2 * Math.PI * f2 / fs;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!ct.IsCancellationRequested)
            {
                // Six-second cycle with the first two seconds on: at 7500 ms, 7500 % 6000 = 1500
                // is below 2000, so the tone plays; at 3000 ms it is silent.
                bool on = sw.ElapsedMilliseconds % 6000 < 2000;
                if (on)
                {
                    var frame = new byte[320];   // 20 ms of 16-bit PCM at 8 kHz
                    // 160 samples are written as little-endian pairs, low byte first.
                    for (int i = 0; i < 160; i++)
                    {
                        // Each sine peaks at 7000, so the sum stays within ±14000 and fits a short
                        // without clipping.
                        short v = (short)((Math.Sin(p1) + Math.Sin(p2)) * amp);
                        p1 += s1; p2 += s2;
                        frame[2 * i] = (byte)v; frame[2 * i + 1] = (byte)(v >> 8);
                    }
                    ring.PutAudioSample(frame);
                }
                // Paces one frame per 20 ms and keeps ticking in the silent part. Cancellation
                // throws here and ends the loop through the catch below.
                await Task.Delay(20, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { DeviceError?.Invoke($"Ringer unavailable: {ex.Message}"); }
        finally
        {
            // Runs on cancel and on failure alike, so the ring device is always closed and
            // disposed.
            try { if (ring is not null) await ring.CloseAudioSink().ConfigureAwait(false); } catch { }
            try { ring?.Dispose(); } catch { }
        }
    }

    // ── Call audio ───────────────────────────────────────────────────────────────

    public async Task StartAsync(Action<byte[]> onCapturedPcm16Mono16k, CancellationToken ct = default)
    {
        // The callback is stored before the running check, so a repeated start replaces it.
        _onCaptured = onCapturedPcm16Mono16k;
        bool micOk = await MicrophoneAccess.EnsureAsync().ConfigureAwait(false);
        _route.BeginCall();

        Task? srcStart = null, sinkStart = null;
        lock (_gate)
        {
            // Already running: keep the endpoints that are up.
            if (_running) return;
            // The flag is set before any device opens and is not reset on device errors, so
            // StopAsync is still needed to clean up.
            _running = true;
            // The encoder is kept across calls; StopAsync clears only the endpoints.
            _encoder ??= new AudioEncoder(includeLinearFormats: true, includeOpus: false);
            var wideband = WidebandFormat(_encoder);

            // Playback first: the sink is the mic path's far-end reference for AEC.
            try
            {
                _sink ??= new SoundFlowAudioEndPoint(_ui.SpeakerDeviceName, _encoder);
                _sink.SetAudioSinkFormat(wideband);
                // The start task is only captured here and awaited after the lock is released.
                sinkStart = _sink.StartAudioSink();
                _sinkUp = true;
            }
            catch (Exception ex) { _sinkUp = false; DeviceError?.Invoke($"Speaker unavailable: {ex.Message}"); }

            try
            {
                // With microphone access denied, the call keeps speaker-only audio.
                if (!micOk) DeviceError?.Invoke("Microphone access is off for Welranex — allow it in system settings.");
                else if (_source is null)
                {
                    _source = new SoundFlowAudioSource(_ui.MicrophoneDeviceName, _encoder, samplesPerFrame: 320);
                    // Handlers are attached only when a new source is created, so reuse never
                    // subscribes twice.
                    _source.OnAudioSourceEncodedSample += OnEncodedSample;
                    _source.OnAudioSourceError += msg => DeviceError?.Invoke($"Microphone error: {msg}");
                }
                if (micOk && _source is not null) { _source.SetAudioSourceFormat(wideband); srcStart = _source.StartAudio(); }
            }
            catch (Exception ex) { DeviceError?.Invoke($"Microphone unavailable: {ex.Message}"); }
        }
        // A late speaker failure clears `_sinkUp`, so Play goes back to dropping audio.
        if (sinkStart is not null) { try { await sinkStart.ConfigureAwait(false); } catch (Exception ex) { _sinkUp = false; DeviceError?.Invoke($"Speaker unavailable: {ex.Message}"); } }
        if (srcStart is not null) { try { await srcStart.ConfigureAwait(false); } catch (Exception ex) { DeviceError?.Invoke($"Microphone unavailable: {ex.Message}"); } }

        if (_ui.EchoCancellationEnabled)
        {
            try
            {
                SoundFlowAudioSource? source; SoundFlowAudioEndPoint? sink;
                // The endpoints are snapshotted under the lock because StopAsync may null them at
                // any time.
                lock (_gate) { source = _source; sink = _sink; }
                source?.EnableAudioProcessing(sink?.PlaybackDevice, enableNoiseSuppression: false,
                    noiseSuppressionLevel: NoiseSuppressionLevel.High, transientNoiseSuppression: true,
                    enableHighPassFilter: false, enableAutoGainControl: false, adaptDigital: true,
                    streamDelayMs: 40);
            }
            catch (Exception) { /* APM unavailable — keep audio unprocessed */ }
        }
    }

    private void OnEncodedSample(uint durationRtpUnits, byte[] encodedSample)
    {
        if (!_running || _encoder is not { } enc) return;
        // Decodes the encoded frame back to 16 kHz linear PCM before the bytes go to the callback.
        var pcm = enc.DecodeAudio(encodedSample, WidebandFormat(enc));
        _onCaptured?.Invoke(CallAudioFormat.ToBytes(pcm));
    }

    public void Play(byte[] pcm16Mono16k)
    {
        if (!_running || !_sinkUp) return;
        // Device errors during playback are swallowed, so a single bad write never ends the call.
        try { _sink?.PutAudioSample(pcm16Mono16k); } catch { }
    }

    // Claim the flag and detach the endpoints under the lock, then await their teardown
    // outside it so a slow device never holds the lock.
    public async Task StopAsync()
    {
        // The route is ended even when no call is running.
        _route.EndCall();
        Task? srcStop = null, sinkStop = null;
        SoundFlowAudioSource? src;
        SoundFlowAudioEndPoint? sink;
        lock (_gate)
        {
            if (!_running) return;
            _running = false;
            src = _source; _source = null;
            sink = _sink; _sink = null;
            _sinkUp = false;
            // Closing starts inside the lock; the tasks are awaited below, and disposal waits for
            // both to finish.
            try { srcStop = src?.CloseAudio(); } catch { }
            try { sinkStop = sink?.CloseAudioSink(); } catch { }
        }
        if (srcStop is not null) { try { await srcStop.ConfigureAwait(false); } catch { } }
        if (sinkStop is not null) { try { await sinkStop.ConfigureAwait(false); } catch { } }
        try { src?.Dispose(); } catch { }
        try { sink?.Dispose(); } catch { }
    }

    // 16 kHz linear PCM, the format both the speaker and microphone paths use.
    private static AudioFormat WidebandFormat(AudioEncoder encoder) =>
        encoder.SupportedFormats.First(f => f.Codec == AudioCodecsEnum.L16 && f.ClockRate == 16000);
}
