using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welranex.Tunnel.Protocol;

public enum TunnelRole
{
    Mobile,
    Sbc,
    Bridge,
}

/// <summary>
/// Explicit values keep each member's number fixed if members are reordered.
/// </summary>
public enum MediaAead
{
    AesGcm = 0,
    ChaCha20Poly1305 = 1,
}

public enum SbcLogLevel
{
    Debug = 0,
    Info = 1,
    Warning = 2,
    Error = 3,
}
