// Part of the stand-in phone system server (stubs/PbxServer): the SIP side. A registrar with digest
// auth for the seeded extensions, and a back-to-back user agent: the caller's INVITE is one leg, the
// server rings the callee's registered phones (or a queue's logged-in members) on legs of its own and
// bridges the first to answer. A declined, busy, unanswered or unreachable extension goes to its
// voicemail. Hold, transfer (REFER with and without Replaces), merge and click-to-dial work on the
// legs; history, recordings and the live call state come from them.
using System.Globalization;
using System.Security.Cryptography;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using Welranex.Mobile.Services;

namespace PbxServer;

public sealed class PbxCalls
{
    /// <summary>What the server carries: both decode for voicemail, recordings and conferences.</summary>
    private static readonly CodecChoice[] Codecs = [new("G722", 9, 8000, 101, 8000), new("PCMU", 0, 8000, 101, 8000)];
    private readonly PbxState _state;
    private readonly Lock _gate = new(), _stateGate = new();
    private readonly List<PbxLink> _links = [];
    private readonly List<PbxCallLeg> _legs = [];

    public PbxCalls(PbxState state)
    {
        _state = state;
        state.CtiDialer = CtiDialAsync;
        state.CallMerger = MergeAsync;
    }

    /// <summary>A key a phone sent during a call (RFC 4733): its extension and the key.</summary>
    public event Action<string, char>? DtmfReceived;

    private string Domain => _state.Seed.SipDomain;

    private sealed record Routed(PbxCallLeg? Leg, string? Box, int Status);

    // ---------------------------------------------------------------- links and registration

    internal void Attach(PbxLink link)
    {
        link.Sip.SIPTransportRequestReceived += (_, _, req) => OnRequestAsync(link, req);
        lock (_gate) _links.Add(link);
    }

    /// <summary>The link dropped: it is no longer registered and its calls end.</summary>
    internal void Detach(PbxLink link)
    {
        List<PbxCallLeg> legs;
        lock (_gate)
        {
            _links.Remove(link);
            legs = _legs.Where(l => l.Link == link).ToList();
        }
        link.Register(null, 0);
        foreach (var leg in legs) HangUp(leg, drop: false);
        link.Sip.Shutdown();
    }

    private List<PbxLink> Phones(string extension, PbxLink? except = null)
    {
        lock (_gate) return _links.Where(l => l != except && l.User.Extension == extension && l.IsRegistered).ToList();
    }

    private async Task OnRequestAsync(PbxLink link, SIPRequest req)
    {
        switch (req.Method)
        {
            case SIPMethodsEnum.REGISTER:
                await link.Sip.SendResponseAsync(Register(link, req));
                break;
            case SIPMethodsEnum.INVITE when req.Header.To?.Tag is null:
                await OnInviteAsync(link, req);
                break;
            case SIPMethodsEnum.ACK:
                break;
            default:
                await link.Sip.SendResponseAsync(SIPResponse.GetResponse(req, req.Method == SIPMethodsEnum.OPTIONS ? 200 : 481));
                break;
        }
    }

    /// <summary>Digest auth against the user's SIP password; the device certificate fixes which extension it may register.</summary>
    private SIPResponse Register(PbxLink link, SIPRequest req)
    {
        var user = link.User;
        if (req.Header.To?.URI.User != user.Extension) return SIPResponse.GetResponse(req, 403);
        var auth = req.Header.Get("Authorization");
        var given = auth is null ? null : SIPDigest.ParseParameters(auth);
        if (given is null || link.Nonce is null || given.GetValueOrDefault("nonce") != link.Nonce)
        {
            link.Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            var challenge = SIPResponse.GetResponse(req, 401);
            challenge.Header.Add("WWW-Authenticate", SIPDigest.CreateChallenge(Domain, link.Nonce));
            return challenge;
        }
        if (given.GetValueOrDefault("username") != user.Extension || !SIPDigest.Verify(auth!, user.SipPassword, "REGISTER", link.Nonce))
            return SIPResponse.GetResponse(req, 403);
        var contact = req.Header.Contact.FirstOrDefault();
        var expires = Math.Clamp(int.TryParse(contact?.Parameters["expires"], out var e) ? e : req.Header.Expires ?? 300, 0, 3600);
        link.Register(contact?.URI, expires);
        var ok = SIPResponse.GetResponse(req, 200);
        if (contact is not null && expires > 0)
        {
            var bound = new SIPUserField(null, contact.URI);
            bound.Parameters["expires"] = expires.ToString(CultureInfo.InvariantCulture);
            ok.Header.Contact.Add(bound);
        }
        ok.Header.Expires = expires;
        return ok;
    }

