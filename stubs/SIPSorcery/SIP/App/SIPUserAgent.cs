// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 TunnelSession.cs). Not the real SIPSorcery code.
// One call (one INVITE dialog) as caller or callee: INVITE/180/200/ACK, CANCEL, BYE, re-INVITE
// hold/resume both ways, REFER with the refer NOTIFY (sipfrag) outcome.
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App;

/// <summary>The identifiers of an established call (RFC 3261 section 12).</summary>
public sealed class SIPDialogue
{
    public required string CallId { get; init; }
    public required SIPUserField LocalUserField { get; init; }
    public required SIPUserField RemoteUserField { get; init; }
    public string? LocalTag => LocalUserField.Tag;
    public string? RemoteTag => RemoteUserField.Tag;
    public required SIPURI RemoteTarget { get; set; }
    internal int LocalCSeq;
}

public sealed class SIPUserAgent : IDisposable
{
    private const string SdpContentType = "application/sdp";
    private readonly SIPTransport _transport;
    private readonly SIPUserField _local;
    private readonly SIPURI _contact;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private readonly string _localTag = CallProperties.CreateNewTag();
    private SIPRequest? _invite;         // the initial INVITE, sent or received
    private bool _isUac, _finalSent, _cancelRequested, _ended, _awaitingAckAnswer;
    private int _reinviting;
    private MediaStreamStatusEnum _remoteDirection = MediaStreamStatusEnum.SendRecv;
    private TaskCompletionSource<int>? _referResult;

    /// <param name="localIdentity">From of the calls this agent makes, e.g. "Name" &lt;sip:201@example.com&gt;.</param>
    public SIPUserAgent(SIPTransport transport, SIPUserField localIdentity)
    {
        _transport = transport;
        _local = localIdentity;
        _contact = transport.GetContactURI(localIdentity.URI.User);
    }

    /// <summary>The call's Call-ID: fresh for an outgoing call (known before <see cref="CallAsync"/>),
    /// the INVITE's for an incoming one.</summary>
    public string CallId { get; private set; } = CallProperties.CreateNewCallId();
    public SIPDialogue? Dialogue { get; private set; }
    public IMediaSession? MediaSession { get; private set; }
    /// <summary>The received INVITE of an incoming call.</summary>
    public SIPRequest? IncomingInvite => _isUac ? null : _invite;
    public bool IsCallActive => Dialogue is not null && !_ended;
    public bool IsOnLocalHold { get; private set; }
    /// <summary>The far end holds this call (its last SDP was sendonly or inactive).</summary>
    public bool IsOnRemoteHold { get; private set; }

    /// <summary>The far end sent BYE.</summary>
    public event Action? OnCallHungup;
    /// <summary>The far end CANCELled the incoming call before it was answered.</summary>
    public event Action? OnIncomingCallCancelled;
    /// <summary>A received re-INVITE changed <see cref="IsOnRemoteHold"/>.</summary>
    public event Action<bool>? OnRemoteHoldChanged;

    // ---------------- caller side ----------------

    /// <summary>
    /// Sends INVITE with <paramref name="media"/>'s offer and returns the final response. On 2xx the
    /// call is ACKed and the answer applied; an unusable answer ends it (BYE) and gives a local 488,
    /// a 2xx after <see cref="HangupAsync"/> is ACKed, BYEd and gives a local 487.
    /// </summary>
    public async Task<SIPResponse> CallAsync(SIPURI destination, IMediaSession media,
        IEnumerable<KeyValuePair<string, string>>? extraHeaders = null, Action<SIPResponse>? onProgress = null)
    {
        _isUac = true;
        MediaSession = media;
        lock (_gate)
            if (_ended) return new SIPResponse(487, "Request Terminated");
        _transport.RegisterCall(CallId, OnRequestAsync);
        var from = new SIPUserField(_local.Name, _local.URI, _localTag);
        var req = SIPRequest.GetRequest(SIPMethodsEnum.INVITE, destination, new SIPUserField(null, destination), from, CallId, 1);
        req.Header.Contact.Add(new SIPUserField(null, _contact));
        foreach (var (k, v) in extraHeaders ?? []) req.Header.Add(k, v);
        req.Header.ContentType = SdpContentType;
        req.Body = media.CreateOffer().ToString();
        lock (_gate) _invite = req;

        // Not tied to Dispose: after a CANCEL the 487 still arrives and is ACKed by the transaction.
        var resp = await _transport.SendTransactionAsync(req, onProgress).ConfigureAwait(false);
        if (!resp.IsSuccess)
        {
            lock (_gate) _ended = true;
            return resp;
        }
        var dialogue = new SIPDialogue
        {
            CallId = CallId, LocalUserField = from, RemoteUserField = resp.Header.To ?? new SIPUserField(null, destination),
            RemoteTarget = resp.Header.Contact.FirstOrDefault()?.URI ?? destination, LocalCSeq = 1,
        };
        Dialogue = dialogue;
        await _transport.SendRequestAsync(InDialog(SIPMethodsEnum.ACK, 1)).ConfigureAwait(false);
        bool cancelled;
        lock (_gate) cancelled = _cancelRequested || _ended;
        if (cancelled)
        {
            await SendByeAsync(CancellationToken.None).ConfigureAwait(false);
            return SIPResponse.GetResponse(req, 487, "Request Terminated");
        }
        // The INVITE carried the offer, so the 2xx must carry a usable answer.
        if (resp.Body is not { Length: > 0 } answer || !ApplyRemote(SdpType.answer, answer))
        {
            await SendByeAsync(CancellationToken.None).ConfigureAwait(false);
            return SIPResponse.GetResponse(req, 488, "Not Acceptable Here");
        }
        return resp;
    }

