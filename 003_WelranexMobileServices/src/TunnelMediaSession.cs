using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Welranex.Tunnel.Protocol;
using SIPSorcery.Net;
using SIPSorcery.SIP.App;

namespace Welranex.Mobile.Services;

/// <summary>
/// SIPSorcery <see cref="IMediaSession"/> that carries the negotiated codec's audio
/// end-to-end inside the Welranex mobile tunnel (dialer -> near appliance -> FreePBX, and back).
/// Codec-agnostic: the codec is chosen by SDP negotiation (CallSdp + CallCodecs), seeded
/// from the user's preference. The local SDP answer offers exactly that codec (dynamic PT
/// incl. Opus, plus an RFC 4733 telephone-event companion the far end can DTMF with).
/// </summary>
public sealed class TunnelMediaSession : IMediaSession
{
    private static readonly CodecChoice PcmuFallback = new("PCMU", 0, 8000, 101, 8000);
    private readonly TunnelConnection _conn;
    private readonly ICallAudio _audio;
    /// <summary>
    /// One random SSRC per session, shared by mic and tone packets.
    /// </summary>
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private ushort _seq;
    private uint _timestamp;
    private volatile bool _started;
    private bool _firstPacket = true; // RTP marker bit on the first packet of the stream
    private readonly object _sendGate = new();
    private volatile SIPSorcery.Net.MediaStreamStatusEnum _audioStatus = SIPSorcery.Net.MediaStreamStatusEnum.SendRecv;
    private int _streamId = -1;                   // tunnel stream id for this call's audio
    private volatile bool _micMuted;              // in-call Mute: capture keeps running, nothing is sent
    private volatile bool _holdGated;             // SIP hold (a=recvonly/inactive): stop sending mic so the far end stays silent
    private long _nextStatAt = 5000;
    /// <summary>
    /// 16000 x 0.02 = 320 samples x 2 bytes = 640 bytes.
    /// </summary>
    private readonly FrameChunker _framer = new(640); // 20 ms of 16-bit PCM at the 16 kHz capture rate, codec-agnostic
    private readonly object _codecGate = new();
    private readonly Queue<byte[]> _micQueue = new();
    private int _dtmfActive;                      // RFC 4733 burst in progress: mic audio stays off the RTP stream
    // Mic output pacing. The appliance plays RTP at a fixed rate, so releasing encoded packets
    // onto the tunnel in mic-capture bursts would be heard by the far end as "talks in bursts,
    // then a gap". Instead a dedicated pacer thread sends one packet every FrameMs on a monotonic
    // clock; when it falls far behind it resynchronises to now instead of burst-catching the
    // backlog, and a bounded queue-drop is the backstop. The first release waits for a small
    // prime reservoir of encoded packets.
    private const int FrameMs = 20;               // encoded frame duration = the appliance's fixed play rate
    private const int PrimePackets = 2;           // encoded-packet reservoir built before the first release
    /// <summary>
    /// 25 x 20 ms = 500 ms of queued audio at most.
    /// </summary>
    private const int QueueCap = 25;              // 25 x 20 ms: bounds worst-case queued mic audio
    private CancellationTokenSource? _pacerCts;
    private bool _primed;
    private long _statCaptured, _statSent, _statEmptyTicks, _statDropped;
    private int _primeTicks;
    // Receive-path diagnostics surfaced via TunnelSession.Trace (rate-limited).
    private long _rxFrames, _rxRtcp, _rxOtherPt, _rxDecodeFail, _rxPlayed;
    private int _rxLastPt = -1;
    private long _rxNextStatAt;
    private string? _rxLastError;
    private readonly Stopwatch _rxClock = Stopwatch.StartNew();

    private CodecChoice? _choice;   // null until SDP negotiation picks one (seeded from CreateOffer)
    private ICallCodec? _codec;

    // The negotiated speech codec (built once per negotiation; thread-safe Encode/Decode).
    private ICallCodec CurrentCodec()
    {
        // Locked because SetRemoteDescription may null _codec from another thread; with no
        // negotiated choice the PCMU fallback is built.
        lock (_codecGate)
            return _codec ??= CallCodecs.Create(_choice ?? PcmuFallback) ?? new PcmuCallCodec(0);
    }

    /// <summary>The SIP dialog's Call-ID; set by the caller so the (racy) media-open event
    /// can be matched to THIS call. When null (no SIP fan-out) the first stream is adopted.</summary>
    public string? SipCallId { get; set; }

