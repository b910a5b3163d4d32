/*
 * Turns a negotiated codec choice into a per-call codec that converts between 20 ms frames of 16
 * kHz mono samples and RTP payloads. Opus encodes at 16 kHz and decodes at 48 kHz, and
 * ThirdbandDecimator brings its output back to 16 kHz. G722 hands samples to SIPSorcery unchanged.
 * PCMU runs through a pair of HalfbandResampler instances around 8 kHz G.711 samples. Both filters
 * are windowed-sinc FIR filters that keep their tail samples between calls, so each instance must
 * serve one continuous stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Concentus;
using Concentus.Enums;
using SIPSorcery.Media;

namespace Welranex.Mobile.Services;

/// <summary>
/// Materialises the negotiated codec choice as a codec instance.
/// </summary>
public static class CallCodecs
{
    /// <summary>
    /// The name is matched case-insensitively; any other codec yields null rather than throwing.
    /// </summary>
    public static ICallCodec? Create(CodecChoice choice) => choice.Name.ToUpperInvariant() switch
    {
        "OPUS" => new OpusCallCodec(choice.PayloadType),
        "G722" => new G722CallCodec(choice.PayloadType),
        "PCMU" => new PcmuCallCodec(choice.PayloadType),
        _ => null,
    };
}

/// <summary>
/// A call codec working on 20 ms frames of 16 kHz mono samples.
/// </summary>
public interface ICallCodec
{
    byte PayloadType { get; }
    /// <summary>
    /// The RTP timestamp rate can differ from the 16 kHz frame rate: it is 48000 for Opus and 8000
    /// for G722 and PCMU, giving 960 or 160 timestamp units per 20 ms frame.
    /// </summary>
    int RtpClockRate { get; }

    /// <summary>One 20 ms frame of 16 kHz mono samples → RTP payload.</summary>
    byte[] Encode(ReadOnlySpan<short> frame);

    /// <summary>RTP payload → 16 kHz mono samples.</summary>
    short[] Decode(ReadOnlySpan<byte> payload);

    /// <summary>One 20 ms frame's worth of samples at RtpClockRate.</summary>
    int TimestampPerFrame => RtpClockRate / 50;
}

/// <summary>
/// Opus encoded at 16 kHz; decoded at 48 kHz and decimated to 16 kHz mono.
/// One engine pair per call.
/// </summary>
public sealed class OpusCallCodec : ICallCodec
{
    private readonly IOpusEncoder _encoder;
    private readonly IOpusDecoder _decoder;
    private readonly byte[] _packet = new byte[1275];
    /// <summary>
    /// Room for 5760 samples, which is 120 ms at 48 kHz; the same buffer is reused as the decode
    /// target for every packet.
    /// </summary>
    private readonly short[] _pcm48 = new short[960 * 6];
    private readonly ThirdbandDecimator _decimator = new();

    public OpusCallCodec(byte payloadType)
    {
        PayloadType = payloadType;
        _encoder = OpusCodecFactory.CreateEncoder(16000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = 24000;
        _encoder.Complexity = 5;
        _encoder.UseInbandFEC = true;
        _encoder.PacketLossPercent = 5;
        _decoder = OpusCodecFactory.CreateDecoder(48000, 1);
    }

    public byte PayloadType { get; }

    public int RtpClockRate => 48000;

    public byte[] Encode(ReadOnlySpan<short> frame)
    {
        // 320 samples is exactly one 20 ms frame at 16 kHz, the rate the encoder was created with.
        var length = _encoder.Encode(frame, 320, _packet, _packet.Length);
        return _packet.AsSpan(0, length).ToArray();
    }

    public short[] Decode(ReadOnlySpan<byte> payload)
    {
        var samples = _decoder.Decode(payload, _pcm48, _pcm48.Length);
        // A result of zero or less gives an empty array; otherwise the 960 samples of a 20 ms
        // packet come back as 320.
        return samples <= 0 ? [] : _decimator.Down(_pcm48.AsSpan(0, samples));
    }
}

/// <summary>
/// G722 through SIPSorcery's AudioEncoder; 16 kHz samples pass straight
/// through without resampling. One encoder pair per call.
/// </summary>
public sealed class G722CallCodec : ICallCodec
{
    private static readonly SIPSorceryMedia.Abstractions.AudioFormat Format =
        new(SIPSorceryMedia.Abstractions.SDPWellKnownMediaFormatsEnum.G722);

    private readonly AudioEncoder _encoder = new(false, false);
    private readonly AudioEncoder _decoder = new(false, false);

    public G722CallCodec(byte payloadType) => PayloadType = payloadType;

    public byte PayloadType { get; }

    /// <summary>
    /// G722 keeps an 8000 RTP clock although its frames hold 16 kHz samples, so TimestampPerFrame
    /// is 160.
    /// </summary>
    public int RtpClockRate => 8000;

    public byte[] Encode(ReadOnlySpan<short> frame) => _encoder.EncodeAudio(frame.ToArray(), Format);

    public short[] Decode(ReadOnlySpan<byte> payload) => _decoder.DecodeAudio(payload.ToArray(), Format);
}

/// <summary>
/// PCMU at the 8 kHz RTP clock, resampled to and from the 16 kHz frames.
/// </summary>
public sealed class PcmuCallCodec : ICallCodec
{
    /// <summary>
    /// Each direction gets its own instance because each filter carries history from the previous
    /// frame; sharing one would mix the two streams.
    /// </summary>
    private readonly HalfbandResampler _down = new();
    private readonly HalfbandResampler _up = new();

    public PcmuCallCodec(byte payloadType = 0) => PayloadType = payloadType;

    public byte PayloadType { get; }

    public int RtpClockRate => 8000;

    public byte[] Encode(ReadOnlySpan<short> frame)
    {
        // A 320-sample frame becomes 160 narrowband samples, and so 160 payload bytes at one byte
        // per sample.
        var narrow = _down.Down(frame);
        var payload = new byte[narrow.Length];
        for (var i = 0; i < narrow.Length; i++)
        {
            payload[i] = G711.EncodeSample(narrow[i]);
        }
        return payload;
    }

    public short[] Decode(ReadOnlySpan<byte> payload)
    {
        var narrow = new short[payload.Length];
        for (var i = 0; i < payload.Length; i++)
        {
            narrow[i] = G711.DecodeSample(payload[i]);
        }
        // N payload bytes decode to N samples at 8 kHz and come back as 2N samples at 16 kHz.
        return _up.Up(narrow);
    }
}

/// <summary>
/// Halfband low-pass for ×2 interpolation (8→16 kHz) and ×2 decimation
/// (16→8 kHz); a Blackman-windowed sinc.
/// </summary>
public sealed class HalfbandResampler
{
    /// <summary>
    /// 31-tap low-pass at a quarter of the sample rate: each even nonzero offset from the centre
    /// gives the sine of a multiple of π, so those taps are zero. The Blackman window shapes the
    /// rest, and dividing by the sum gives unity gain at DC.
    /// </summary>
    private static double[] BuildTaps()
    {
        const int N = 31;
        var taps = new double[N];
        for (var i = 0; i < N; i++)
        {
            var m = i - (N - 1) / 2;
            var sinc = m == 0 ? 0.5 : Math.Sin(Math.PI * m / 2) / (Math.PI * m);
            var window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1))
                             + 0.08 * Math.Cos(4 * Math.PI * i / (N - 1));
            taps[i] = sinc * window;
        }
        var sum = taps.Sum();
        for (var i = 0; i < N; i++) taps[i] /= sum;
        return taps;
    }

    private static readonly double[] H = BuildTaps();
    /// <summary>
    /// Holds the last 30 input samples, one fewer than the tap count, so the convolution continues
    /// across frames.
    /// </summary>
    private readonly double[] _history = new double[30];

    /// <summary>Decimate ×2 — 16 kHz frame down to the 8 kHz payload clock.</summary>
    public short[] Down(ReadOnlySpan<short> input)
    {
        // The whole frame is filtered before every second sample is kept; an odd-length input
        // loses its last filtered sample.
        var filtered = Filter(input, gain: 1);
        var output = new short[filtered.Length / 2];
        for (var i = 0; i < output.Length; i++) output[i] = filtered[2 * i];
        return output;
    }

    /// <summary>Interpolate ×2 — 8 kHz payload up to the 16 kHz frame clock.</summary>
    public short[] Up(ReadOnlySpan<short> input)
    {
        var stuffed = new short[input.Length * 2];
        for (var i = 0; i < input.Length; i++) stuffed[2 * i] = input[i];
        // Zero-stuffing halves the average level, so gain 2 restores it after the unity-DC filter.
        return Filter(stuffed, gain: 2);
    }

    private short[] Filter(ReadOnlySpan<short> input, double gain)
    {
        var output = new short[input.Length];
        var buffer = new double[_history.Length + input.Length];
        _history.CopyTo(buffer, 0);
        for (var i = 0; i < input.Length; i++) buffer[_history.Length + i] = input[i];

        for (var n = 0; n < input.Length; n++)
        {
            double acc = 0;
            for (var k = 0; k < H.Length; k++)
                acc += H[k] * buffer[n + H.Length - 1 - k];
            // Rounded and clamped to the short range, so overshoot saturates instead of wrapping.
            output[n] = (short)Math.Clamp(Math.Round(acc * gain), short.MinValue, short.MaxValue);
        }

        // The last 30 buffer values become the new history; when the input is shorter than 30,
        // some older history carries forward.
        Array.Copy(buffer, buffer.Length - _history.Length, _history, 0, _history.Length);
        return output;
    }
}

/// <summary>48 kHz → 16 kHz for Opus decode; ×1/3 low-pass with ~7.2 kHz cutoff.</summary>
public sealed class ThirdbandDecimator
{
    /// <summary>
    /// 63-tap low-pass with cutoff 0.3π radians per sample, which is 0.15 of 48 kHz, the 7.2 kHz
    /// named above. That lies below the 8 kHz limit of the 16 kHz output.
    /// </summary>
    private static double[] BuildTaps()
    {
        const int N = 63;
        var taps = new double[N];
        for (var i = 0; i < N; i++)
        {
            var m = i - (N - 1) / 2;
            var sinc = m == 0 ? 0.3 : Math.Sin(0.3 * Math.PI * m) / (Math.PI * m);
            var window = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1))
                             + 0.08 * Math.Cos(4 * Math.PI * i / (N - 1));
            taps[i] = sinc * window;
        }
        var sum = taps.Sum();
        for (var i = 0; i < N; i++) taps[i] /= sum;
        return taps;
    }

    private static readonly double[] H = BuildTaps();
    private readonly double[] _history = new double[62];
    /// <summary>
    /// Offset into the next input of the next sample to keep, so the every-third pick stays
    /// continuous when input lengths are not multiples of 3.
    /// </summary>
    private int _phase;

    public short[] Down(ReadOnlySpan<short> input)
    {
        var buffer = new double[_history.Length + input.Length];
        _history.CopyTo(buffer, 0);
        for (var i = 0; i < input.Length; i++) buffer[_history.Length + i] = input[i];

        var output = new List<short>(input.Length / 3 + 1);
        var n = _phase;
        for (; n < input.Length; n += 3)
        {
            double acc = 0;
            for (var k = 0; k < H.Length; k++)
                acc += H[k] * buffer[n + H.Length - 1 - k];
            output.Add((short)Math.Clamp(Math.Round(acc), short.MinValue, short.MaxValue));
        }
        // Example: 961 samples from phase 0 produce outputs at indices 0, 3, …, 960 (321 samples);
        // the loop ends at 963, so the next call starts at index 2.
        _phase = n - input.Length;

        Array.Copy(buffer, buffer.Length - _history.Length, _history, 0, _history.Length);
        return output.ToArray();
    }
}
