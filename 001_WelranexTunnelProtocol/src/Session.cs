namespace Welranex.Tunnel.Protocol;

/// <summary>
/// AEAD keys for one tunnel session, one key/salt pair per direction. Carried
/// <b>once per session</b> — inline in the <see cref="HelloAck"/> when a media port is
/// open, or separately when the first stream opens on a control-only session — and
/// <b>never</b> again per stream (which is why <see cref="MediaOpen"/> and
/// <see cref="MediaClose"/> carry none). Per-session rather than per-call because all
/// calls multiplex over one UDP port. Each direction keys its own AEAD instance.
/// </summary>
public sealed record MediaKeying
{
    /// <summary>
    /// Empty rather than null when unset, like the other string fields here.
    /// </summary>
    public string SessionId { get; init; } = "";

    /// <summary>Server-side UDP port carrying every call's media for this session.</summary>
    public int UdpPort { get; init; } = 5090;

    /// <summary>
    /// One algorithm serves both directions; only the keys and salts differ per direction.
    /// </summary>
    public MediaAead Aead { get; init; }

    /// <summary>SBC → server direction key. Length matches <see cref="Aead"/>'s key size.</summary>
    public byte[] KeyC2S { get; init; } = [];

    /// <summary>Server → SBC direction key.</summary>
    public byte[] KeyS2C { get; init; } = [];

    /// <summary>SBC → server direction salt.</summary>
    public byte[] SaltC2S { get; init; } = [];

    /// <summary>Server → SBC direction salt.</summary>
    public byte[] SaltS2C { get; init; } = [];
}

/// <summary>
/// Announces a new stream on the shared session. The codec travels as its
/// <b>wire name</b> (see <see cref="TunnelCapabilities.Codecs"/>).
/// </summary>
public sealed record MediaOpen
{
    /// <summary>Unique for the session lifetime.</summary>
    public required ushort StreamId { get; init; }

    /// <summary>The call's id, so the control connection can scope the stream.</summary>
    public string CallId { get; init; } = "";

    /// <summary>Stream media class: <c>audio</c> or <c>video</c>.</summary>
    public string Kind { get; init; } = "audio";

    /// <summary>
    /// Required with no fallback, so a MediaOpen without a codec fails to deserialize instead of
    /// picking one.
    /// </summary>
    public required string Codec { get; init; }

    public int Ptime { get; init; } = 20;
}

/// <summary>
/// Either direction. Sent by whichever end ends the stream; the
/// <see cref="MediaOpen"/> for that stream is then void.
/// </summary>
public sealed record MediaClose
{
    /// <summary>
    /// Required, since an omitted ushort would otherwise default to 0 and point at stream 0.
    /// </summary>
    public required ushort StreamId { get; init; }
}
