/*
 * Runs a mobile SIP phone over a tunnel connection. ConnectAsync opens the tunnel, puts a
 * SIPTransport on a TunnelSipChannel and starts registration. OnRequestAsync turns new INVITEs
 * into a ringing leg, and the dial, answer, hold, transfer and consult methods move legs among
 * four slots: _main, _consult, _parked and _incoming. Slots change under _gate, while connect,
 * dispose and tunnel loss are serialized by _connectGate. Each leg is ended through its TryEnd
 * flag, so EndLeg or FinishLegs reports it once. The router picks which leg's audio is heard, and
 * every event is raised through Safe.
 */
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using Welranex.Tunnel.Protocol;
using Welranex.Tunnel.Transport;

namespace Welranex.Mobile.Services;

/// <summary>
/// The app's tunnel, SIP registration and calls. One main leg (the call on screen), optionally a
/// consult leg (attended transfer / merge), a parked leg (held when a waiting call was answered)
/// and a ringing incoming leg. Each leg has its own SIP dialog, TunnelMediaSession and audio port.
/// </summary>
public sealed class TunnelSession : IAsyncDisposable
{
    /// <summary>Diagnostics sink for the session and its media. Null = silent.</summary>
    public static Action<string>? Trace { get; set; }

    /// <summary>Sent as the SIP User-Agent header.</summary>
    public static string UserAgent { get; set; } = "Welranex";

    /// <summary>The codecs CallCodecs builds, by their SDP names (CallSdp's offer order).</summary>
    private static readonly string[] Codecs = ["opus", "G722", "PCMU"];
    /// <summary>
    /// Passed to TransferAsync to bound how long a REFER waits for its outcome.
    /// </summary>
    private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Caps the unregister and hang-up phase of DisposeAsync, both as the cancellation delay and as
    /// the WaitAsync limit.
    /// </summary>
    private static readonly TimeSpan GoodbyeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Each leg gets its own port from CreatePort, and SetLive chooses which port is heard.
    /// </summary>
    private readonly CallAudioRouter _router;
    /// <summary>
    /// Serializes ConnectAsync, DisposeAsync and tunnel-loss cleanup; it is a semaphore because
    /// those sections await while holding it.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// Guards slot changes and the flags in short synchronous sections only; no await happens under
    /// it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept after a disconnect, so ToUri still resolves numbers; NewLeg still returns null because
    /// _transport and _conn are cleared.
    /// </summary>
    private DevConfig? _cfg;
    private TunnelConnection? _conn;
    private TunnelSipChannel? _channel;
    private SIPTransport? _transport;
    private SIPRegistrationUserAgent? _registration;
    /// <summary>
    /// Last status reported, used by SetStatus to drop repeats.
    /// </summary>
    private string? _lastStatus;
    /// <summary>
    /// Slots are only written under _gate; volatile lets the lock-free readers (properties, event
    /// handlers) see the current leg.
    /// </summary>
    private volatile Leg? _main, _consult, _parked, _incoming;
    /// <summary>
    /// _muted is copied into each new leg by NewLeg; _expectMerge is a one-shot flag consumed by
    /// OnRemoteByeAsync.
    /// </summary>
    private volatile bool _muted, _expectMerge;

    private sealed class Leg(SIPUserAgent ua, TunnelMediaSession media, ICallAudio port, string number)
    {
        public readonly SIPUserAgent Ua = ua;
        public readonly TunnelMediaSession Media = media;
        public readonly ICallAudio Port = port;
        public readonly string Number = number;
        public string? Name;
        /// <summary>
        /// Null until the leg is answered; the code uses this as its "answered" test before hold,
        /// DTMF, transfer and consult.
        /// </summary>
        public DateTimeOffset? AnsweredAt;
        public IncomingCallInfo? Info;
        /// <summary>Reason shown when the far end ends this leg; null = "Call ended".</summary>
        public volatile string? EndReason;
        /// <summary>Ends without events (a consult leg being replaced or merged).</summary>
        public volatile bool Silent;
        /// <summary>A local hang-up is under way; it ends the leg, not the dialling path.</summary>
        public volatile bool HangingUp;
        /// <summary>
        /// 0 while live, 1 once ended; the exchange in TryEnd lets only the first caller perform
        /// the end.
        /// </summary>
        private int _ended;
        public bool Ended => Volatile.Read(ref _ended) == 1;
        public bool TryEnd() => Interlocked.Exchange(ref _ended, 1) == 0;
    }

    public TunnelSession(ICallAudio audio) => _router = new CallAudioRouter(audio);