    // ---------------------------------------------------------------- calls

    private async Task OnInviteAsync(PbxLink link, SIPRequest invite)
    {
        var me = link.User;
        var number = invite.URI.User ?? "";
        var codec = PickCodec(invite.Body);
        var a = Track(PbxCallLeg.Incoming(this, link, invite, new Party(number, NameOf(number)), codec ?? Codecs[0]));
        if (!link.IsRegistered || codec is null)
        {
            HangUp(a, drop: true, status: codec is null ? 488 : 403);
            return;
        }
        await a.RespondAsync(invite, 100);
        var callerId = invite.Header.Get("X-Welranex-Caller-Id");
        var caller = new Party(callerId is { Length: > 0 } && PbxEndpoints.CallerIds(_state, me).Contains(callerId) ? callerId : me.Extension, me.DisplayName);
        var rang = 0;
        var routed = await RouteAsync(caller, number, codec, link, a.Gone, _ =>
        {
            if (Interlocked.Exchange(ref rang, 1) == 0) a.RespondAsync(invite, 180);
        });
        if (routed.Leg is { } b) Bridge(a, b);
        if ((routed.Leg is not null || routed.Box is not null) && await a.AnswerAsync())
        {
            if (routed.Box is { } box) _ = VoicemailAsync(a, box, caller);
            return;
        }
        if (routed.Leg is { } late) HangUp(late, drop: true);
        if (a.IsEnded && _state.Queues.Any(q => q.Number == number))
            _state.AddAbandonedCall(caller.Number, caller.Name, number, a.Started, (int)(DateTimeOffset.UtcNow - a.Started).TotalSeconds);
        HangUp(a, drop: true, status: routed.Status);
    }

    /// <summary>
    /// Rings <paramref name="number"/> for <paramref name="caller"/>: an extension's registered phones, or a queue's
    /// logged-in members. An extension nobody answers leaves a missed call and gives its voicemail box.
    /// </summary>
    private async Task<Routed> RouteAsync(Party caller, string number, CodecChoice codec, PbxLink? from, CancellationToken gone,
        Action<PbxCallLeg>? ringing)
    {
        var user = _state.FindExtension(number);
        var queue = _state.Queues.FirstOrDefault(q => q.Number == number);
        if (user is null && queue is null) return new(null, null, 404);
        var phones = user is not null ? Phones(user.Extension, from)
            : queue!.Members.Where(m => m != from?.User.Extension && _state.FindExtension(m) is { QueueLoggedIn: true }).SelectMany(m => Phones(m)).ToList();
        var started = DateTimeOffset.UtcNow;
        var (leg, status) = phones.Count == 0 ? (null, 480) : await RingAsync(phones, caller, number, codec, gone, ringing);
        if (leg is not null || user is null || status == 488) return new(leg, null, status);
        _state.AddCallRecord(user.Extension, "missed", caller.Number, caller.Name, started, 0, (int)(DateTimeOffset.UtcNow - started).TotalSeconds);
        return new(null, gone.IsCancellationRequested ? null : user.Extension, status);
    }