    /// <summary>In-call microphone mute. Unlike the hold gate this keeps the capture loop
    /// running and simply drops captured audio before it is encoded; muting also clears any
    /// queued backlog so old audio can't play after a pause.</summary>
    public bool MicrophoneMuted
    {
        get => _micMuted;
        set
        {
            // Unmuting only clears the flag; the queue stays empty and refills from new capture.
            _micMuted = value;
            if (value)
            {
                lock (_micQueue)
                    _micQueue.Clear();
            }
        }
    }

    public TunnelMediaSession(TunnelConnection conn, ICallAudio audio)
    {
        _conn = conn;
        _audio = audio;
        // These subscriptions are removed in Close; without that the connection would keep this
        // session alive and call into it.
        _conn.MediaOpened += OnMediaOpened;
        _conn.MediaReceived += OnMediaReceived;
        _conn.MediaClosed += OnMediaClosed;
    }

    // ---------------- SIP/SDP surface ----------------

    public SIPSorcery.Net.SDP CreateOffer(IPAddress? connectionAddress = null)
        => CallSdp.BuildOffer(_audioStatus, _choice);
    public SIPSorcery.Net.SDP CreateAnswer(IPAddress? connectionAddress = null)
        => CallSdp.BuildAnswer(_choice ?? PcmuFallback, _audioStatus);

    public SIPSorcery.Net.SetDescriptionResultEnum SetRemoteDescription(
        SdpType sdpType, SIPSorcery.Net.SDP sessionDescription)
    {
        // The current choice goes in as the preference; on no match it returns before touching
        // _choice, so the earlier codec stays in use.
        var remote = CallSdp.Negotiate(sessionDescription.ToString()!, _choice);
        if (remote is null) return SIPSorcery.Net.SetDescriptionResultEnum.AudioIncompatible;
        lock (_codecGate)
        {
            // Same name and payload type keeps the built codec; any change drops it so the next
            // CurrentCodec call rebuilds from the new choice.
            if (_choice is null || remote.Name != _choice.Name || remote.PayloadType != _choice.PayloadType)
                _codec = null; // renegotiation: rebuild on next use
            _choice = remote;
        }
        RemoteDescription = sessionDescription;
        return SIPSorcery.Net.SetDescriptionResultEnum.OK;
    }

    public SIPSorcery.Net.SDP? RemoteDescription { get; private set; }

    public async Task Start()
    {
        // Start runs once; after Close it never starts.
        if (_started || IsClosed) return;
        _started = true;
        // The token is copied to a local so the thread keeps this token even if the field changes.
        var pacerCts = _pacerCts = new CancellationTokenSource();
        // Dedicated pacer thread (not a thread-pool task): its sleeps pace the packets
        // tick by tick without pinning a pool thread for the whole call.
        new Thread(() => PaceMicFrames(pacerCts.Token)) { IsBackground = true, Name = "welranex-rtp-pacer" }.Start();
        await _audio.StartAsync(OnCapturedPcm).ConfigureAwait(false);
    }

    public void Close(string? reason)
    {
        if (IsClosed) return;
        // Set first so handlers already in flight see IsClosed and return.
        IsClosed = true;
        _started = false;
        _pacerCts?.Cancel();
        _conn.MediaOpened -= OnMediaOpened;
        _conn.MediaReceived -= OnMediaReceived;
        _conn.MediaClosed -= OnMediaClosed;
        // With -1, any queued or in-flight SendSafeAsync returns without sending.
        Volatile.Write(ref _streamId, -1);
        // Not awaited; Close returns before the devices are released.
        _audio.StopAsync(); // fire-and-forget; audio backend releases devices
        OnRtpClosed?.Invoke(reason ?? "closed");
    }

    public bool IsClosed { get; private set; }

    public bool HasAudio => true;
    public bool HasVideo => false;
    public bool HasText => false;

    // Gate the captured stream on the dialog's negotiated status (hold/resume): anything but
    // sendrecv stops mic audio from being sent.
    public void SetMediaStreamStatus(SIPSorcery.Net.SDPMediaTypesEnum kind, SIPSorcery.Net.MediaStreamStatusEnum status)
    {
        if (kind != SIPSorcery.Net.SDPMediaTypesEnum.audio) return;
        _audioStatus = status;
        // Any status other than sendrecv stops the mic; playback is gated separately in
        // OnMediaReceived, where only sendonly and inactive stop it.
        _holdGated = status != SIPSorcery.Net.MediaStreamStatusEnum.SendRecv;
    }