    public bool IsConnected { get; private set; }
    public bool IsRegistered { get; private set; }
    public event Action<string>? StatusChanged;
    public event Action? Disconnected;
    public event Action<IncomingCallInfo>? IncomingCall;
    public event Action<CallState, string?>? CallStateChanged;
    public event Action<ConsultState, string?>? ConsultStateChanged;

    public IncomingCallInfo? PendingIncomingCall => _incoming?.Info;
    public bool HasIncomingCall => _incoming is not null;
    public bool HasActiveCall => _main is not null;
    public DateTimeOffset? CallAnsweredAt => _main?.AnsweredAt;
    public string? RemotePartyNumber => _main?.Number;
    public string? RemotePartyName => _main?.Name;
    public bool IsMuted => _muted;
    /// <summary>
    /// True for hold in either direction: held by us (sendonly) or by the far end.
    /// </summary>
    public bool IsOnHold => _main is { } m && (m.Ua.IsOnLocalHold || m.Ua.IsOnRemoteHold);
    public bool HasConsultCall => _consult is not null;
    public string? ConsultPartyNumber => _consult?.Number;
    /// <summary>
    /// Set by RaiseConsult, and set without an event by EndLeg when a silent consult leg ends.
    /// </summary>
    public ConsultState ConsultState { get; private set; }

    // ---------------- connection and registration ----------------

