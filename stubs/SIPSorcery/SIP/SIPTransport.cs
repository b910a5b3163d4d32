// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 TunnelSession.cs). Not the real SIPSorcery code.
// SIP transport and transaction layer over one reliable SIPChannel with a single peer: no
// retransmission timers, only a transaction timeout so an unanswered request fails.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;

namespace SIPSorcery.SIP;

public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);

public sealed class SIPTransport : IDisposable
{
    private readonly SIPChannel _channel;
    private readonly SIPEndPoint _remote;
    private readonly ConcurrentDictionary<string, Pending> _pending = new();
    private readonly ConcurrentDictionary<string, Func<SIPRequest, Task>> _dialogs = new();
    private volatile bool _closed;

    private sealed class Pending(SIPRequest request, Action<SIPResponse>? onProvisional)
    {
        public readonly SIPRequest Request = request;
        public readonly Action<SIPResponse>? OnProvisional = onProvisional;
        public readonly TaskCompletionSource<SIPResponse> Final = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool GotProvisional;
    }

    /// <summary>How long a client transaction waits for a final response (for INVITE: for the first response).</summary>
    public static TimeSpan TransactionTimeout { get; set; } = TimeSpan.FromSeconds(32);

    /// <summary>Stamped as User-Agent on every message sent that carries none.</summary>
    public string? UserAgent { get; set; }

    /// <summary>Diagnostics: one line per message sent ("SIP >") or received ("SIP <").</summary>
    public Action<string>? Trace { get; set; }

    /// <summary>Requests that belong to no registered call (new INVITEs, OPTIONS, strays).</summary>
    public event SIPTransportRequestAsyncDelegate? SIPTransportRequestReceived;

    /// <param name="remote">Where requests go; responses go back the same way.</param>
    public SIPTransport(SIPChannel channel, SIPEndPoint remote)
    {
        _channel = channel;
        _remote = remote;
        channel.SIPMessageReceived = OnMessageReceived;
    }

    public SIPChannel Channel => _channel;

    /// <summary>sip:user@listen-address:port: the Contact of this UA.</summary>
    public SIPURI GetContactURI(string? user) =>
        new(user, _channel.ListeningIPAddress + ":" + _channel.Port.ToString(CultureInfo.InvariantCulture));

    public SIPViaHeader CreateVia() =>
        new(_channel.ListeningIPAddress + ":" + _channel.Port.ToString(CultureInfo.InvariantCulture),
            CallProperties.CreateBranchId(), _channel.SIPProtocol.ToString().ToUpperInvariant());

    /// <summary>Routes every request with this Call-ID to <paramref name="handler"/> instead of the event.</summary>
    public void RegisterCall(string callId, Func<SIPRequest, Task> handler) => _dialogs[callId] = handler;

    public void UnregisterCall(string callId) => _dialogs.TryRemove(callId, out _);

    /// <summary>Sends without a transaction (ACK, or a request whose answer is not wanted). Adds Via if missing.</summary>
    public Task<SocketError> SendRequestAsync(SIPRequest req)
    {
        if (req.Header.Vias.Count == 0) req.Header.Vias.Add(CreateVia());
        if (req.Header.MaxForwards < 0) req.Header.MaxForwards = 70;
        return SendAsync(req);
    }

    public Task<SocketError> SendResponseAsync(SIPResponse resp) => SendAsync(resp);

    /// <summary>
    /// Client transaction: sends <paramref name="req"/> and returns its final response. Provisional
    /// responses go to <paramref name="onProvisional"/>. No answer within <see cref="TransactionTimeout"/>
    /// gives a local 408; a send failure or closed transport a local 503. A non-2xx final answer to
    /// INVITE is ACKed here.
    /// </summary>
    public async Task<SIPResponse> SendTransactionAsync(SIPRequest req, Action<SIPResponse>? onProvisional = null,
        CancellationToken ct = default)
    {
        if (req.Header.Vias.Count == 0) req.Header.Vias.Add(CreateVia());
        if (req.Header.MaxForwards < 0) req.Header.MaxForwards = 70;
        var key = Key(req.Branch, req.Header.CSeqMethod);
        var tx = new Pending(req, onProvisional);
        _pending[key] = tx;
        try
        {
            if (_closed || await SendAsync(req).ConfigureAwait(false) != SocketError.Success)
                return Local(req, 503, "Transport unavailable");
            while (true)
            {
                // INVITE: once the far end answered provisionally it may ring for minutes; only the
                // transport closing (or ct) ends that wait.
                var timeout = tx.GotProvisional && req.Method == SIPMethodsEnum.INVITE ? Timeout.InfiniteTimeSpan : TransactionTimeout;
                var delay = Task.Delay(timeout, ct);
                var done = await Task.WhenAny(tx.Final.Task, delay).ConfigureAwait(false);
                if (done == tx.Final.Task) return await tx.Final.Task.ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (!(tx.GotProvisional && req.Method == SIPMethodsEnum.INVITE))
                    return Local(req, 408, "Request Timeout");
            }
        }
        finally
        {
            _pending.TryRemove(key, out _);
        }
    }