    /// <summary>INVITEs every phone at once; the first to answer wins, the others are cancelled (or hung up when they answer
    /// late). No answer within the ring timeout is 480.</summary>
    private async Task<(PbxCallLeg?, int)> RingAsync(List<PbxLink> phones, Party caller, string number, CodecChoice codec,
        CancellationToken gone, Action<PbxCallLeg>? ringing)
    {
        var forks = phones.Select(p => Track(PbxCallLeg.Outgoing(this, p, caller, codec, Domain))).ToList();
        var won = new TaskCompletionSource<PbxCallLeg?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sync = new object();
        int left = forks.Count, status = 480;
        foreach (var fork in forks) _ = RingOneAsync(fork);
        using (var stop = CancellationTokenSource.CreateLinkedTokenSource(gone))
        {
            stop.CancelAfter(TimeSpan.FromSeconds(_state.Seed.RingTimeoutSeconds));
            try { await won.Task.WaitAsync(stop.Token); }
            catch (OperationCanceledException) { }
        }
        lock (sync) won.TrySetResult(null);
        var winner = won.Task.Result;
        foreach (var fork in forks)
            if (fork != winner) _ = fork.CancelAsync();
        return (winner, winner is not null ? 200 : gone.IsCancellationRequested ? 487 : status);

        async Task RingOneAsync(PbxCallLeg fork)
        {
            var code = await fork.InviteAsync(number, ringing);
            bool mine;
            lock (sync)
            {
                mine = code == 200 && won.TrySetResult(fork);
                if (code is not (200 or 487)) status = code;
                if (--left == 0) won.TrySetResult(null);
            }
            if (mine) fork.Direction = "in";
            else if (code == 200) HangUp(fork, drop: true);
        }
    }

    /// <summary>The voicemail leg: a beep, then the caller's audio is kept until they hang up or the limit is reached.</summary>
    private async Task VoicemailAsync(PbxCallLeg leg, string box, Party from)
    {
        leg.Voicemail = (box, from, new CallRecorder(leg.Codec));
        await leg.PlayAsync(CallRecorder.Beep());
        try { await Task.Delay(TimeSpan.FromSeconds(_state.Seed.VoicemailMaxSeconds), leg.Gone); }
        catch (OperationCanceledException) { return; }
        HangUp(leg, drop: true);
    }

    private PbxCallLeg Track(PbxCallLeg leg)
    {
        lock (_gate) _legs.Add(leg);
        return leg;
    }

    private void Bridge(PbxCallLeg a, PbxCallLeg b)
    {
        lock (_gate) (a.Peer, b.Peer) = (b, a);
    }

    /// <summary>Ends a leg and what it talked to: its bridged peer, or its place in a conference (the last one left is hung up).
    /// <paramref name="drop"/> also tells the leg's own phone (BYE, CANCEL or <paramref name="status"/>).</summary>
    internal void HangUp(PbxCallLeg leg, bool drop, int status = 480)
    {
        if (!End(leg, drop, status)) return;
        PbxCallLeg? peer;
        Conference? conference;
        lock (_gate)
        {
            (peer, conference) = (leg.Peer, leg.Conference);
            (leg.Peer, leg.Conference) = (null, null);
            if (peer?.Peer == leg) peer.Peer = null;
        }
        if (peer is not null) HangUp(peer, drop: true);
        if (conference?.Remove(leg) is [var last]) HangUp(last, drop: true);
    }

    /// <summary>Ends one leg: its stream closes and its history record, recording or voicemail are stored.</summary>
    internal bool End(PbxCallLeg leg, bool drop, int status = 480)
    {
        if (!leg.TryEnd(out var answered)) return false;
        lock (_gate) _legs.Remove(leg);
        var now = DateTimeOffset.UtcNow;
        var ext = leg.User.Extension;
        if (leg.Direction is { } direction)
            _state.AddCallRecord(ext, direction, leg.Party.Number, leg.Party.Name, leg.Started,
                leg.AnsweredAt is { } at ? (int)Math.Round((now - at).TotalSeconds) : 0, (int)((leg.AnsweredAt ?? now) - leg.Started).TotalSeconds);
        if (leg.Recording is { IsEmpty: false } rec)
            _state.AddRecording(ext, leg.Direction ?? "in", leg.Party.Number, leg.Party.Name, rec.Started, rec.Seconds, rec.ToWav());
        if (leg.Voicemail is { } vm && !vm.Tape.IsEmpty)
            _state.AddVoicemail(vm.Box, vm.From.Number, vm.From.Name, vm.Tape.ToWav(), vm.Tape.Seconds);
        UpdateState(ext);
        if (drop) _ = leg.DropAsync(answered, status);
        return true;
    }

