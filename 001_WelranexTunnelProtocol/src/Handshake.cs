using System.Text.Json.Serialization;

namespace Welranex.Tunnel.Protocol;

/// <summary>
/// SBC → server, the first message on a new media connection. <see cref="Resume"/>
/// is the <see cref="HelloAck.ResumeToken"/> from a prior session, when rejoining one.
/// </summary>
public sealed record HelloMessage
{
    /// <summary>
    /// A sender that never sets Ver still sends 2, and a message that omits it deserializes as 2.
    /// </summary>
    public int Ver { get; init; } = 2;

    /// <summary>
    /// The custom converter fixes the role's wire form; being required, a hello without it fails to
    /// deserialize.
    /// </summary>
    [JsonConverter(typeof(TunnelRoleJsonConverter))]
    public required TunnelRole Role { get; init; }

    public string Tenant { get; init; } = "";

    public string Identity { get; init; } = "";

    /// <summary>
    /// Omitted capabilities come back as an empty codec list with MaxStreams 1, never null.
    /// </summary>
    public TunnelCapabilities Capabilities { get; init; } = new();

    public string? Resume { get; init; }
}

/// <summary>
/// The codecs one end is willing to negotiate, and how many calls it will take at once —
/// a control connection multiplexes calls over one session, so an SBC advertises its cap
/// rather than opening a session per call.
/// </summary>
public sealed record TunnelCapabilities
{
    /// <summary>Codecs this end will negotiate on media streams, given by their wire names.</summary>
    public string[] Codecs { get; init; } = [];

    /// <summary>Simultaneous calls this end will carry.</summary>
    public int MaxStreams { get; init; } = 1;
}

/// <summary>Server → SBC, completing the <see cref="HelloMessage"/> exchange.</summary>
public sealed record HelloAck
{
    /// <summary>
    /// Defaults to false, so an ack that leaves out Ok reads as a rejection.
    /// </summary>
    public bool Ok { get; init; }

    public string SessionId { get; init; }

    /// <summary>How often the server expects to hear from the SBC, in seconds.</summary>
    public int HeartbeatSec { get; init; } = 20;

    /// <summary>Opaque credential the SBC replays in <see cref="HelloMessage.Resume"/> to rejoin after a link drop.</summary>
    public string? ResumeToken { get; init; }

    /// <summary>
    /// The media UDP key material — <b>present only once a media port is open</b>. Otherwise
    /// it is omitted from the ack and arrives later, when a relay stream opens, so a
    /// control-only session neither allocates nor exposes a UDP port.
    /// </summary>
    public MediaKeying? Media { get; init; }

    /// <summary>Whether the server accepts log data from the SBC on this connection.</summary>
    public bool AcceptsSbcLogs { get; init; }

    /// <summary>Set with <see cref="Ok"/> false; the server then closes the connection.</summary>
    public string? Error { get; init; }
}