    /// <summary>Ends an open client transaction with a local final response.</summary>
    public void TerminateTransaction(SIPRequest req, int statusCode, string? reason = null)
    {
        if (_pending.TryGetValue(Key(req.Branch, req.Header.CSeqMethod), out var tx))
            tx.Final.TrySetResult(Local(req, statusCode, reason ?? SIPResponse.DefaultReason(statusCode)));
    }

    /// <summary>Fails every open transaction with 503 and stops sending.</summary>
    public void Shutdown()
    {
        _closed = true;
        foreach (var tx in _pending.Values) tx.Final.TrySetResult(Local(tx.Request, 503, "Transport closed"));
        _dialogs.Clear();
    }

    public void Dispose() => Shutdown();

    private static SIPResponse Local(SIPRequest req, int code, string? reason) => SIPResponse.GetResponse(req, code, reason);

    private static string Key(string? branch, SIPMethodsEnum method) =>
        (branch ?? "") + "|" + (method == SIPMethodsEnum.ACK ? SIPMethodsEnum.INVITE : method);

    private async Task<SocketError> SendAsync(SIPMessage msg)
    {
        if (_closed) return SocketError.NotConnected;
        if (UserAgent is not null && msg.Header.UserAgent is null) msg.Header.UserAgent = UserAgent;
        Trace?.Invoke("SIP > " + FirstLine(msg));
        return await _channel.SendAsync(_remote, msg.ToBytes(), true, null).ConfigureAwait(false);
    }

    private async Task OnMessageReceived(SIPChannel channel, SIPEndPoint local, SIPEndPoint remote, byte[] buffer)
    {
        if (_closed) return;
        SIPMessage msg;
        try { msg = SIPMessage.ParseSIPMessage(buffer); }
        catch (Exception ex)
        {
            Trace?.Invoke("SIP < unparsable message dropped: " + ex.Message);
            return;
        }
        Trace?.Invoke("SIP < " + FirstLine(msg));
        if (msg is SIPResponse resp)
        {
            var branch = resp.Header.Vias.Count > 0 ? resp.Header.Vias[0].Branch : null;
            if (!_pending.TryGetValue(Key(branch, resp.Header.CSeqMethod), out var tx)) return; // stray / late
            if (resp.IsProvisional)
            {
                tx.GotProvisional = true;
                try { tx.OnProvisional?.Invoke(resp); } catch (Exception ex) { Trace?.Invoke("SIP provisional handler: " + ex.Message); }
                return;
            }
            if (tx.Request.Method == SIPMethodsEnum.INVITE && !resp.IsSuccess) await AckFailureAsync(tx.Request, resp).ConfigureAwait(false);
            tx.Final.TrySetResult(resp);
            return;
        }

        var req = (SIPRequest)msg;
        try
        {
            if (_dialogs.TryGetValue(req.Header.CallId, out var handler)) await handler(req).ConfigureAwait(false);
            else if (SIPTransportRequestReceived is { } ev) await ev(local, remote, req).ConfigureAwait(false);
            else if (req.Method != SIPMethodsEnum.ACK) await SendResponseAsync(SIPResponse.GetResponse(req, 481)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Trace?.Invoke("SIP request handler failed: " + ex.Message);
        }
    }

    /// <summary>RFC 3261 17.1.1.3: the ACK for a non-2xx final response belongs to the INVITE transaction.</summary>
    private Task<SocketError> AckFailureAsync(SIPRequest invite, SIPResponse resp)
    {
        var ack = SIPRequest.GetRequest(SIPMethodsEnum.ACK, invite.URI, resp.Header.To!, invite.Header.From!,
            invite.Header.CallId, invite.Header.CSeq);
        ack.Header.Vias.Add(invite.Header.Vias[0]);
        return SendAsync(ack);
    }

    private static string FirstLine(SIPMessage m) => m switch
    {
        SIPRequest r => $"{r.MethodText} {r.URI} (CSeq {r.Header.CSeq}, Call-ID {r.Header.CallId})",
        SIPResponse s => $"{s.Status} (CSeq {s.Header.CSeq} {s.Header.CSeqMethod}, Call-ID {s.Header.CallId})",
        _ => "?",
    };
}