    internal async Task OnDialogRequestAsync(PbxCallLeg leg, SIPRequest req)
    {
        switch (req.Method)
        {
            case SIPMethodsEnum.ACK:
                return;
            case SIPMethodsEnum.CANCEL:
                await leg.RespondAsync(req, 200);
                if (!leg.Outbound && !leg.IsAnswered) HangUp(leg, drop: true, status: 487);
                return;
            case SIPMethodsEnum.BYE:
                HangUp(leg, drop: false);
                await leg.RespondAsync(req, 200);
                return;
            case SIPMethodsEnum.INVITE:
                if (req.Header.To?.Tag is not null) await OnReinviteAsync(leg, req);
                return;
            case SIPMethodsEnum.REFER:
                await OnReferAsync(leg, req);
                return;
            default:
                await leg.RespondAsync(req, req.Method is SIPMethodsEnum.NOTIFY or SIPMethodsEnum.OPTIONS or SIPMethodsEnum.INFO ? 200 : 501);
                return;
        }
    }

    /// <summary>Hold and resume: the phone's direction is passed on to the party it talks to.</summary>
    private async Task OnReinviteAsync(PbxCallLeg leg, SIPRequest req)
    {
        var direction = MediaStreamStatusEnum.SendRecv;
        try { if (req.Body is { Length: > 0 } sdp) direction = SDP.ParseSDPDescription(sdp).GetMediaStreamStatus(); }
        catch (FormatException)
        {
            await leg.RespondAsync(req, 488);
            return;
        }
        leg.PhoneHolds = direction is MediaStreamStatusEnum.SendOnly or MediaStreamStatusEnum.Inactive;
        if (leg.Peer is { } peer && peer.ServerHolds != leg.PhoneHolds)
        {
            await peer.HoldAsync(leg.PhoneHolds);
            UpdateState(peer.User.Extension);
        }
        UpdateState(leg.User.Extension);
        var answer = direction switch
        {
            MediaStreamStatusEnum.SendOnly => MediaStreamStatusEnum.RecvOnly,
            MediaStreamStatusEnum.RecvOnly => MediaStreamStatusEnum.SendOnly,
            MediaStreamStatusEnum.Inactive => MediaStreamStatusEnum.Inactive,
            _ => MediaStreamStatusEnum.SendRecv,
        };
        await leg.RespondAsync(req, 200, CallSdp.BuildAnswer(leg.Codec, answer).ToString());
    }

    /// <summary>
    /// REFER from <paramref name="x"/>: its party is connected to the Refer-To target (rung as a new call), or with
    /// Replaces to the party of the named consult dialog. The outcome goes back in a refer NOTIFY.
    /// </summary>
    private async Task OnReferAsync(PbxCallLeg x, SIPRequest req)
    {
        SIPURI? to = null;
        try { if (req.Header.Get("Refer-To") is { } value) to = SIPUserField.ParseSIPUserField(value).URI; }
        catch (FormatException) { }
        var y = x.Peer;
        if (to?.User is not { Length: > 0 } number || y is null)
        {
            await x.RespondAsync(req, to is null ? 400 : 403);
            return;
        }
        await x.RespondAsync(req, 202);
        var replaces = to.Headers?.Split('&').FirstOrDefault(h => h.StartsWith("Replaces=", StringComparison.OrdinalIgnoreCase)) is { } r
            ? Uri.UnescapeDataString(r["Replaces=".Length..]).Split(';')[0] : null;
        var status = 481;
        if (replaces is not null)
        {
            PbxCallLeg? c = null;
            lock (_gate)
            {
                if (_legs.FirstOrDefault(l => l.CallId == replaces && l.User == x.User) is { Peer: { } target } consult && x.Peer == y)
                {
                    c = target;
                    (x.Peer, consult.Peer) = (null, null);
                    (y.Peer, c.Peer) = (c, y);
                }
            }
            if (c is not null)
            {
                status = 200;
                await ResumeAsync(y, c);
            }
        }
        else
        {
            var party = new Party(y.User.Extension, y.User.DisplayName);
            var routed = await RouteAsync(party, number, y.Codec, y.Link, y.Gone, null);
            status = routed.Status;
            if ((routed.Leg is not null || routed.Box is not null) && !y.IsEnded)
            {
                lock (_gate)
                {
                    (x.Peer, y.Peer) = (null, routed.Leg);
                    if (routed.Leg is { } c) c.Peer = y;
                }
                if (routed.Box is { } box) _ = VoicemailAsync(y, box, party);
                status = 200;
                await ResumeAsync(y);
            }
            else if (routed.Leg is { } late) HangUp(late, drop: true);
        }
        await x.NotifyAsync(status);
    }