    // ---------------- callee side ----------------

    /// <summary>Takes ownership of a received INVITE; its Call-ID's later requests come here.</summary>
    public void AcceptIncoming(SIPRequest invite)
    {
        _isUac = false;
        _invite = invite;
        CallId = invite.Header.CallId;
        _transport.RegisterCall(CallId, OnRequestAsync);
    }

    public Task SendRingingAsync() => RespondAsync(_invite!, 180, null, null);

    /// <summary>200 OK with <paramref name="media"/>'s answer (or an offer, when the INVITE had none,
    /// whose answer is then read from the ACK). False when the call is gone or the offer unusable (488).</summary>
    public async Task<bool> AnswerAsync(IMediaSession media)
    {
        var invite = _invite!;
        lock (_gate)
        {
            if (_finalSent || _ended) return false;
            _finalSent = true;
        }
        MediaSession = media;
        var remote = invite.Header.From!;
        Dialogue = new SIPDialogue
        {
            CallId = CallId, RemoteUserField = remote,
            LocalUserField = new SIPUserField(invite.Header.To?.Name, invite.Header.To?.URI ?? _local.URI, _localTag),
            RemoteTarget = invite.Header.Contact.FirstOrDefault()?.URI ?? remote.URI,
        };
        string body;
        if (invite.Body is { Length: > 0 } offer)
        {
            if (!ApplyRemote(SdpType.offer, offer))
            {
                lock (_gate) _ended = true;
                await RespondAsync(invite, 488, null, null).ConfigureAwait(false);
                return false;
            }
            body = media.CreateAnswer().ToString();
        }
        else
        {
            _awaitingAckAnswer = true;
            body = media.CreateOffer().ToString();
        }
        return await RespondAsync(invite, 200, null, body).ConfigureAwait(false) == System.Net.Sockets.SocketError.Success;
    }

    /// <summary>Final non-2xx answer to the incoming INVITE (603 decline, 486 busy, ...).</summary>
    public async Task RejectAsync(int statusCode, string? reason = null)
    {
        lock (_gate)
        {
            if (_finalSent || _invite is null) return;
            _finalSent = _ended = true;
        }
        await RespondAsync(_invite, statusCode, reason, null).ConfigureAwait(false);
    }

    // ---------------- either side ----------------

    /// <summary>Ends the call: BYE once established, CANCEL while an outgoing INVITE rings,
    /// 603 for an unanswered incoming call.</summary>
    public async Task HangupAsync(CancellationToken ct = default)
    {
        bool bye, cancel;
        lock (_gate)
        {
            if (_ended) return;
            bye = Dialogue is not null;
            cancel = !bye && _isUac && _invite is not null && !_cancelRequested;
            if (bye) _ended = true;
            if (cancel) _cancelRequested = true;
        }
        if (bye) await SendByeAsync(ct).ConfigureAwait(false);
        else if (cancel) await CancelAsync(ct).ConfigureAwait(false);
        else if (!_isUac) await RejectAsync(603, "Decline").ConfigureAwait(false);
    }

