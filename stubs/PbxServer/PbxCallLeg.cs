// Part of the stand-in phone system server (stubs/PbxServer): one call leg, the server's side of one
// SIP dialog with one phone (the phone's own call, or one the server placed to it), with the phone's
// media stream. Packets from the phone go to the bridged leg, the conference or the voicemail tape;
// the recording, when the user asked for one, hears both directions.
using System.Buffers.Binary;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using Welranex.Mobile.Services;
using Welranex.Tunnel.Protocol;

namespace PbxServer;

/// <summary>A number and name as a phone shows the other party.</summary>
public sealed record Party(string Number, string? Name);

public sealed class PbxCallLeg
{
    private const string Sdp = "application/sdp";
    private const int Pending = 0, Answered = 1, Ended = 2;
    private readonly PbxCalls _calls;
    private readonly CancellationTokenSource _gone = new();
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    private int _phase, _cseq;
    private long _lastDtmf = -1;
    private ushort _seq, _stream;
    private uint _timestamp;
    private volatile bool _final;
    private CallRecorder? _recording;

    private PbxCallLeg(PbxCalls calls, PbxLink link, string callId, SIPUserField local, SIPURI target, Party party, CodecChoice codec)
    {
        _calls = calls;
        Link = link;
        CallId = callId;
        Local = local;
        Target = target;
        Party = party;
        Codec = codec;
    }

    /// <summary>The phone's INVITE to the server; its answer or rejection is up to the server.</summary>
    public static PbxCallLeg Incoming(PbxCalls calls, PbxLink link, SIPRequest invite, Party dialled, CodecChoice codec)
    {
        var local = new SIPUserField(dialled.Name, invite.Header.To?.URI ?? invite.URI, CallProperties.CreateNewTag());
        var target = invite.Header.Contact.FirstOrDefault()?.URI ?? invite.Header.From!.URI;
        var leg = new PbxCallLeg(calls, link, invite.Header.CallId, local, target, dialled, codec)
        {
            Invite = invite, Remote = invite.Header.From!, Direction = "out",
        };
        link.Sip.RegisterCall(leg.CallId, leg.OnRequestAsync);
        return leg;
    }

    /// <summary>A call the server places to the phone, showing <paramref name="from"/> as the caller.</summary>
    public static PbxCallLeg Outgoing(PbxCalls calls, PbxLink link, Party from, CodecChoice codec, string domain)
        => new(calls, link, CallProperties.CreateNewCallId(), new SIPUserField(from.Name, new SIPURI(from.Number, domain), CallProperties.CreateNewTag()),
            link.Contact ?? new SIPURI(link.User.Extension, domain), from, codec) { Outbound = true };

    public PbxLink Link { get; }
    public PbxUser User => Link.User;
    public string CallId { get; }
    /// <summary>True when the server sent the INVITE (the phone is the callee).</summary>
    public bool Outbound { get; private init; }
    public SIPRequest? Invite { get; private set; }
    public SIPUserField Local { get; }
    public SIPUserField? Remote { get; private set; }
    public SIPURI Target { get; private set; }
    public CodecChoice Codec { get; private set; }
    /// <summary>The far party as this phone sees it (for its history).</summary>
    public Party Party { get; set; }
    /// <summary>This phone's history direction, "out" or "in"; null writes no record.</summary>
    public string? Direction { get; set; }
    public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AnsweredAt { get; private set; }
    public bool Rang { get; private set; }
    /// <summary>The phone holds the call (its last SDP was sendonly or inactive).</summary>
    public bool PhoneHolds { get; set; }
    /// <summary>The server holds the phone (its far end holds).</summary>
    public bool ServerHolds { get; private set; }
    public bool IsEnded => Volatile.Read(ref _phase) == Ended;
    public bool IsAnswered => Volatile.Read(ref _phase) == Answered;
    /// <summary>Cancelled when the leg ends.</summary>
    public CancellationToken Gone => _gone.Token;
    public volatile PbxCallLeg? Peer;
    public volatile Conference? Conference;
    /// <summary>A voicemail box this leg is leaving a message in, with the caller it is from.</summary>
    public (string Box, Party From, CallRecorder Tape)? Voicemail { get; set; }
    public CallRecorder? Recording => _recording;

    // ---------------------------------------------------------------- dialog

