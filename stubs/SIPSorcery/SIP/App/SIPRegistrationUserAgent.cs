// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 TunnelSession.cs). Not the real SIPSorcery code.
// Keeps one address-of-record registered: REGISTER, digest answer to a 401/407 challenge,
// refresh at half the granted expiry, retry after a failure, REGISTER Expires: 0 on stop.
using System.Globalization;

namespace SIPSorcery.SIP.App;

public sealed class SIPRegistrationUserAgent : IDisposable
{
    private readonly SIPTransport _transport;
    private readonly string _username, _password, _domain;
    private readonly int _expiry;
    private readonly string _callId = CallProperties.CreateNewCallId();
    private readonly string _fromTag = CallProperties.CreateNewTag();
    private int _cseq;
    private CancellationTokenSource? _loopCts;
    private readonly TaskCompletionSource<bool> _first = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Wait before a new attempt after a failure.</summary>
    public static TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(60);

    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string domain, int expiry = 300)
    {
        _transport = transport;
        _username = username;
        _password = password;
        _domain = domain;
        _expiry = expiry;
        AOR = new SIPURI(username, domain);
    }

    /// <summary>sip:{username}@{domain}.</summary>
    public SIPURI AOR { get; }
    public bool IsRegistered { get; private set; }
    /// <summary>Seconds the registrar granted on the last success.</summary>
    public int GrantedExpiry { get; private set; }

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    /// <summary>The response is null when none came; the text is e.g. "403 Forbidden".</summary>
    public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
    public event Action<SIPURI>? RegistrationRemoved;

    /// <summary>Starts registering and keeps the registration fresh until <see cref="StopAsync"/>;
    /// completes with the outcome of the first attempt.</summary>
    public Task<bool> StartAsync(CancellationToken ct = default)
    {
        if (_loopCts is null)
        {
            _loopCts = new CancellationTokenSource();
            _ = LoopAsync(_loopCts.Token);
        }
        return _first.Task.WaitAsync(ct);
    }

    /// <summary>Stops refreshing and removes the binding (REGISTER Expires: 0), best-effort.</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        _loopCts?.Cancel();
        if (!IsRegistered) return;
        IsRegistered = false;
        try { await RegisterOnceAsync(0, ct).ConfigureAwait(false); }
        catch (Exception) { /* best-effort */ }
        RegistrationRemoved?.Invoke(AOR);
    }

    /// <summary>Stops refreshing without unregistering (for a transport that is already gone).</summary>
    public void Dispose()
    {
        _loopCts?.Cancel();
        IsRegistered = false;
        _first.TrySetResult(false);
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var resp = await RegisterOnceAsync(_expiry, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (resp.IsSuccess)
                {
                    GrantedExpiry = GrantedFrom(resp);
                    IsRegistered = true;
                    _first.TrySetResult(true);
                    RegistrationSuccessful?.Invoke(AOR, resp);
                }
                else
                {
                    IsRegistered = false;
                    _first.TrySetResult(false);
                    RegistrationFailed?.Invoke(AOR, resp, resp.Status);
                }
                var wait = IsRegistered ? TimeSpan.FromSeconds(Math.Max(5, GrantedExpiry / 2)) : RetryInterval;
                await Task.Delay(wait, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            IsRegistered = false;
            _first.TrySetResult(false);
            RegistrationFailed?.Invoke(AOR, null, ex.Message);
        }
    }

    /// <summary>One REGISTER, answering one digest challenge if the registrar sends it.</summary>
    private async Task<SIPResponse> RegisterOnceAsync(int expiry, CancellationToken ct)
    {
        string? authorization = null, authHeader = null;
        for (int attempt = 0; ; attempt++)
        {
            var uri = new SIPURI(null, _domain);
            var req = SIPRequest.GetRequest(SIPMethodsEnum.REGISTER, uri, new SIPUserField(null, AOR),
                new SIPUserField(null, AOR, _fromTag), _callId, Interlocked.Increment(ref _cseq));
            req.Header.Contact.Add(new SIPUserField(null, _transport.GetContactURI(_username)));
            req.Header.Expires = expiry;
            if (authorization is not null) req.Header.Add(authHeader!, authorization);
            var resp = await _transport.SendTransactionAsync(req, null, ct).ConfigureAwait(false);
            if (attempt > 0 || resp.StatusCode is not (401 or 407)) return resp;
            var challenge = resp.Header.Get(resp.StatusCode == 401 ? "WWW-Authenticate" : "Proxy-Authenticate");
            authorization = challenge is null ? null
                : SIPDigest.Authorize(challenge, _username, _password, "REGISTER", uri.ToString());
            if (authorization is null) return resp;
            authHeader = resp.StatusCode == 401 ? "Authorization" : "Proxy-Authorization";
        }
    }

    private int GrantedFrom(SIPResponse resp)
    {
        var mine = _transport.GetContactURI(_username).ToString();
        var contact = resp.Header.Contact.FirstOrDefault(c => c.URI.ToString() == mine) ?? resp.Header.Contact.FirstOrDefault();
        if (contact?.Parameters["expires"] is { } e && int.TryParse(e, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return v;
        return resp.Header.Expires ?? _expiry;
    }
}