    /// <summary>Connects the tunnel and registers; harmless while connected. Registration failure
    /// does not throw: it shows in <see cref="IsRegistered"/> and <see cref="StatusChanged"/>.</summary>
    public async Task ConnectAsync(DevConfig cfg, CancellationToken ct = default)
    {
        // Captured so registration can start after the gate is released.
        SIPRegistrationUserAgent reg;
        await _connectGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A second call while connected returns at once, and its cfg is ignored.
            if (IsConnected) return;
            if (Trace is { } trace) TunnelClient.Trace = trace;
            var hello = new HelloMessage
            {
                Role = TunnelRole.Mobile, Tenant = cfg.Tenant, Identity = cfg.Extension,
                Capabilities = new TunnelCapabilities { Codecs = Codecs, MaxStreams = 2 },
            };
            // If this throws, no field has been set and IsConnected stays false; the exception
            // reaches the caller.
            var conn = await TunnelClient.ConnectAsync(cfg.Host, cfg.Port, cfg.ClientCertificate(), cfg.CaCertificate(), hello, ct)
                .ConfigureAwait(false);
            _cfg = cfg;
            _conn = conn;
            // The closure keeps this exact connection, so OnTunnelClosed can ignore events from a
            // link that is no longer current.
            conn.Closed += () => OnTunnelClosed(conn);
            // Started without awaiting; its completion is not observed here.
            _ = conn.RunAsync();
            _channel = new TunnelSipChannel(conn);
            _transport = new SIPTransport(_channel, TunnelSipChannel.TunnelEndPoint)
            {
                UserAgent = UserAgent,
                Trace = line => Trace?.Invoke(line),
            };
            _transport.SIPTransportRequestReceived += (_, _, req) => OnRequestAsync(req);
            // The registration expiry is 300 seconds, and cfg.Domain serves as the registrar.
            reg = _registration = new SIPRegistrationUserAgent(_transport, cfg.Extension, cfg.SipPassword, cfg.Domain, 300);
            // Handlers capture reg, so OnRegistration can discard events from a registration that
            // has since been replaced or cleared.
            reg.RegistrationSuccessful += (_, _) => OnRegistration(reg, true, "Registered");
            reg.RegistrationFailed += (_, _, why) => OnRegistration(reg, false, "Registration failed: " + why);
            reg.RegistrationRemoved += _ => OnRegistration(reg, false, "Unregistered");
            IsConnected = true;
            SetStatus("Connected");
        }
        finally
        {
            _connectGate.Release();
        }
        // Runs outside the gate, so DisposeAsync and tunnel-loss handling are not blocked while
        // registering; the outcome arrives only through the registration events.
        await reg.StartAsync(ct).ConfigureAwait(false);
    }

    private void OnRegistration(SIPRegistrationUserAgent reg, bool registered, string status)
    {
        // Events from an older registration, or one cleared by DetachAll, change nothing.
        if (!ReferenceEquals(reg, _registration)) return;
        IsRegistered = registered;
        SetStatus(status);
    }

    /// <summary>
    /// Task.Run returns the Closed handler at once instead of making it wait on the gate.
    /// </summary>
    private void OnTunnelClosed(TunnelConnection conn) => _ = Task.Run(async () =>
    {
        List<Leg> legs;
        await _connectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // DisposeAsync clears _conn through DetachAll before disposing the connection, so that
            // link's Closed event stops here.
            if (!ReferenceEquals(_conn, conn)) return; // our own DisposeAsync, or an older link
            _registration?.Dispose();
            legs = DetachAll();
        }
        finally
        {
            _connectGate.Release();
        }
        // Done outside the gate so event handlers may call ConnectAsync again.
        FinishLegs(legs, "Connection lost");
        try { await conn.DisposeAsync().ConfigureAwait(false); } catch (Exception) { }
        SetStatus("Disconnected");
        Safe(() => Disconnected?.Invoke());
    });

    /// <summary>Unregisters and ends calls (best-effort), closes the tunnel; ConnectAsync may follow.</summary>
    public async ValueTask DisposeAsync()
    {
        TunnelConnection? conn;
        List<Leg> legs;
        await _connectGate.WaitAsync().ConfigureAwait(false);
        try
        {
            conn = _conn;
            if (conn is null) return;
            using (var cts = new CancellationTokenSource(GoodbyeTimeout))
            {
                var goodbyes = new List<Task>();
                foreach (var leg in new[] { _main, _consult, _parked })
                {
                    if (leg is null) continue;
                    // Set before hanging up so CallAsync and StartConsultAsync, still awaiting
                    // their dial, return without reporting.
                    leg.HangingUp = true;
                    goodbyes.Add(leg.Ua.HangupAsync(cts.Token));
                }
                // A call still ringing in is rejected with 480.
                if (_incoming is { } ringing) goodbyes.Add(ringing.Ua.RejectAsync(480));
                if (_registration is { } reg) goodbyes.Add(reg.StopAsync(cts.Token));
                // WaitAsync bounds operations that ignore the token; failures and timeouts are
                // ignored, and teardown goes on.
                try { await Task.WhenAll(goodbyes).WaitAsync(GoodbyeTimeout).ConfigureAwait(false); }
                catch (Exception) { /* best-effort */ }
            }
            // The registration is disposed, then DetachAll marks the legs ended before the
            // transport shuts down.
            _registration?.Dispose();
            legs = DetachAll();
        }
        finally
        {
            _connectGate.Release();
        }
        // A deliberate close reports "Call ended"; a lost tunnel reports "Connection lost".
        FinishLegs(legs, "Call ended");
        try { await conn.DisposeAsync().ConfigureAwait(false); } catch (Exception) { }
        SetStatus("Disconnected");
        Safe(() => Disconnected?.Invoke());
    }

    /// <summary>
    /// Drops the link state and takes every leg out of its slot (under the connect gate). The legs
    /// are marked ended before the transport fails their open transactions, so only
    /// <see cref="FinishLegs"/> reports them.
    /// </summary>
    private List<Leg> DetachAll()
    {
        List<Leg> legs;
        lock (_gate)
        {
            // TryEnd skips legs already ended elsewhere, so each leg is reported once; the caller
            // owns the legs returned.
            legs = new[] { _main, _consult, _parked, _incoming }.OfType<Leg>().Where(l => l.TryEnd()).ToList();
            _main = _consult = _parked = _incoming = null;
            _expectMerge = _muted = false;
        }
        // Runs after the legs are marked ended, so EndLeg calls set off by aborted transactions
        // return early.
        _transport?.Shutdown();
        _channel?.Close();
        _transport = null;
        _channel = null;
        _registration = null;
        _conn = null;
        IsConnected = IsRegistered = false;
        return legs;
    }

    /// <summary>
    /// All detached legs give one CallStateChanged(Ended) together. Example: losing a main and a
    /// parked leg raises Ended "Connection lost" once.
    /// </summary>
    private void FinishLegs(List<Leg> legs, string reason)
    {
        foreach (var leg in legs)
        {
            leg.Media.Close(reason);
            leg.Ua.Dispose();
        }
        if (ConsultState != ConsultState.None) RaiseConsult(ConsultState.None, reason);
        if (legs.Count > 0) RaiseCall(CallState.Ended, reason);
    }

    // ---------------- incoming calls ----------------

    private async Task OnRequestAsync(SIPRequest req)
    {
        // After DetachAll the transport is null, and the request is dropped without a reply.
        var transport = _transport;
        if (transport is null) return;
        // Only an INVITE without a To tag opens a new call. ACK gets no reply, OPTIONS gets 200,
        // and anything else gets 481.
        if (req.Method == SIPMethodsEnum.INVITE && req.Header.To?.Tag is null)
        {
            await OnInviteAsync(transport, req).ConfigureAwait(false);
            return;
        }
        if (req.Method == SIPMethodsEnum.ACK) return;
        await transport.SendResponseAsync(SIPResponse.GetResponse(req, req.Method == SIPMethodsEnum.OPTIONS ? 200 : 481))
            .ConfigureAwait(false);
    }

    private async Task OnInviteAsync(SIPTransport transport, SIPRequest invite)
    {
        var from = invite.Header.From;
        // Caller number comes from the From URI user, else its host, else "".
        var number = from?.URI.User ?? from?.URI.Host ?? "";
        var info = new IncomingCallInfo(string.IsNullOrWhiteSpace(from?.Name) ? number : from.Name!, number,
            invite.Header.CallId, invite.Header.Get("X-Welranex-Route"), invite.Header.Get("X-Welranex-Push-Id"));
        Leg? leg = null;
        lock (_gate)
        {
            // Room for one waiting call next to an answered one; nothing beyond that.
            bool busy = _incoming is not null || _consult is not null || _parked is not null || _main is { AnsweredAt: null };
            // A null from NewLeg, meaning no link, is also answered with 486.
            if (!busy && NewLeg(number) is { } created)
            {
                leg = _incoming = created;
                leg.Info = info;
                leg.Name = info.DisplayName;
            }
        }
        if (leg is null)
        {
            var busy = SIPResponse.GetResponse(invite, 486);
            // A final response needs a To tag, so a fresh one is added.
            busy.Header.To!.Tag = CallProperties.CreateNewTag();
            await transport.SendResponseAsync(busy).ConfigureAwait(false);
            return;
        }
        leg.Ua.AcceptIncoming(invite);
        leg.Media.SipCallId = leg.Ua.CallId;
        Wire(leg);
        // The caller's CANCEL ends the ringing leg as "Missed".
        leg.Ua.OnIncomingCallCancelled += () => EndLeg(leg, "Missed");
        await leg.Ua.SendRingingAsync().ConfigureAwait(false);
        // The leg may end during SendRingingAsync, through a CANCEL or a disconnect; then no
        // Incoming event is raised.
        if (leg.Ended) return;
        RaiseCall(CallState.Incoming, null);
        Safe(() => IncomingCall?.Invoke(info));
    }

    /// <summary>200 OK with the SDP answer; an active call is put on hold first (call waiting).</summary>
    public async Task AnswerAsync()
    {
        // A consult can start while a call rings in; it is cancelled first so only a main and a
        // parked leg remain.
        if (_consult is not null && _incoming is not null) await CancelConsultAsync().ConfigureAwait(false);
        Leg? leg, previous;
        lock (_gate)
        {
            leg = _incoming;
            if (leg is null) return;
            previous = _main;
            _incoming = null;
            // The current main moves to parked (null if none), under the lock, so EndLeg sees the
            // new slots.
            _parked = previous;
            _main = leg;
        }
        if (previous is not null && !previous.Ua.IsOnLocalHold)
            await previous.Ua.SetLocalHoldAsync(true).ConfigureAwait(false);
        // When the answer fails, ending the new main makes EndLeg promote the parked call back to
        // main.
        if (!await leg.Ua.AnswerAsync(leg.Media).ConfigureAwait(false))
        {
            EndLeg(leg, leg.Ended ? "Missed" : "Call failed");
            return;
        }
        leg.AnsweredAt = DateTimeOffset.Now;
        // The answered leg becomes the one heard before its media starts.
        _router.SetLive(leg.Port);
        await StartMediaAsync(leg).ConfigureAwait(false);
        RaiseCall(CallState.Answered, null);
    }

    public Task DeclineAsync() => RejectIncomingAsync(603, "Decline", "Declined");

    /// <summary>486 Busy Here: the server diverts the call to voicemail.</summary>
    public Task SendToVoicemailAsync() => RejectIncomingAsync(486, "Busy Here", "Sent to voicemail");

    private async Task RejectIncomingAsync(int code, string phrase, string reason)
    {
        // The leg is rejected with the given code, then ended with the reason shown.
        var leg = _incoming;
        if (leg is null) return;
        await leg.Ua.RejectAsync(code, phrase).ConfigureAwait(false);
        EndLeg(leg, reason);
    }

    // ---------------- outgoing calls ----------------

    /// <summary>Dials; fire-and-forget: every outcome arrives as CallStateChanged.</summary>
    public async Task CallAsync(string number, string? selectedCallerId = null)
    {
        Leg? leg = null;
        string? fail = null;
        var uri = ToUri(number);
        lock (_gate)
        {
            // Checks run in this order. An empty fail marks "already in a call", which is traced
            // but raises no event.
            if (!IsConnected || _transport is null) fail = "Not connected";
            else if (!IsRegistered) fail = "Not registered";
            else if (uri is null) fail = "Invalid number";
            else if (_main is not null) fail = ""; // already in a call: leave that call's screen alone
            else _main = leg = NewLeg(number);
        }
        if (leg is null)
        {
            Trace?.Invoke("call not placed: " + (fail is { Length: > 0 } ? fail : "already in a call"));
            // Example: unregistered gives CallStateChanged(Ended, "Not registered"), while a
            // second call during a call only writes a trace line.
            if (fail is { Length: > 0 }) RaiseCall(CallState.Ended, fail);
            return;
        }
        RaiseCall(CallState.Ringing, null);
        var headers = string.IsNullOrWhiteSpace(selectedCallerId) ? null
            : new[] { new KeyValuePair<string, string>("X-Welranex-Caller-Id", selectedCallerId.Trim()) };
        var why = await DialAsync(leg, uri!, headers, () => RaiseCall(CallState.Ringing, null)).ConfigureAwait(false);
        // Whoever hung up or detached the leg meanwhile has already reported it.
        if (leg.Ended || leg.HangingUp) return;
        if (why is not null)
        {
            EndLeg(leg, why);
            return;
        }
        _router.SetLive(leg.Port);
        RaiseCall(CallState.Answered, null);
    }

    /// <summary>INVITE on a new leg; null when answered (media started), else the reason it failed.</summary>
    private async Task<string?> DialAsync(Leg leg, SIPURI uri, IEnumerable<KeyValuePair<string, string>>? headers, Action onRinging)
    {
        // The comment's order matters: SipCallId must be set before CallAsync sends the INVITE.
        leg.Media.SipCallId = leg.Ua.CallId; // before the INVITE, so the server's MediaOpen is adopted
        Wire(leg);
        // Several provisional responses (180, 183...) may arrive; the exchange lets onRinging fire
        // once.
        int rang = 0;
        try
        {
            var resp = await leg.Ua.CallAsync(uri, leg.Media, headers, r =>
            {
                if (r.StatusCode >= 180 && Interlocked.Exchange(ref rang, 1) == 0) onRinging();
            }).ConfigureAwait(false);
            // A non-2xx final response becomes a reason through FailureReason.
            if (!resp.IsSuccess) return FailureReason(resp);
            leg.AnsweredAt = DateTimeOffset.Now;
            // A display name in the answer's To header replaces the dialled number as the shown
            // name.
            if (resp.Header.To?.Name is { Length: > 0 } name) leg.Name = name;
            await StartMediaAsync(leg).ConfigureAwait(false);
            return null;
        }
        catch (Exception ex)
        {
            // Cancellation reads as "Call ended"; other failures show their exception message.
            return ex is OperationCanceledException ? "Call ended" : ex.Message;
        }
    }

    /// <summary>
    /// Example: 480 gives "No answer", 600 gives "Busy", and other codes such as 404 give r.Status.
    /// </summary>
    private static string FailureReason(SIPResponse r) => r.StatusCode switch
    {
        486 or 600 => "Busy",
        603 => "Declined",
        408 or 480 or 487 => "No answer",
        _ => r.Status,
    };

    /// <summary>CANCEL before answer, BYE after; with no call but one ringing in, declines it.</summary>
    public async Task HangupAsync()
    {
        var leg = _main;
        if (leg is null)
        {
            if (_incoming is not null) await DeclineAsync().ConfigureAwait(false);
            return;
        }
        // EndLeg then promotes an open consult or a parked leg to main.
        await HangupLegAsync(leg).ConfigureAwait(false);
        EndLeg(leg, "Call ended");
    }

    private static async Task HangupLegAsync(Leg leg)
    {
        leg.HangingUp = true;
        // Bounded by the transaction timeout; errors are only traced, so callers always go on to
        // EndLeg.
        using var cts = new CancellationTokenSource(SIPTransport.TransactionTimeout);
        try { await leg.Ua.HangupAsync(cts.Token).ConfigureAwait(false); }
        catch (Exception ex) { Trace?.Invoke("hangup: " + ex.Message); }
    }

    // ---------------- in-call controls ----------------

    public bool ToggleMute()
    {
        // Under the lock so every live leg gets the same value; legs created later copy _muted in
        // NewLeg.
        lock (_gate)
        {
            _muted = !_muted;
            foreach (var leg in new[] { _main, _consult, _parked })
                if (leg is not null) leg.Media.MicrophoneMuted = _muted;
            return _muted;
        }
    }

    /// <summary>Re-INVITE a=sendonly / a=sendrecv on the main leg; returns <see cref="IsOnHold"/> after it.</summary>
    public async Task<bool> ToggleHoldAsync()
    {
        var leg = _main;
        // Without an answered main leg nothing is sent, and the current state is returned.
        if (leg?.AnsweredAt is null) return IsOnHold;
        await leg.Ua.SetLocalHoldAsync(!leg.Ua.IsOnLocalHold).ConfigureAwait(false);
        return IsOnHold;
    }

    /// <summary>RFC 4733 event on the leg being heard (the consult leg while it is up).</summary>
    public Task SendDtmfAsync(char key)
    {
        // 0-9 map to 0-9, '*' to 10, '#' to 11, and A-D (either case) to 12-15, so 'c' gives 14;
        // other keys give -1 and are ignored.
        int tone = key switch
        {
            >= '0' and <= '9' => key - '0',
            '*' => 10,
            '#' => 11,
            >= 'A' and <= 'D' => 12 + key - 'A',
            >= 'a' and <= 'd' => 12 + key - 'a',
            _ => -1,
        };
        // An answered consult leg is the one heard, so it gets the tones.
        var leg = _consult is { AnsweredAt: not null } c ? c : _main;
        if (tone < 0 || leg?.AnsweredAt is null) return Task.CompletedTask;
        return leg.Media.SendDtmf((byte)tone, CancellationToken.None);
    }

    // ---------------- transfer, consult, merge ----------------

    /// <summary>REFER to <paramref name="target"/>; true once the NOTIFY reports success (the call then ends "Transferred").</summary>
    public async Task<bool> BlindTransferAsync(string target)
    {
        var leg = _main;
        var uri = ToUri(target);
        if (leg?.AnsweredAt is null || uri is null) return false;
        // Set before the REFER so a far-end BYE during the transfer reports "Transferred" through
        // OnRemoteByeAsync.
        leg.EndReason = "Transferred";
        bool ok = await leg.Ua.TransferAsync(uri.ToString(), TransferTimeout).ConfigureAwait(false);
        // A failed REFER on a live leg restores the normal reason; if the leg ended meanwhile, the
        // transfer counts as done.
        if (!ok && !leg.Ended)
        {
            leg.EndReason = null;
            return false;
        }
        await HangupLegAsync(leg).ConfigureAwait(false);
        EndLeg(leg, "Transferred");
        return true;
    }

    /// <summary>Holds the main leg and dials <paramref name="target"/> on a consult leg.</summary>
    public async Task<bool> StartConsultAsync(string target)
    {
        Leg? main, leg = null;
        string? fail = null;
        var uri = ToUri(target);
        lock (_gate)
        {
            main = _main;
            // Checks run in order; a null from NewLeg means the link is gone.
            if (main?.AnsweredAt is null) fail = "No active call";
            else if (_consult is not null) fail = "A consult call is already open";
            else if (uri is null) fail = "Invalid number";
            else if ((leg = NewLeg(target)) is null) fail = "Not connected";
            else _consult = leg;
        }
        if (leg is null)
        {
            // Reported without touching ConsultState: no consult leg was made (or another one stays open).
            Safe(() => ConsultStateChanged?.Invoke(ConsultState.Failed, fail));
            return false;
        }
        string? why = null;
        // The main leg is held before dialling; an existing local hold is kept.
        if (!main!.Ua.IsOnLocalHold && !await main.Ua.SetLocalHoldAsync(true).ConfigureAwait(false))
            why = "Couldn't hold the call";
        else
        {
            RaiseConsult(ConsultState.Ringing, null);
            // The consult leg is made the one heard before dialling starts.
            _router.SetLive(leg.Port);
            why = await DialAsync(leg, uri!, null, () => { }).ConfigureAwait(false);
        }
        if (leg.Ended || leg.HangingUp) return false; // cancelled meanwhile; CancelConsultAsync reports it
        if (why is null)
        {
            RaiseConsult(ConsultState.Answered, null);
            return true;
        }
        // Failed is reported first; ending the leg then raises None, and the main call is resumed.
        RaiseConsult(ConsultState.Failed, why);
        EndLeg(leg, why);
        await ResumeMainAsync().ConfigureAwait(false);
        return false;
    }

    /// <summary>Ends the consult leg (CANCEL or BYE) and resumes the main leg.</summary>
    public async Task CancelConsultAsync()
    {
        var leg = _consult;
        if (leg is null) return;
        await HangupLegAsync(leg).ConfigureAwait(false);
        EndLeg(leg, "Cancelled");
        await ResumeMainAsync().ConfigureAwait(false);
    }

    /// <summary>REFER on the main leg with Refer-To the consult party and Replaces = the consult dialog.</summary>
    public async Task<bool> CompleteAttendedTransferAsync()
    {
        Leg? main = _main, consult = _consult;
        // Both legs must be answered and the consult leg must have a dialog.
        if (main?.AnsweredAt is null || consult?.AnsweredAt is null || consult.Ua.Dialogue is not { } d
            || ToUri(consult.Number) is not { } target)
            return false;
        // Example: Call-ID abc with remote tag r and local tag l gives "abc;to-tag=r;from-tag=l",
        // escaped as "abc%3Bto-tag%3Dr%3Bfrom-tag%3Dl".
        target.Headers = "Replaces=" + Uri.EscapeDataString($"{d.CallId};to-tag={d.RemoteTag};from-tag={d.LocalTag}");
        main.EndReason = "Transferred";
        // Silent keeps the consult leg's end quiet during the transfer and stops EndLeg from
        // promoting it.
        consult.Silent = true;
        bool ok = await main.Ua.TransferAsync(target.ToString(), TransferTimeout).ConfigureAwait(false);
        if (!ok && !main.Ended)
        {
            main.EndReason = null;
            consult.Silent = false;
            // A silent consult that ended meanwhile was never reported, so None is raised here and
            // the main call resumes.
            if (consult.Ended)
            {
                RaiseConsult(ConsultState.None, null);
                await ResumeMainAsync().ConfigureAwait(false);
            }
            return false;
        }
        await Task.WhenAll(HangupLegAsync(consult), HangupLegAsync(main)).ConfigureAwait(false);
        // The consult ends first, so ending main finds no consult to promote.
        EndLeg(consult, "Transferred");
        RaiseConsult(ConsultState.None, null);
        EndLeg(main, "Transferred");
        return true;
    }

    /// <summary>The REST merge is under way: the server's BYE on the consult leg means "conference".</summary>
    public void ExpectMerge() => _expectMerge = true;

    /// <summary>
    /// Clears the flag, so a later BYE on the consult leg ends it normally.
    /// </summary>
    public void CancelMerge() => _expectMerge = false;

    // ---------------- leg plumbing ----------------

    /// <summary>A new leg on the current link, or null without one. Call under _gate.</summary>
    private Leg? NewLeg(string number)
    {
        // Null when no link is up.
        if (_transport is null || _conn is null || _cfg is null) return null;
        var ua = new SIPUserAgent(_transport, new SIPUserField(_cfg.DisplayName, new SIPURI(_cfg.Extension, _cfg.Domain)));
        var port = _router.CreatePort();
        var media = new TunnelMediaSession(_conn, port) { MicrophoneMuted = _muted };
        return new Leg(ua, media, port, number);
    }

    private void Wire(Leg leg)
    {
        // A BYE from the far end goes to OnRemoteByeAsync; the returned task is discarded.
        leg.Ua.OnCallHungup += () => _ = OnRemoteByeAsync(leg);
        leg.Ua.OnRemoteHoldChanged += _ =>
        {
            // Re-raising Answered for the main leg lets handlers re-read IsOnHold.
            if (ReferenceEquals(leg, _main)) RaiseCall(CallState.Answered, null);
        };
    }

    private async Task OnRemoteByeAsync(Leg leg)
    {
        bool merge;
        lock (_gate)
        {
            // A merge is read only when the flag is set and the BYE is on the consult leg; the
            // flag is consumed under the lock.
            merge = _expectMerge && ReferenceEquals(leg, _consult);
            if (merge) _expectMerge = false;
        }
        if (merge)
        {
            // Conference: the server bridged both parties into the main leg.
            leg.Silent = true;
            EndLeg(leg, null);
            if (_main is { } main) main.Name = "Conference";
            await ResumeMainAsync().ConfigureAwait(false);
            RaiseConsult(ConsultState.None, null);
            return;
        }
        // Read before EndLeg clears the slot.
        bool consult = ReferenceEquals(leg, _consult);
        // EndReason supplies a reason such as "Transferred" when the far end hangs up after a
        // REFER.
        EndLeg(leg, leg.EndReason ?? "Call ended");
        if (consult) await ResumeMainAsync().ConfigureAwait(false);
    }

    /// <summary>The main leg becomes the one heard again, resumed if we held it.</summary>
    private async Task ResumeMainAsync()
    {
        var main = _main;
        if (main is null || main.Ended) return;
        _router.SetLive(main.Port);
        // The hold is released only if we set it.
        if (main.Ua.IsOnLocalHold) await main.Ua.SetLocalHoldAsync(false).ConfigureAwait(false);
        RaiseCall(CallState.Answered, null);
    }

    /// <summary>
    /// Ends one leg: media closed, dialog released, slot cleared. When the main leg ends, an
    /// open consult leg (or else a parked one) takes its place.
    /// </summary>
    private void EndLeg(Leg leg, string? reason)
    {
        // Only the first end of a leg proceeds.
        if (!leg.TryEnd()) return;
        leg.Media.Close(reason);
        leg.Ua.Dispose();
        Leg? promoted = null;
        bool wasMain = false, wasConsult = false, wasIncoming = false, consultPromoted = false;
        lock (_gate)
        {
            // A leg sits in at most one slot, and the first matching slot is cleared.
            if (ReferenceEquals(_incoming, leg)) { _incoming = null; wasIncoming = true; }
            else if (ReferenceEquals(_consult, leg)) { _consult = null; wasConsult = true; }
            else if (ReferenceEquals(_parked, leg)) _parked = null;
            else if (ReferenceEquals(_main, leg))
            {
                wasMain = true;
                // Example: when main ends with a non-silent consult open, the consult becomes
                // main; otherwise a parked leg does. A silent consult stays where it is.
                if (_consult is { Silent: false } c) { promoted = c; _consult = null; consultPromoted = true; }
                else if (_parked is { } p) { promoted = p; _parked = null; }
                _main = promoted;
            }
            // With no main, consult or incoming leg left, mute and a pending merge are reset.
            if (_main is null && _consult is null && _incoming is null)
            {
                _muted = false;
                _expectMerge = false;
            }
        }
        if (promoted is not null) _router.SetLive(promoted.Port);
        // A silent leg raises nothing; an ended silent consult only resets ConsultState.
        if (leg.Silent)
        {
            if (wasConsult) ConsultState = ConsultState.None;
            return;
        }
        if (wasConsult) RaiseConsult(ConsultState.None, reason);
        // A ringing call that ends while another call is up re-raises Answered for that call;
        // otherwise the reason goes out with Ended.
        if (wasIncoming) RaiseCall(_main is null ? CallState.Ended : CallState.Answered, _main is null ? reason : null);
        if (!wasMain) return;
        if (consultPromoted) RaiseConsult(ConsultState.None, null);
        if (promoted is null) RaiseCall(CallState.Ended, reason);
        else RaiseCall(promoted.AnsweredAt is null ? CallState.Ringing : CallState.Answered, null);
    }

    private static async Task StartMediaAsync(Leg leg)
    {
        // A failing audio device leaves the call up (silent) rather than dropping it.
        try { await leg.Media.Start().ConfigureAwait(false); }
        catch (Exception ex) { Trace?.Invoke("media start failed: " + ex.Message); }
    }

    /// <summary>sip:{number}@{Domain}; a sip:/sips: URI is used as it is.</summary>
    private SIPURI? ToUri(string number)
    {
        // " 101 " becomes sip:101@Domain, "bob@host" is parsed as sip:bob@host, and sip: or sips:
        // text is parsed unchanged.
        var n = number.Trim();
        if (n.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || n.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
            return SIPURI.TryParse(n, out var uri) ? uri : null;
        // Empty input, or no configuration yet, gives null.
        if (n.Length == 0 || _cfg is null) return null;
        return n.Contains('@') ? (SIPURI.TryParse("sip:" + n, out var full) ? full : null) : new SIPURI(n, _cfg.Domain);
    }

    // ---------------- events ----------------

    private void SetStatus(string status)
    {
        lock (_gate)
        {
            // A repeated status, such as "Registered" again, is dropped.
            if (_lastStatus == status) return;
            _lastStatus = status;
        }
        Trace?.Invoke("session: " + status);
        Safe(() => StatusChanged?.Invoke(status));
    }

    private void RaiseCall(CallState state, string? reason) => Safe(() => CallStateChanged?.Invoke(state, reason));

    private void RaiseConsult(ConsultState state, string? reason)
    {
        // Set before the event, so handlers read the new value.
        ConsultState = state;
        Safe(() => ConsultStateChanged?.Invoke(state, reason));
    }

    private static void Safe(Action raise)
    {
        // A throwing handler is traced, so the session's own work goes on.
        try { raise(); }
        catch (Exception ex) { Trace?.Invoke("session event handler failed: " + ex.Message); }
    }
}