    /// <summary>Re-INVITE to hold (a=sendonly) or resume (a=sendrecv). True when the far end accepted.</summary>
    public async Task<bool> SetLocalHoldAsync(bool hold, CancellationToken ct = default)
    {
        var media = MediaSession;
        if (!IsCallActive || media is null || Interlocked.Exchange(ref _reinviting, 1) == 1) return false;
        try
        {
            bool previous = IsOnLocalHold;
            IsOnLocalHold = hold;
            media.SetMediaStreamStatus(SDPMediaTypesEnum.audio, hold ? MediaStreamStatusEnum.SendOnly : MediaStreamStatusEnum.SendRecv);
            var req = InDialog(SIPMethodsEnum.INVITE);
            req.Header.ContentType = SdpContentType;
            req.Body = media.CreateOffer().ToString();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
            var resp = await _transport.SendTransactionAsync(req, null, linked.Token).ConfigureAwait(false);
            if (resp.IsSuccess)
            {
                await _transport.SendRequestAsync(InDialog(SIPMethodsEnum.ACK, req.Header.CSeq)).ConfigureAwait(false);
                if (resp.Body is { Length: > 0 } answer && ApplyRemote(SdpType.answer, answer)) return true;
                ApplyDirection(_remoteDirection);
                return true;
            }
            IsOnLocalHold = previous;
            ApplyDirection(_remoteDirection);
            return false;
        }
        finally
        {
            Volatile.Write(ref _reinviting, 0);
        }
    }

    /// <summary>
    /// REFER with Refer-To &lt;<paramref name="referToUri"/>&gt; (a URI may carry ?Replaces=...). True when it
    /// is accepted (2xx) and a refer NOTIFY reports a 2xx sipfrag within <paramref name="timeout"/>.
    /// </summary>
    public async Task<bool> TransferAsync(string referToUri, TimeSpan timeout, CancellationToken ct = default)
    {
        if (!IsCallActive) return false;
        var result = _referResult = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var req = InDialog(SIPMethodsEnum.REFER);
        req.Header.Add("Refer-To", "<" + referToUri + ">");
        req.Header.Add("Referred-By", "<" + _local.URI + ">");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        var resp = await _transport.SendTransactionAsync(req, null, linked.Token).ConfigureAwait(false);
        if (!resp.IsSuccess) return false;
        var done = await Task.WhenAny(result.Task, Task.Delay(timeout, linked.Token)).ConfigureAwait(false);
        return done == result.Task && result.Task.Result is >= 200 and < 300;
    }

    public void Dispose()
    {
        lock (_gate) _ended = true;
        _transport.UnregisterCall(CallId);
        _cts.Cancel();
        _referResult?.TrySetResult(0);
    }

    // ---------------- requests from the far end ----------------

    private async Task OnRequestAsync(SIPRequest req)
    {
        switch (req.Method)
        {
            case SIPMethodsEnum.ACK:
                if (_awaitingAckAnswer && req.Body is { Length: > 0 } answer)
                {
                    _awaitingAckAnswer = false;
                    ApplyRemote(SdpType.answer, answer);
                }
                return;

            case SIPMethodsEnum.CANCEL:
                await RespondAsync(req, 200, null, null).ConfigureAwait(false);
                bool cancelled;
                lock (_gate)
                {
                    cancelled = !_isUac && !_finalSent && _invite is not null;
                    if (cancelled) _finalSent = _ended = true;
                }
                if (!cancelled) return;
                await RespondAsync(_invite!, 487, null, null).ConfigureAwait(false);
                OnIncomingCallCancelled?.Invoke();
                return;

            case SIPMethodsEnum.BYE:
                bool hungUp;
                lock (_gate)
                {
                    hungUp = Dialogue is not null && !_ended;
                    if (hungUp) _ended = true;
                }
                await RespondAsync(req, hungUp ? 200 : 481, null, null).ConfigureAwait(false);
                if (hungUp) OnCallHungup?.Invoke();
                return;

            case SIPMethodsEnum.INVITE:
                if (req.Branch == _invite?.Branch) return; // the initial INVITE again
                await OnReinviteAsync(req).ConfigureAwait(false);
                return;

            case SIPMethodsEnum.NOTIFY:
                await RespondAsync(req, 200, null, null).ConfigureAwait(false);
                if (req.Header.Get("Event") is { } ev && ev.TrimStart().StartsWith("refer", StringComparison.OrdinalIgnoreCase))
                {
                    int code = SipFragStatus(req.Body);
                    bool terminated = req.Header.Get("Subscription-State")?.StartsWith("terminated", StringComparison.OrdinalIgnoreCase) == true;
                    if (code >= 200 || terminated) _referResult?.TrySetResult(code);
                }
                return;

            case SIPMethodsEnum.OPTIONS:
            case SIPMethodsEnum.INFO:
                await RespondAsync(req, 200, null, null).ConfigureAwait(false);
                return;

            default:
                await RespondAsync(req, 501, null, null).ConfigureAwait(false);
                return;
        }
    }