    /// <summary>Takes the server's hold off legs that now talk to someone new.</summary>
    private async Task ResumeAsync(params PbxCallLeg[] legs)
    {
        foreach (var leg in legs.Where(l => l.ServerHolds))
        {
            await leg.HoldAsync(false);
            UpdateState(leg.User.Extension);
        }
    }

    /// <summary>Merge: the user's held call and the call they consult on become one conference; the consult leg is hung up.</summary>
    private async Task<bool> MergeAsync(PbxUser user)
    {
        PbxCallLeg main, consult, held;
        lock (_gate)
        {
            var mine = _legs.Where(l => l.User == user && l.IsAnswered && l.Peer is not null).ToList();
            if (mine.Count != 2 || mine.Count(l => l.PhoneHolds) != 1) return false;
            main = mine.First(l => l.PhoneHolds);
            consult = mine.First(l => !l.PhoneHolds);
            held = main.Peer!;
            var other = consult.Peer!;
            main.Peer = held.Peer = consult.Peer = other.Peer = null;
            _ = new Conference([main, held, other]);
        }
        await ResumeAsync(held);
        HangUp(consult, drop: true);
        return true;
    }

    /// <summary>Click-to-dial: rings the user's own phones first, then places the call to <paramref name="number"/> from the one that answered.</summary>
    private Task<bool> CtiDialAsync(PbxUser user, string number, string? callerId)
    {
        var phones = Phones(user.Extension);
        if (phones.Count == 0) return Task.FromResult(false);
        _ = Task.Run(async () =>
        {
            var shown = new Party(number, NameOf(number));
            var (u, _) = await RingAsync(phones, shown, user.Extension, Codecs[0], CancellationToken.None, null);
            if (u is null) return;
            u.Direction = "out";
            var caller = new Party(string.IsNullOrEmpty(callerId) ? user.Extension : callerId, user.DisplayName);
            var routed = await RouteAsync(caller, number, u.Codec, u.Link, u.Gone, null);
            if (routed.Leg is { } b)
            {
                Bridge(u, b);
                if (u.IsEnded) HangUp(b, drop: true);
            }
            else if (routed.Box is { } box && !u.IsEnded) _ = VoicemailAsync(u, box, caller);
            else HangUp(u, drop: true);
        });
        return Task.FromResult(true);
    }

    // ---------------------------------------------------------------- state and helpers

    /// <summary>Works out an extension's live call state from its legs and broadcasts it when it changed.</summary>
    internal void UpdateState(string extension)
    {
        lock (_stateGate)
        {
            PbxCallLeg? talking, held, ringing;
            lock (_gate)
            {
                var legs = _legs.Where(l => l.User.Extension == extension && !l.IsEnded).ToList();
                talking = legs.FirstOrDefault(l => l.IsAnswered && !l.PhoneHolds && !l.ServerHolds);
                held = legs.FirstOrDefault(l => l.IsAnswered);
                ringing = legs.FirstOrDefault(l => l.Outbound && l.Rang && !l.IsAnswered);
            }
            var (state, leg) = talking is not null ? ("oncall", talking) : held is not null ? ("held", held)
                : ringing is not null ? ("ringing", ringing) : ("idle", null);
            lock (_state.Sync)
            {
                var now = _state.LiveCalls.GetValueOrDefault(extension);
                if ((now?.State ?? "idle") == state && now?.PartyNumber == leg?.Party.Number) return;
            }
            _ = _state.SetCallStateAsync(extension, state, leg?.Party.Number, leg?.Party.Name);
        }
    }

    internal void OnDtmf(string extension, char key) => DtmfReceived?.Invoke(extension, key);

    /// <summary>G.722 when the offer has it, else PCMU; null when it has neither.</summary>
    private static CodecChoice? PickCodec(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp)) return null;
        foreach (var codec in Codecs)
            if (CallSdp.Negotiate(sdp, codec) is { } got && got.Name.Equals(codec.Name, StringComparison.OrdinalIgnoreCase) && got.PayloadType == codec.PayloadType)
                return got;
        return null;
    }

    private string? NameOf(string number)
        => _state.FindExtension(number)?.DisplayName ?? _state.Queues.FirstOrDefault(q => q.Number == number)?.Name
           ?? _state.Phonebook.FirstOrDefault(c => c.Number == number)?.DisplayName;
}
