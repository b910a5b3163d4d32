// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 TunnelSipChannel.cs). Not the real SIPSorcery code.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.SIP;

/// <summary>Transport protocols a SIP channel can report.</summary>
public enum SIPProtocolsEnum
{
    udp,
    tcp,
    tls,
}

/// <summary>A SIP transport endpoint; the optional channel ID ties it to the channel that owns it.</summary>
public sealed class SIPEndPoint(SIPProtocolsEnum protocol, IPAddress address, int port, string? channelID = null)
{
    public SIPProtocolsEnum Protocol { get; } = protocol;
    public IPAddress Address { get; } = address;
    public int Port { get; } = port;
    public string? ChannelID { get; } = channelID;
}

/// <summary>Called by a channel for every SIP message it receives.</summary>
public delegate Task SIPMessageReceivedAsyncDelegate(
    SIPChannel channel, SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, byte[] buffer);

/// <summary>Base of a transport that carries SIP messages for a SIP engine.</summary>
public abstract class SIPChannel : IDisposable
{
    public string ID { get; protected set; } = string.Empty;
    public bool IsReliable { get; protected set; }
    public bool IsSecure { get; protected set; }
    public SIPProtocolsEnum SIPProtocol { get; protected set; }
    public IPAddress ListeningIPAddress { get; protected set; } = IPAddress.Any;
    public int Port { get; protected set; }

    /// <summary>Set by the channel once it has been closed.</summary>
    protected bool Closed;

    /// <summary>The engine's receive hook; the channel invokes it with each received message.</summary>
    public SIPMessageReceivedAsyncDelegate? SIPMessageReceived;

    public abstract Task<SocketError> SendAsync(
        SIPEndPoint dstEndPoint, byte[] buffer, bool canInitiateConnection, string? connectionIDHint);

    public abstract Task<SocketError> SendSecureAsync(
        SIPEndPoint dstEndPoint, byte[] buffer, string serverCertificateName,
        bool canInitiateConnection, string? connectionIDHint);

    public abstract bool HasConnection(SIPEndPoint remoteEndPoint);

    public abstract bool IsAddressFamilySupported(AddressFamily addresFamily);

    public abstract bool IsProtocolSupported(SIPProtocolsEnum protocol);

    public abstract void Close();

    public abstract void Dispose();
}