    private async Task OnReinviteAsync(SIPRequest req)
    {
        var media = MediaSession;
        if (!IsCallActive || media is null)
        {
            await RespondAsync(req, 481, null, null).ConfigureAwait(false);
            return;
        }
        if (Volatile.Read(ref _reinviting) == 1)
        {
            await RespondAsync(req, 491, null, null).ConfigureAwait(false);
            return;
        }
        if (req.Header.Contact.FirstOrDefault() is { } contact) Dialogue!.RemoteTarget = contact.URI;
        string body;
        if (req.Body is { Length: > 0 } offer)
        {
            if (!ApplyRemote(SdpType.offer, offer))
            {
                await RespondAsync(req, 488, null, null).ConfigureAwait(false);
                return;
            }
            body = media.CreateAnswer().ToString();
        }
        else
        {
            _awaitingAckAnswer = true;
            body = media.CreateOffer().ToString();
        }
        await RespondAsync(req, 200, null, body).ConfigureAwait(false);
    }

    // ---------------- helpers ----------------

    /// <summary>Hands the far end's SDP to the media session and sets the stream direction from it.</summary>
    private bool ApplyRemote(SdpType type, string sdpText)
    {
        var media = MediaSession;
        if (media is null) return false;
        SDP sdp;
        try { sdp = SDP.ParseSDPDescription(sdpText); }
        catch (FormatException) { return false; }
        if (media.SetRemoteDescription(type, sdp) != SetDescriptionResultEnum.OK) return false;
        ApplyDirection(sdp.GetMediaStreamStatus());
        return true;
    }

    /// <summary>
    /// Our direction = what the far end's direction allows, less receiving while we hold
    /// (we hold with sendonly). The far end holds us when it will not receive.
    /// </summary>
    private void ApplyDirection(MediaStreamStatusEnum remote)
    {
        _remoteDirection = remote;
        bool remoteRecv = remote is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.RecvOnly;
        bool remoteSend = remote is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly;
        bool send = remoteRecv, recv = remoteSend && !IsOnLocalHold;
        MediaSession?.SetMediaStreamStatus(SDPMediaTypesEnum.audio,
            send && recv ? MediaStreamStatusEnum.SendRecv
            : send ? MediaStreamStatusEnum.SendOnly
            : recv ? MediaStreamStatusEnum.RecvOnly
            : MediaStreamStatusEnum.Inactive);
        bool remoteHold = !remoteRecv;
        if (remoteHold == IsOnRemoteHold) return;
        IsOnRemoteHold = remoteHold;
        OnRemoteHoldChanged?.Invoke(remoteHold);
    }

    private SIPRequest InDialog(SIPMethodsEnum method, int? cseq = null)
    {
        var d = Dialogue!;
        var req = SIPRequest.GetRequest(method, d.RemoteTarget, d.RemoteUserField, d.LocalUserField, d.CallId,
            cseq ?? Interlocked.Increment(ref d.LocalCSeq));
        if (method is SIPMethodsEnum.INVITE or SIPMethodsEnum.REFER) req.Header.Contact.Add(new SIPUserField(null, _contact));
        return req;
    }

    private async Task SendByeAsync(CancellationToken ct)
    {
        try { await _transport.SendTransactionAsync(InDialog(SIPMethodsEnum.BYE), null, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private async Task CancelAsync(CancellationToken ct)
    {
        var invite = _invite!;
        var cancel = SIPRequest.GetRequest(SIPMethodsEnum.CANCEL, invite.URI, invite.Header.To!, invite.Header.From!,
            invite.Header.CallId, invite.Header.CSeq);
        cancel.Header.Vias.Add(invite.Header.Vias[0]);
        var resp = await _transport.SendTransactionAsync(cancel, null, ct).ConfigureAwait(false);
        // No INVITE transaction left to cancel at the far end: stop waiting for its answer.
        if (!resp.IsSuccess) _transport.TerminateTransaction(invite, 487, "Request Terminated");
    }

    private Task<System.Net.Sockets.SocketError> RespondAsync(SIPRequest req, int status, string? reason, string? sdp)
    {
        var resp = SIPResponse.GetResponse(req, status, reason);
        if (req.Method == SIPMethodsEnum.INVITE && status > 100 && resp.Header.To is { Tag: null } to) to.Tag = _localTag;
        if (req.Method == SIPMethodsEnum.INVITE && status < 300) resp.Header.Contact.Add(new SIPUserField(null, _contact));
        if (sdp is not null)
        {
            resp.Header.ContentType = SdpContentType;
            resp.Body = sdp;
        }
        return _transport.SendResponseAsync(resp);
    }

    /// <summary>The status code of a message/sipfrag body ("SIP/2.0 200 OK"); 0 when unreadable.</summary>
    private static int SipFragStatus(string? body)
    {
        var first = body?.TrimStart().Split('\n')[0].Trim().Split(' ');
        return first is { Length: >= 2 } && int.TryParse(first[1], out var code) ? code : 0;
    }
}
