/*
 * Message-only exception that the handshake throws when it fails.
 */
namespace Welranex.Tunnel.Protocol;

public sealed class TunnelException : Exception
{
    public TunnelException(string message)
        : base(message)
    {
    }
}