    // ---------------- RTP out (mic -> appliance) ----------------

    /// <summary>RFC 4733 tone burst as proper per-packet datagrams on the negotiated tone PT:
    /// first with the marker bit, 20 ms apart, last three repeated with the E bit.</summary>
    public async Task SendDtmf(byte tone, CancellationToken ct)
    {
        // Event packets ride the same ordered pipe as media; keep mic RTP off the wire for the
        // burst's lifetime so the two can't interleave.
        if (!_started || IsClosed || tone > 15 || Volatile.Read(ref _streamId) < 0) return;
        // Exchange makes test-and-set atomic: a key press during a running burst is dropped, not
        // queued.
        if (Interlocked.Exchange(ref _dtmfActive, 1) == 1) return; // a burst is already in flight
        try
        {
            await SendDtmfBurstAsync(tone, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs on cancellation too, otherwise mic audio would stay off the stream for the rest
            // of the call.
            Interlocked.Exchange(ref _dtmfActive, 0); // mic audio resumes once the burst ends
        }
    }

    // The RFC 4733 burst proper, factored out so SendDtmf owns the mic mute-gate.
    private async Task SendDtmfBurstAsync(byte tone, CancellationToken ct)
    {
        CodecChoice ch = _choice ?? PcmuFallback;
        // 8000 / 50 = 160 units per 20 ms packet.
        int unitsPerPacket = ch.DtmfClockRate / 50;  // timestamps per packet (20 ms)
        uint stampStep = (uint)CurrentCodec().TimestampPerFrame; // RFC 4733 rides the audio clock
        uint stamp;
        // The stamp is read once, so every packet of one event carries the same start timestamp
        // while _timestamp still advances per packet; mic audio after the burst then continues
        // past the time the tone used.
        lock (_sendGate) stamp = _timestamp;
        // End-packet redundancy: receivers need to HEAR the last packet to close the event,
        // so the end packet is sent three times (RFC 4733 section 2.5.1.4).
        for (int n = 1; n <= 11; n++)
        {
            // Packets 9, 10 and 11 are the repeated end packets.
            bool end = n > 8;
            // With an 8000 Hz tone clock, unitsPerPacket is 160, so packets 1..8 carry 160, 320 ...
            // 1280, and end packets 9..11 repeat 1280.
            ushort dur = (ushort)(Math.Min(n, 8) * unitsPerPacket); // cumulative, RTP TIMESTAMP UNITS (4733 section 2.3.5)
            // ONE critical section for the whole packet build: sequence/timestamp are stamped
            // exactly once per packet, shared with the mic pacer so the two can never hand out
            // the same slot.
            byte[] packet;
            lock (_sendGate)
            {
                var payload = new byte[4];
                payload[0] = tone;
                payload[1] = (byte)((end ? 0x80 : 0x00) | 10); // E + vol -10 dBm0
                System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(2), dur);
                // Marker only on the first packet of the event.
                packet = RtpUtil.BuildPacket(ch.DtmfPayloadType, marker: n == 1, _seq, stamp, _ssrc, payload);
                _seq++;
                _timestamp += stampStep; // one RTP event per fixed 20 ms period
            }
            await SendSafeAsync(packet).ConfigureAwait(false);
            // Only the eight non-end packets wait, so the three end packets go out back to back;
            // cancelling throws out of Task.Delay, and SendDtmf's finally still reopens the mic.
            if (!end) await Task.Delay(FrameMs, ct).ConfigureAwait(false); // one event per fixed RTP period (4733 section 7.1)
        }
    }

