/*
 * Immutable message records for a tunnel protocol (TCP stream open and close, named file reads,
 * session resumption, errors and a status report), each filled through init-only properties with
 * record value equality.
 */
namespace Welranex.Tunnel.Protocol;

// ---- TCP streaming ----
public sealed record TcpOpen
{
    /// <summary>
    /// A ushort, so stream ids range from 0 to 65535.
    /// </summary>
    public ushort StreamId { get; init; }
    public string Host { get; init; } = "";
    public int Port { get; init; }
}

public sealed record TcpClose
{
    public ushort StreamId { get; init; }
}

// ---- File read ----
// Requests carry a StreamId so many transfers can share one connection.
public sealed record FileRequest
{
    public ushort StreamId { get; init; }
    public string Name { get; init; } = "";
}

public sealed record FileClose
{
    public ushort StreamId { get; init; }
    /// <summary>
    /// Error has no initializer, so it stays null unless the sender sets it.
    /// </summary>
    public bool Ok { get; init; }
    public string Error { get; init; }
    public long Size { get; init; }
}

// ---- Resumption ----
public sealed record ResumeRequest
{
    public string ResumeToken { get; init; } = "";
}

public sealed record ResumeAck
{
    public bool Ok { get; init; }
    public string Error { get; init; }
}

// ---- Errors ----
public sealed record TunnelError
{
    public string Code { get; init; } = "";
    public string Message { get; init; }
}

/// <summary>SBC status.</summary>
public sealed record SbcStatus
{
    public string LanIp { get; init; } = "";
    /// <summary>
    /// Stays at 5060 when a sender does not set it.
    /// </summary>
    public int LanPort { get; init; } = 5060;
    public string Version { get; init; }
    public string Revision { get; init; }
}
