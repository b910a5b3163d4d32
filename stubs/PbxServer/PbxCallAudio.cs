// Part of the stand-in phone system server (stubs/PbxServer): call audio the server works on itself.
// A recorder decodes a leg's RTP (G.722 or PCMU, through 003's call codecs) into 8 kHz 16-bit mono
// and writes it as a WAV file (voicemail, recordings); a conference mixes its members' audio so each
// hears all the others; the voicemail beep.
using System.Diagnostics;
using Welranex.Mobile.Services;

namespace PbxServer;

public sealed class CallRecorder(CodecChoice codec)
{
    /// <summary>One decoder per direction: G.722 keeps state between packets.</summary>
    private readonly ICallCodec[] _decoders = [CallCodecs.Create(codec)!, CallCodecs.Create(codec)!];
    private readonly long[] _next = new long[2];
    private readonly List<short> _pcm = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;

    /// <summary>The time recorded so far: a phone that sends no audio is recorded as silence.</summary>
    public int Seconds
    {
        get { lock (_pcm) return (int)Math.Round(PadToNow() / 8000.0); }
    }

    public bool IsEmpty
    {
        get { lock (_pcm) return PadToNow() == 0; }
    }

    private int PadToNow()
    {
        for (long now = _clock.ElapsedMilliseconds * 8; _pcm.Count < now;) _pcm.Add(0);
        return _pcm.Count;
    }

    /// <summary>Mixes one RTP packet of <paramref name="direction"/> (0 or 1) in at its time in the call.</summary>
    public void Add(int direction, ReadOnlySpan<byte> rtp)
    {
        if (!RtpUtil.TryParseHeader(rtp, out var h) || h.PayloadType != codec.PayloadType || rtp.Length <= h.PayloadOffset) return;
        lock (_pcm)
        {
            var wide = _decoders[direction].Decode(rtp[h.PayloadOffset..]);
            long now = _clock.ElapsedMilliseconds * 8, at = _next[direction];
            if (now - at > 800) at = now; // after a silence (hold) the audio goes where it belongs in time
            for (var i = 0; i + 1 < wide.Length; i += 2)
            {
                var index = (int)(at + i / 2);
                while (_pcm.Count <= index) _pcm.Add(0);
                _pcm[index] = (short)Math.Clamp(_pcm[index] + (wide[i] + wide[i + 1]) / 2, short.MinValue, short.MaxValue);
            }
            _next[direction] = at + wide.Length / 2;
        }
    }

    /// <summary>RIFF/WAVE, PCM 8000 Hz 16-bit mono.</summary>
    public byte[] ToWav()
    {
        lock (_pcm)
        {
            PadToNow();
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write("RIFF"u8);
            w.Write(36 + _pcm.Count * 2);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            w.Write(16000);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data"u8);
            w.Write(_pcm.Count * 2);
            foreach (var s in _pcm) w.Write(s);
            w.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>A 1 kHz beep, as 20 ms frames of 16 kHz samples.</summary>
    public static IEnumerable<short[]> Beep(int frames = 20)
    {
        for (var f = 0; f < frames; f++)
            yield return Enumerable.Range(f * 320, 320).Select(n => (short)(8000 * Math.Sin(2 * Math.PI * 1000 * n / 16000.0))).ToArray();
    }
}

/// <summary>Legs joined in one call: every 20 ms each member gets the sum of the others' latest audio.</summary>
public sealed class Conference
{
    private readonly Dictionary<PbxCallLeg, (ICallCodec Codec, Queue<short[]> Heard)> _members = [];
    private readonly CancellationTokenSource _stop = new();

    public Conference(IEnumerable<PbxCallLeg> legs)
    {
        foreach (var leg in legs)
        {
            _members[leg] = (CallCodecs.Create(leg.Codec)!, new Queue<short[]>());
            leg.Conference = this;
        }
        _ = MixAsync();
    }

    public void Push(PbxCallLeg from, ReadOnlySpan<byte> rtp)
    {
        lock (_members)
        {
            if (!_members.TryGetValue(from, out var m) || !RtpUtil.TryParseHeader(rtp, out var h) || h.PayloadType != from.Codec.PayloadType) return;
            if (m.Heard.Count >= 5) m.Heard.Dequeue();
            m.Heard.Enqueue(m.Codec.Decode(rtp[h.PayloadOffset..]));
        }
    }

    /// <summary>Takes a leg out; returns who is left.</summary>
    public List<PbxCallLeg> Remove(PbxCallLeg leg)
    {
        lock (_members)
        {
            _members.Remove(leg);
            if (_members.Count == 0) _stop.Cancel();
            return _members.Keys.ToList();
        }
    }

    private async Task MixAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                lock (_members)
                {
                    var frames = _members.Select(m => (Leg: m.Key, Frame: m.Value.Heard.TryDequeue(out var f) ? f : null)).ToList();
                    foreach (var (leg, (codec, _)) in _members)
                    {
                        var mix = new int[320];
                        var any = false;
                        foreach (var (other, frame) in frames)
                        {
                            if (other == leg || frame is null) continue;
                            any = true;
                            for (var i = 0; i < Math.Min(320, frame.Length); i++) mix[i] += frame[i];
                        }
                        if (any) leg.SendAudio(codec.Encode(mix.Select(s => (short)Math.Clamp(s, short.MinValue, short.MaxValue)).ToArray()));
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
