using System.Net;
using System.Net.Sockets;
using SIPSorcery.SIP;
using Welranex.Tunnel.Protocol;

namespace Welranex.Mobile.Services;

/// <summary>
/// Carries SIP from the soft phone over the Welranex tunnel. Every request the SIP engine
/// sends leaves through the tunnel connection, and everything the tunnel delivers is
/// handed back to the engine as if it came from the relay.
/// </summary>
public sealed class TunnelSipChannel : SIPChannel
{
    private readonly TunnelConnection _conn;
    private readonly SIPEndPoint _local;
    private volatile bool _closed;

    /// <summary>Stable surrogate for the relay on the far side of the tunnel.</summary>
    public static readonly SIPEndPoint TunnelEndPoint =
        new(SIPProtocolsEnum.udp, IPAddress.Loopback, 5060);

    /// <summary>
    /// Subscribes at construction, so tunnel messages reach the engine only while the channel is
    /// open; Close is the single place that unsubscribes.
    /// </summary>
    public TunnelSipChannel(TunnelConnection conn)
    {
        _conn = conn;
        ID = "tunnel-" + conn.SessionId;
        // Marked reliable and secure because the tunnel carries the bytes, even though the
        // protocol reported is UDP.
        IsReliable = true;
        IsSecure = true;
        SIPProtocol = SIPProtocolsEnum.udp;
        ListeningIPAddress = IPAddress.Loopback;
        // Synthetic, like TunnelEndPoint: the real ports live on the server side of the
        // tunnel.
        Port = 5060;
        // The local endpoint carries the channel ID, so received messages point back to this
        // channel.
        _local = new SIPEndPoint(SIPProtocolsEnum.udp, ListeningIPAddress, Port, ID);
        _conn.SipReceived += OnSipReceived;
    }

    private void OnSipReceived(ReadOnlyMemory<byte> message)
    {
        // A message already in flight can arrive after Close; it is dropped here and not handed to
        // the engine.
        if (_closed) return;
        // The handler is copied into a local so it cannot become null between the check and the
        // call.
        var handler = SIPMessageReceived;
        if (handler is null) return;
        // byte[] because SIPMessageBuffer is internal to the library.
        handler(this, _local, TunnelEndPoint, message.ToArray())
            .ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
    }

    public override async Task<SocketError> SendAsync(
        SIPEndPoint dstEndPoint, byte[] buffer, bool canInitiateConnection, string? connectionIDHint)
    {
        // After Close, sends fail straight away with NotConnected and do not touch the tunnel
        // connection.
        if (_closed) return SocketError.NotConnected;
        try
        {
            // Only one physical destination exists; whatever endpoint the engine aims at
            // goes to the relay.
            await _conn.SendSipAsync(buffer).ConfigureAwait(false);
            return SocketError.Success;
        }
        catch (Exception)
        {
            // Every send failure, of any kind, is reported to the engine as ConnectionAborted.
            return SocketError.ConnectionAborted;
        }
    }

    public override Task<SocketError> SendSecureAsync(
        SIPEndPoint dstEndPoint, byte[] buffer, string serverCertificateName,
        bool canInitiateConnection, string? connectionIDHint) =>
        SendAsync(dstEndPoint, buffer, canInitiateConnection, connectionIDHint);

    /// <summary>
    /// Any endpoint counts as connected while the channel is open, because the relay is the only
    /// peer.
    /// </summary>
    public override bool HasConnection(SIPEndPoint remoteEndPoint) => !_closed;

    public override bool IsAddressFamilySupported(AddressFamily addresFamily) =>
        addresFamily == AddressFamily.InterNetwork;

    public override bool IsProtocolSupported(SIPProtocolsEnum protocol) =>
        protocol == SIPProtocolsEnum.udp;

    public override void Close()
    {
        // Close is idempotent, so Dispose after Close does nothing more.
        if (_closed) return;
        _closed = true;
        Closed = true;
        _conn.SipReceived -= OnSipReceived;
    }

    public override void Dispose() => Close();
}