    // Packet path to the near appliance on this call's stream; failures are swallowed.
    private async Task SendSafeAsync(byte[] packet)
    {
        try
        {
            var sid = Volatile.Read(ref _streamId);
            if (sid < 0)
                return; // no stream yet, or torn down mid-send: never send on a stale sid
            await _conn.SendMediaAsync((ushort)sid, packet).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    // ---------------- RTP in (appliance -> speaker) ----------------

    /// <summary>TunnelSession adopts the appliance's announced stream (or its own requested one),
    /// but only if it belongs to THIS dialog: when both sides carry a Call-ID they must match,
    /// so a stream announced for another call is not played through the earpiece.</summary>
    public void Adopt(MediaOpen open) => OnMediaOpened(open);

    private void OnMediaOpened(MediaOpen open)
    {
        // The first adopted stream wins; later opens are ignored until OnMediaClosed resets the id
        // to -1.
        if (IsClosed || Volatile.Read(ref _streamId) >= 0) return;
        var expect = SipCallId;
        // If either side has no Call-ID the stream is accepted.
        if (!string.IsNullOrEmpty(expect) && !string.IsNullOrEmpty(open.CallId) &&
            !string.Equals(open.CallId, expect, StringComparison.Ordinal))
            return; // someone else's stream (a prior call's media-open arriving late)
        Volatile.Write(ref _streamId, open.StreamId);
    }

    private void OnMediaClosed(MediaClose close)
    {
        // Only the stream this call adopted is cleared; closes for other streams are ignored.
        if (Volatile.Read(ref _streamId) == close.StreamId) Volatile.Write(ref _streamId, -1);
    }

    private void RxStat()
    {
        if (_rxClock.ElapsedMilliseconds < _rxNextStatAt) return;
        _rxNextStatAt = _rxClock.ElapsedMilliseconds + 5000;
        TunnelSession.Trace?.Invoke($"[RtpRx] codec={_choice?.Name}/{_choice?.PayloadType} frames={_rxFrames} rtcp={_rxRtcp} otherPt={_rxOtherPt} lastPt={_rxLastPt} decodeFail={_rxDecodeFail} played={_rxPlayed} status={_audioStatus} err={_rxLastError}");
    }

    private void OnMediaReceived(ushort streamId, ReadOnlyMemory<byte> packet)
    {
        // Streams for other calls on the same connection are filtered here.
        if (!_started || IsClosed || streamId != Volatile.Read(ref _streamId)) return;
        _rxFrames++;
        RxStat();
        // SIP hold: while the status is sendonly or inactive, incoming audio is not played.
        if (_audioStatus == SIPSorcery.Net.MediaStreamStatusEnum.SendOnly ||
            _audioStatus == SIPSorcery.Net.MediaStreamStatusEnum.Inactive)
            return;

        var data = packet.Span;
        if (RtpUtil.IsRtcp(data)) { _rxRtcp++; return; } // ignore RTCP
        if (!RtpUtil.TryParseHeader(data, out var hdr)) return;

        ICallCodec codec = CurrentCodec();
        _rxLastPt = hdr.PayloadType;
        // Telephone-event packets and any other non-speech payload type are counted and skipped.
        if (hdr.PayloadType != codec.PayloadType) { _rxOtherPt++; return; } // some other PT we negotiated but don't handle
        var body = data.Slice(hdr.PayloadOffset);
        if (body.IsEmpty) return;

        short[] pcm;
        try
        {
            // A decode failure is recorded and only this packet is lost; the receive path keeps
            // running.
            pcm = codec.Decode(body);
        }
        catch (Exception ex)
        {
            _rxDecodeFail++;
            _rxLastError = ex.GetType().Name + ": " + ex.Message;
            return;
        }
        if (pcm.Length > 0)
        {
            _audio.Play(CallAudioFormat.ToBytes(pcm));
            _rxPlayed++;
        }
    }

    // ---------------- Captured mic PCM -> RTP queue ----------------

    // The capture loop runs continuously, but the ENCODE runs only while the mic would actually
    // be transmitted: started, not closed, not muted/held, no tone burst in flight. Encoding
    // under sustained hold/mute would keep the mic queue building and send a burst on resume.
    private void OnCapturedPcm(byte[] pcm16Mono16k)
    {
        // Checked before encoding so nothing reaches the queue while it could not be sent.
        if (!_started || IsClosed || _micMuted || _holdGated || Volatile.Read(ref _dtmfActive) == 1) return;
        if (Volatile.Read(ref _streamId) < 0) return; // no stream yet (dev: none at all; live fan-out: until adopt)
        if (pcm16Mono16k.Length == 0) return; // defensively skip an empty chunk
        ICallCodec codec = CurrentCodec();
        lock (_micQueue)
        {
            // One encoded frame per codec-frame-duration of PCM (chunked INSIDE the critical
            // section: _codec can be swapped by SetRemoteDescription on another thread).
            foreach (var chunk in _framer.Add(pcm16Mono16k))
            {
                // Each chunk is 640 bytes, i.e. 320 samples: 16000 samples/s x 0.02 s.
                byte[] encoded = codec.Encode(CallAudioFormat.ToSamples(chunk));
                _statCaptured++;
                // Bounded queue: under sustained backpressure drop the oldest frames rather
                // than grow an unbounded backlog.
                if (_micQueue.Count >= QueueCap)
                {
                    _micQueue.Dequeue(); _statDropped++;
                }
                _micQueue.Enqueue(encoded);
            }
        }
    }

    /// <summary>The dedicated pacer thread body: packets leave at one per
    /// <see cref="FrameMs"/> against a monotonic stopwatch; when the queue is empty it
    /// looks again after 2 ms so audio resumes with almost no added delay.
    ///
    /// The FIRST release is delayed until <see cref="PrimePackets"/> encoded packets are
    /// queued, or until a couple of idle ticks have passed so a lone packet is still sent.
    /// If the pacer falls more than ~200 ms behind, it resynchronises to now rather than
    /// releasing the backlog in a burst. Sequence/timestamp are stamped under the same
    /// _sendGate as the tone packets.</summary>
    private void PaceMicFrames(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        long nextDueMs = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // nextDueMs starts at 0, so the first pass never sleeps.
                long delay = nextDueMs - sw.ElapsedMilliseconds;
                if (delay > 0)
                {
                    // The 20 ms cap bounds how long a cancel can go unnoticed.
                    Thread.Sleep((int)Math.Min(delay, 20));
                    continue;
                }
                byte[]? pkt = null;
                lock (_micQueue)
                {
                    if (!_primed)
                    {
                        // Release gate: build a couple of reserved encoded packets before the
                        // first release, or hand a lone packet over anyway after the idle ticks.
                        if (_micQueue.Count < PrimePackets && ++_primeTicks < PrimePackets) { /* keep waiting */ }
                        else _primed = true;
                    }
                    if (_primed && _micQueue.Count > 0)
                        pkt = _micQueue.Dequeue();
                }
                if (pkt is null)
                {
                    _statEmptyTicks++;
                    Thread.Sleep(2); // queue empty: look again shortly
                    continue;
                }
                _statSent++;
                if (sw.ElapsedMilliseconds >= _nextStatAt)
                {
                    _nextStatAt = sw.ElapsedMilliseconds + 5000;
                    int queued;
                    lock (_micQueue) { queued = _micQueue.Count; }
                }
                // Bounded catch-up: when more than ~200 ms late, forget the lag and restart
                // the schedule from now instead of burst-releasing the whole backlog.
                if (-delay > 200)
                    nextDueMs = sw.ElapsedMilliseconds;
                nextDueMs += FrameMs;
                // During a tone burst the dequeued packet is discarded and sequence/timestamp are
                // not advanced, so the tone path alone owns those slots.
                if (Volatile.Read(ref _dtmfActive) != 1) // a tone's event packets own this pipe
                {
                    // Stamp sequence/timestamp (and advance them) inside the same critical section
                    // the tone path uses; then run the actual send on a detached task, outside
                    // the lock, so the pacer thread never blocks on transport backpressure.
                    ICallCodec curCodec = CurrentCodec(); // PT + timestamp step from the same creation pass
                    lock (_sendGate)
                    {
                        var ready = RtpUtil.BuildPacket(curCodec.PayloadType, _firstPacket,
                            _seq, _timestamp, _ssrc, pkt);
                        // The marker bit is set only on the session's first mic packet, not after
                        // hold, mute or tone gaps.
                        _firstPacket = false;
                        _seq++;
                        _timestamp += (uint)curCodec.TimestampPerFrame; // 20 ms per codec frame
                        pkt = ready;
                    }
                    // Not awaited; SendSafeAsync catches every exception, so the detached task
                    // does not fault.
                    _ = SendSafeAsync(pkt);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public event Action<string>? OnRtpClosed;
    public event Action<System.Net.IPEndPoint, RTPEvent, RTPHeader>? OnRtpEvent;
    public event Action<SIPSorcery.Net.SDPMediaTypesEnum>? OnTimeout;
}

/// <summary>Metadata for one incoming PBX call, surfaced to the app by the tunnel push INVITE.</summary>
public sealed record IncomingCallInfo(string DisplayName, string Number, string CallId,
    // Route is the dialed-account JSON for this call, carried in the notification so the client
    // can adopt it headlessly (background catch-up / cold start / altered account).
    string? Route = null, string? PushId = null);
