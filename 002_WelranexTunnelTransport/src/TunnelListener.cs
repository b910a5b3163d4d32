/*
 * Defines the ALPN token that names the tunnel protocol during TLS negotiation, as one public
 * static value.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Welranex.Tunnel.Protocol;

namespace Welranex.Tunnel.Transport;

public sealed class TunnelListener {
	/// <summary>ALPN token of the tunnel protocol.</summary>
	public static readonly SslApplicationProtocol Alpn = new("welranex-tunnel/1");
}
