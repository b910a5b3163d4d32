using System;
using System.Threading;
using System.Threading.Tasks;
using Welranex.Mobile.Core;
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.SoundFlow;

namespace Welranex.Mobile.Services;

/// <summary>
/// Plays a voicemail's WAV recording through the device's audio output: the recording is converted
/// to 8 kHz 16-bit mono PCM and paced into a SoundFlow audio sink in 20 ms frames on a background
/// task.
/// </summary>
public sealed class VoicemailPlayer
{
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Starts playing <paramref name="wavBytes"/> on a background task, stopping any earlier
    /// playback first. Returns null on success, or a short user-facing reason on failure.
    /// </summary>
    public string? Start(byte[] wavBytes, Action onFinished)
    {
        // Validation happens before Stop, so a bad or empty recording leaves current playback
        // running.
        if (!WavAudio.TryGetPcm16Mono8k(wavBytes, out var pcm, out var error))
            return error;

        if (pcm.Length == 0)
            return "Empty recording.";

        Stop();

        // Each playback owns its own source; PlayLoopAsync disposes it when done.
        var gen = new CancellationTokenSource();
        lock (_gate)
        {
            _cts = gen;
        }

        _ = Task.Run(() => PlayLoopAsync(pcm, gen, onFinished));
        return null;
    }

    public void Stop()
    {
        CancellationTokenSource? old;
        lock (_gate)
        {
            old = _cts;
            _cts = null;
        }

        try
        {
            old?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task PlayLoopAsync(byte[] pcm, CancellationTokenSource cts, Action onFinished)
    {
        var ct = cts.Token;
        var finished = false;
        SoundFlowAudioEndPoint? sink = null;

        try
        {
            try
            {
                var encoder = new AudioEncoder(false, false);
                sink = new SoundFlowAudioEndPoint(null, encoder);
                sink.SetAudioSinkFormat(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU));
                await sink.StartAudioSink().ConfigureAwait(false);

                // 320 bytes is 160 samples × 2 bytes, or 20 ms at 8 kHz. A 1 s recording (16000
                // bytes) is 50 frames.
                for (var i = 0; i < pcm.Length && !ct.IsCancellationRequested; i += 320)
                {
                    var frame = new byte[320];
                    // The final partial frame is zero-padded: 1000 bytes gives frames at 0, 320,
                    // 640 and 960, and the last copies 40 bytes.
                    Array.Copy(pcm, i, frame, 0, Math.Min(320, pcm.Length - i));
                    sink.PutAudioSample(frame);
                    await Task.Delay(20, ct).ConfigureAwait(false);
                }

                // SoundFlow's own queue still holds whatever we just enqueued; give it time to
                // drain before closing the sink.
                await Task.Delay(200, ct).ConfigureAwait(false);
                finished = true;
            }
            catch (OperationCanceledException)
            {
                // Stopped or restarted: tear down without signalling completion.
            }
            catch
            {
                // A playback failure still ends the playback, so the caller is told it finished.
                finished = true;
            }
        }
        finally
        {
            try
            {
                if (sink is not null)
                    await sink.CloseAudioSink().ConfigureAwait(false);
            }
            catch
            {
            }

            try
            {
                sink?.Dispose();
            }
            catch
            {
            }

            lock (_gate)
            {
                // Clears only its own source, so a newer Start's source is not dropped.
                if (_cts == cts)
                    _cts = null;
            }

            // Stop may cancel this source after it is disposed, which is why Stop swallows
            // ObjectDisposedException.
            cts.Dispose();
        }

        // Runs after teardown on the background task, and never after Stop or a restart.
        if (finished)
            onFinished();
    }
}