    /// <summary>INVITE to the phone; on 2xx the leg is answered (ACK sent, stream open). Returns the final status.</summary>
    public async Task<int> InviteAsync(string toNumber, Action<PbxCallLeg>? onRinging)
    {
        var req = SIPRequest.GetRequest(SIPMethodsEnum.INVITE, Target, new SIPUserField(null, new SIPURI(toNumber, Local.URI.Host)), Local, CallId, 1);
        req.Header.Contact.Add(new SIPUserField(null, Link.Sip.GetContactURI("pbx")));
        req.Header.ContentType = Sdp;
        req.Body = CallSdp.BuildOffer(MediaStreamStatusEnum.SendRecv, Codec).ToString();
        Invite = req;
        _cseq = 1;
        Link.Sip.RegisterCall(CallId, OnRequestAsync);
        var resp = await Link.Sip.SendTransactionAsync(req, r =>
        {
            if (r.StatusCode < 180 || Rang) return;
            Rang = true;
            _calls.UpdateState(User.Extension);
            onRinging?.Invoke(this);
        });
        _final = true;
        if (!resp.IsSuccess)
        {
            _calls.End(this, drop: false);
            return resp.StatusCode;
        }
        Remote = resp.Header.To;
        Target = resp.Header.Contact.FirstOrDefault()?.URI ?? Target;
        if (resp.Body is { Length: > 0 } answer) Codec = CallSdp.Negotiate(answer, Codec) ?? Codec;
        await Link.Sip.SendRequestAsync(Request(SIPMethodsEnum.ACK, 1));
        if (!await AnswerAsync())
        {
            await SendAsync(Request(SIPMethodsEnum.BYE));
            return 487;
        }
        return 200;
    }

    /// <summary>Marks the leg answered and opens its stream; for the phone's own INVITE also sends the 200 with the SDP answer.</summary>
    public async Task<bool> AnswerAsync()
    {
        if (Interlocked.CompareExchange(ref _phase, Answered, Pending) != Pending) return false;
        AnsweredAt = DateTimeOffset.UtcNow;
        _stream = Link.OpenStream(CallId, Codec.Name, FromPhone);
        _calls.UpdateState(User.Extension);
        if (!Outbound) await RespondAsync(Invite!, 200, CallSdp.BuildAnswer(Codec, MediaStreamStatusEnum.SendRecv).ToString());
        return true;
    }

    /// <summary>Ends the leg's state once; false when it had already ended. Returns the phase it had.</summary>
    internal bool TryEnd(out bool answered)
    {
        var was = Interlocked.Exchange(ref _phase, Ended);
        answered = was == Answered;
        if (was == Ended) return false;
        _gone.Cancel();
        Link.Sip.UnregisterCall(CallId);
        if (_stream != 0) Link.CloseStream(_stream);
        return true;
    }

    /// <summary>Tells the phone the leg is over: BYE once answered, CANCEL while ringing it, else a final status.</summary>
    internal async Task DropAsync(bool answered, int status)
    {
        if (answered) await SendAsync(Request(SIPMethodsEnum.BYE));
        else if (Outbound) await CancelAsync();
        else if (Invite is not null) await RespondAsync(Invite, status);
    }

    /// <summary>CANCEL of the server's INVITE while it rings; its 487 ends the leg.</summary>
    public async Task CancelAsync()
    {
        if (_final || Invite is not { Header.Vias.Count: > 0 } invite) return;
        var cancel = new SIPRequest(SIPMethodsEnum.CANCEL, invite.URI);
        cancel.Header.Vias.Add(invite.Header.Vias[0]);
        cancel.Header.From = invite.Header.From;
        cancel.Header.To = invite.Header.To;
        cancel.Header.CallId = CallId;
        cancel.Header.CSeq = invite.Header.CSeq;
        cancel.Header.CSeqMethod = SIPMethodsEnum.CANCEL;
        if (!(await Link.Sip.SendTransactionAsync(cancel)).IsSuccess) Link.Sip.TerminateTransaction(invite, 487);
    }

    /// <summary>re-INVITE offering sendonly (hold) or sendrecv (resume).</summary>
    public async Task<bool> HoldAsync(bool hold)
    {
        if (!IsAnswered) return false;
        ServerHolds = hold;
        var req = Request(SIPMethodsEnum.INVITE);
        req.Header.ContentType = Sdp;
        req.Body = CallSdp.BuildOffer(hold ? MediaStreamStatusEnum.SendOnly : MediaStreamStatusEnum.SendRecv, Codec).ToString();
        var resp = await Link.Sip.SendTransactionAsync(req);
        if (resp.IsSuccess) await Link.Sip.SendRequestAsync(Request(SIPMethodsEnum.ACK, req.Header.CSeq));
        return resp.IsSuccess;
    }

