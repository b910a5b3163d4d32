// Part of the stand-in phone system server (stubs/PbxServer): the TLS 1.3 tunnel listener on
// 127.0.0.1. Each device dials in with the client certificate it got at sign-in; the HELLO is
// answered with HELLO_ACK, pings with pongs, SIP frames go to the device's SIP transport and media
// frames to the call leg that owns the stream.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Channels;
using SIPSorcery.SIP;
using Welranex.Tunnel.Protocol;
using Welranex.Tunnel.Transport;

namespace PbxServer;

public sealed class PbxTunnel(PbxState state, PbxCalls calls, TcpListener tcp) : IAsyncDisposable
{
    public const int HeartbeatSeconds = 20;
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);
    private readonly TcpListener _tcp = tcp;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<Task, byte> _serving = new();
    private Task _accepting = Task.CompletedTask;

    /// <summary>Accepts devices on the already listening socket.</summary>
    public void Start() => _accepting = AcceptAsync();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await _tcp.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            var serving = ServeAsync(tcp);
            _serving[serving] = 0;
            _ = serving.ContinueWith(t => _serving.TryRemove(t, out _));
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        tcp.NoDelay = true;
        var ssl = new SslStream(tcp.GetStream(), false);
        PbxLink? link = null;
        try
        {
            var reader = new TunnelFrameReader(ssl);
            var writer = new TunnelFrameWriter(ssl);
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
            {
                deadline.CancelAfter(HandshakeTimeout);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = state.Certificates.Server,
                    ClientCertificateRequired = true,
                    EnabledSslProtocols = SslProtocols.Tls13,
                    RemoteCertificateValidationCallback = (_, cert, _, _) =>
                        cert is X509Certificate2 leaf && CertChain.ChainsTo(leaf, state.Certificates.Ca),
                }, deadline.Token);
                var first = await reader.ReadAsync(deadline.Token);
                var hello = first is { Type: TunnelFrameType.Hello } f ? TunnelControl.Deserialize<HelloMessage>(f.Payload.Span) : null;
                var device = DeviceOf(ssl.RemoteCertificate);
                var (code, why) = hello is null ? ("hello", "HELLO expected.")
                    : device is null ? ("device", "Unknown or revoked device.")
                    : hello.Identity != device.User.Extension ? ("identity", "The identity is not the certificate's extension.")
                    : (null, null);
                if (code is not null)
                {
                    await writer.WriteAsync(TunnelFrame.Control(TunnelFrameType.Error,
                        TunnelControl.Serialize(new TunnelError { Code = code, Message = why! })), deadline.Token);
                    return;
                }
                link = new PbxLink(device!, Guid.NewGuid().ToString("N"));
                await writer.WriteAsync(TunnelFrame.Control(TunnelFrameType.HelloAck, TunnelControl.Serialize(new HelloAck
                {
                    Ok = true, SessionId = link.SessionId, HeartbeatSec = HeartbeatSeconds,
                    ResumeToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                })), deadline.Token);
            }
            calls.Attach(link);
            await link.RunAsync(reader, writer, _stop.Token);
        }
        catch (Exception)
        {
            // a refused certificate, a broken link or shutdown: the link is over either way
        }
        finally
        {
            if (link is not null) calls.Detach(link);
            ssl.Dispose();
            tcp.Dispose();
        }
    }

    private PbxDevice? DeviceOf(X509Certificate? cert)
    {
        var hash = cert?.GetCertHashString();
        if (hash is null) return null;
        lock (state.Sync)
            return state.Devices.Values.FirstOrDefault(d => !d.Revoked && string.Equals(d.Certificate.Thumbprint, hash, StringComparison.OrdinalIgnoreCase));
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _tcp.Stop();
        await _accepting;
        try { await Task.WhenAll(_serving.Keys).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception) { }
        _stop.Dispose();
    }
}

/// <summary>
/// One device's tunnel: the SIP channel its <see cref="Sip"/> transport (transactions, dialog
/// routing) runs on, the registration, and its media streams. Frames leave through one writer loop.
/// </summary>
public sealed class PbxLink : SIPChannel
{
    private static readonly SIPEndPoint Peer = new(SIPProtocolsEnum.udp, IPAddress.Loopback, 5060);
    private readonly Channel<TunnelFrame> _out = Channel.CreateUnbounded<TunnelFrame>(new UnboundedChannelOptions { SingleReader = true });
    private readonly ConcurrentDictionary<ushort, Action<ReadOnlyMemory<byte>>> _streams = new();
    private readonly SIPEndPoint _local;
    private int _nextStream;
    private long _registeredUntil;

    public PbxLink(PbxDevice device, string sessionId)
    {
        Device = device;
        SessionId = sessionId;
        ID = "link-" + sessionId;
        IsReliable = IsSecure = true;
        SIPProtocol = SIPProtocolsEnum.udp;
        ListeningIPAddress = IPAddress.Loopback;
        Port = 5060;
        _local = new SIPEndPoint(SIPProtocolsEnum.udp, ListeningIPAddress, Port, ID);
        Sip = new SIPTransport(this, Peer) { UserAgent = "Welranex stand-in PBX" };
    }

    public PbxDevice Device { get; }
    public PbxUser User => Device.User;
    public string SessionId { get; }
    public SIPTransport Sip { get; }
    /// <summary>The nonce of the last digest challenge sent to this device.</summary>
    public string? Nonce { get; set; }
    /// <summary>The Contact the device registered.</summary>
    public SIPURI? Contact { get; private set; }
    public bool IsRegistered => Environment.TickCount64 < Volatile.Read(ref _registeredUntil);

    public void Register(SIPURI? contact, int seconds)
    {
        Contact = contact ?? Contact;
        Volatile.Write(ref _registeredUntil, seconds > 0 ? Environment.TickCount64 + seconds * 1000L : 0);
    }

    public async Task RunAsync(TunnelFrameReader reader, TunnelFrameWriter writer, CancellationToken ct)
    {
        var writing = WriteAsync(writer, ct);
        try
        {
            while (await reader.ReadAsync(ct) is { } frame)
            {
                switch (frame.Type)
                {
                    case TunnelFrameType.Ping:
                        Send(TunnelFrame.Control(TunnelFrameType.Pong, frame.Payload));
                        break;
                    case TunnelFrameType.Sip when SIPMessageReceived is { } handler:
                        // Each incoming SIP frame is reported with the fixed loopback endpoints,
                        // not the device's own address, which SIPSorcery's socket channels pass to
                        // this handler.
                        _ = handler(this, _local, Peer, frame.Payload.ToArray()).ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        break;
                    case TunnelFrameType.Media when _streams.TryGetValue(frame.StreamId, out var sink):
                        sink(frame.Payload);
                        break;
                }
            }
        }
        finally
        {
            Close();
            await writing;
        }
    }

    private async Task WriteAsync(TunnelFrameWriter writer, CancellationToken ct)
    {
        try
        {
            await foreach (var frame in _out.Reader.ReadAllAsync(ct)) await writer.WriteAsync(frame, ct);
        }
        catch (Exception) { Close(); }
    }

    public void Send(TunnelFrame frame) => _out.Writer.TryWrite(frame);

    /// <summary>Announces a new media stream for the call <paramref name="callId"/>; its packets go to <paramref name="sink"/>.</summary>
    public ushort OpenStream(string callId, string codec, Action<ReadOnlyMemory<byte>> sink)
    {
        var id = (ushort)(Interlocked.Increment(ref _nextStream) % ushort.MaxValue + 1);
        _streams[id] = sink;
        Send(TunnelFrame.Control(TunnelFrameType.MediaOpen, TunnelControl.Serialize(new MediaOpen { StreamId = id, CallId = callId, Codec = codec })));
        return id;
    }

    public void CloseStream(ushort id)
    {
        if (_streams.TryRemove(id, out _))
            Send(TunnelFrame.Control(TunnelFrameType.MediaClose, TunnelControl.Serialize(new MediaClose { StreamId = id })));
    }

    /// <summary>
    /// The destination endpoint and the connection hint are ignored, and every SIP message is
    /// queued as one tunnel frame to this device, whereas SIPSorcery's UDP channel sends to the
    /// endpoint it is given. The result is NotConnected once Close has run or the queue no longer
    /// accepts frames.
    /// </summary>
    public override Task<SocketError> SendAsync(SIPEndPoint dstEndPoint, byte[] buffer, bool canInitiateConnection, string? connectionIDHint)
        => Task.FromResult(Closed || !_out.Writer.TryWrite(TunnelFrame.Sip(buffer)) ? SocketError.NotConnected : SocketError.Success);

    /// <summary>
    /// The server certificate name is ignored and the call goes through the plain SendAsync, unlike
    /// SIPSorcery's TLS channel, which checks the remote certificate against that name.
    /// </summary>
    public override Task<SocketError> SendSecureAsync(SIPEndPoint dstEndPoint, byte[] buffer, string serverCertificateName,
        bool canInitiateConnection, string? connectionIDHint) => SendAsync(dstEndPoint, buffer, canInitiateConnection, connectionIDHint);

    /// <summary>
    /// Any endpoint counts as connected while the link is open, unlike SIPSorcery's TCP and TLS
    /// channels, which look for a connection to that particular endpoint.
    /// </summary>
    public override bool HasConnection(SIPEndPoint remoteEndPoint) => !Closed;
    public override bool IsAddressFamilySupported(AddressFamily addresFamily) => addresFamily == AddressFamily.InterNetwork;
    public override bool IsProtocolSupported(SIPProtocolsEnum protocol) => protocol == SIPProtocolsEnum.udp;

    public override void Close()
    {
        Closed = true;
        _out.Writer.TryComplete();
    }

    public override void Dispose() => Close();
}