    /// <summary>The refer NOTIFY with the transfer's outcome as a sipfrag.</summary>
    public Task NotifyAsync(int status)
    {
        var req = Request(SIPMethodsEnum.NOTIFY);
        req.Header.Add("Event", "refer");
        req.Header.Add("Subscription-State", "terminated;reason=noresource");
        req.Header.ContentType = "message/sipfrag;version=2.0";
        req.Body = $"SIP/2.0 {status} {SIPResponse.DefaultReason(status)}";
        return SendAsync(req);
    }

    public Task RespondAsync(SIPRequest req, int status, string? sdp = null)
    {
        var resp = SIPResponse.GetResponse(req, status);
        if (req.Method == SIPMethodsEnum.INVITE && status > 100 && resp.Header.To is { Tag: null } to)
        {
            to.Tag = Local.Tag;
            to.Name = Local.Name;
        }
        if (req.Method == SIPMethodsEnum.INVITE && status is > 100 and < 300) resp.Header.Contact.Add(new SIPUserField(null, Link.Sip.GetContactURI("pbx")));
        if (sdp is not null)
        {
            resp.Header.ContentType = Sdp;
            resp.Body = sdp;
        }
        return Link.Sip.SendResponseAsync(resp);
    }

    private Task OnRequestAsync(SIPRequest req) => _calls.OnDialogRequestAsync(this, req);

    private SIPRequest Request(SIPMethodsEnum method, int? cseq = null)
    {
        var req = SIPRequest.GetRequest(method, Target, Remote!, Local, CallId, cseq ?? Interlocked.Increment(ref _cseq));
        if (method is SIPMethodsEnum.INVITE) req.Header.Contact.Add(new SIPUserField(null, Link.Sip.GetContactURI("pbx")));
        return req;
    }

    private async Task SendAsync(SIPRequest req)
    {
        try { await Link.Sip.SendTransactionAsync(req); }
        catch (Exception) { /* the phone is gone */ }
    }

    // ---------------------------------------------------------------- media

    private void FromPhone(ReadOnlyMemory<byte> packet)
    {
        var rtp = packet.Span;
        if (IsEnded || !RtpUtil.TryParseHeader(rtp, out var h)) return;
        if (h.PayloadType == Codec.DtmfPayloadType && rtp.Length >= h.PayloadOffset + 4 && (rtp[h.PayloadOffset + 1] & 0x80) != 0)
        {
            long stamp = BinaryPrimitives.ReadUInt32BigEndian(rtp[4..]);
            if (Interlocked.Exchange(ref _lastDtmf, stamp) != stamp && rtp[h.PayloadOffset] < 16)
                _calls.OnDtmf(User.Extension, "0123456789*#ABCD"[rtp[h.PayloadOffset]]);
        }
        Tap(0, rtp);
        Voicemail?.Tape.Add(0, rtp);
        if (Conference is { } conference) conference.Push(this, rtp);
        else Peer?.ToPhone(packet);
    }

    /// <summary>An RTP packet for the phone, on its stream.</summary>
    public void ToPhone(ReadOnlyMemory<byte> packet)
    {
        if (_stream == 0 || IsEnded) return;
        Link.Send(TunnelFrame.Media(_stream, packet));
        Tap(1, packet.Span);
    }

    /// <summary>Server-made audio (a beep, the conference mix): one encoded 20 ms frame in this leg's own RTP stream.</summary>
    public void SendAudio(byte[] payload)
    {
        byte[] packet;
        lock (_gone)
        {
            packet = RtpUtil.BuildPacket(Codec.PayloadType, _seq == 0, _seq++, _timestamp, _ssrc, payload);
            _timestamp += 160;
        }
        ToPhone(packet);
    }

    /// <summary>Plays 16 kHz frames to the phone, one every 20 ms.</summary>
    public async Task PlayAsync(IEnumerable<short[]> frames)
    {
        var codec = CallCodecs.Create(Codec)!;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(20));
        foreach (var frame in frames)
        {
            if (IsEnded) return;
            SendAudio(codec.Encode(frame));
            await timer.WaitForNextTickAsync();
        }
    }

    /// <summary>While the user has recording on, both directions go to the leg's recording.</summary>
    private void Tap(int direction, ReadOnlySpan<byte> rtp)
    {
        if (!User.Recording || !IsAnswered) return;
        var recording = _recording ?? Interlocked.CompareExchange(ref _recording, new CallRecorder(Codec), null) ?? _recording!;
        recording.Add(direction, rtp);
    }
}
