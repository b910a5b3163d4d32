using System;
using System.Collections.Generic;
using Json = System.Text.Json.Serialization;

namespace Welranex.Tunnel.Protocol;

/// <summary>
/// First message on a new tunnel. Keying is optional: when null it is left out of the serialized
/// JSON entirely instead of being written as null.
/// </summary>
public sealed record HelloMessage(
    string Version,
    string BearerToken,
    string SbcId,
    List<MediaKeying>? Keying = null
);

/// <summary>
/// Reply to HelloMessage. Reason is optional and, with WhenWritingNull, is omitted from the JSON
/// when null. ResumedStreams lists stream ids carried over from an earlier session.
/// </summary>
public sealed record HelloAck(
    string Version,
    string BootId,
    DateTimeOffset Ts,
    List<long> ResumedStreams,
    bool Accepted,
    string? Reason = null
);

// --- Media tunnel (config + media + stats) ---

public sealed record MediaKeying(
    string MediaTunnelId,
    string MediaKeyB64,
    string MediaSaltB64,
    string MediaKeyB64Local,
    string MediaSaltB64Local,
    string CipherSuite
);

/// <summary>
/// MediaOpen binds a stream id and leg to a media tunnel named in MediaKeying; MediaClose needs
/// only the stream and leg.
/// </summary>
public sealed record MediaOpen(string MediaTunnelId, long StreamId, string LegId);
public sealed record MediaClose(long StreamId, string LegId);

// --- Config tunnel (stream 0) ---

public sealed record TcpOpen(
    long StreamId,
    string DestIp,
    int DestPort,
    string? ListenerName = null
);

/// <summary>
/// A null Reason is omitted from the serialized message rather than sent as null.
/// </summary>
public sealed record TcpClose(long StreamId, string? Reason = null);

/// <summary>
/// Asks for the file at Path over the given stream; FileClose ends that stream with an optional
/// reason.
/// </summary>
public sealed record FileRequest(long StreamId, string Path, string SbcId);
public sealed record FileClose(long StreamId, string? Reason = null);

/// <summary>
/// In-band admin command. The Cloud composes one (with a freshly issued
/// <c>requestId</c>) and sends it on stream 0; the SBC handles it on its
/// config tunnel and replies with an <see cref="SbcAdminResult"/> carrying
/// the same <c>requestId</c>. Mirrors the HTTP admin endpoints.
///
/// Actions (see <see cref="SbcAdminActions"/>):
///   * <c>CHECK_UPDATE</c>     — re-check; optional <c>channel</c>.
///   * <c>UPDATE</c>           — apply update now; optional <c>channel</c>.
///   * <c>GET_SOFTWARE</c>     — running + rollback versions and channels.
///   * <c>REBOOT</c>           — reboot the SBC.
///   * <c>LOG_LEVEL_GET|SET|RESET</c> — SIPLog level endpoints.
///   * <c>LOGCONFIG_GET|SAVE</c> — logging.json view/write.
///   * <c>ROLLBACK</c>         — swap back to previous version.
///   * <c>GET_SBC_CONFIG</c>   — sbc.json config view.
///   * <c>SAVE_SBC_CONFIG</c>  — write sbc.json config.
///
/// Params varies by action and is passed through as a <c>JsonElement</c>
/// copy so the SBC doesn't have to parse a generic object type.
/// </summary>
public sealed record SbcAdminCommand(
    long StreamId,
    string RequestId,
    string Action,
    System.Text.Json.JsonElement? Params);

/// <summary>
/// Result of an <see cref="SbcAdminCommand"/>. <c>Ok</c> indicates accepted
/// (and possibly applied) by the SBC; <c>Action</c> echoes what was ran;
/// <c>Message</c> is optional human text; <c>Body</c> is an optional JSON
/// payload mirroring the HTTP endpoint's structured response so the Cloud
/// can surface it verbatim.
/// </summary>
public sealed record SbcAdminResult(
    long StreamId,
    string RequestId,
    string Action,
    bool Ok,
    string? Message = null,
    System.Text.Json.JsonElement? Body = null);

/// <summary>
/// Wire values for SbcAdminCommand.Action and SbcAdminResult.Action. These strings are compared
/// across processes, so renaming one breaks the other side.
/// </summary>
public static class SbcAdminActions
{
    public const string CheckUpdate = "CHECK_UPDATE";
    public const string Update = "UPDATE";
    public const string GetSoftware = "GET_SOFTWARE";
    public const string Reboot = "REBOOT";
    public const string LogLevelGet = "LOG_LEVEL_GET";
    public const string LogLevelSet = "LOG_LEVEL_SET";
    public const string LogLevelReset = "LOG_LEVEL_RESET";
    public const string LogConfigGet = "LOGCONFIG_GET";
    public const string LogConfigSave = "LOGCONFIG_SAVE";
    public const string Rollback = "ROLLBACK";
    public const string GetSbcConfig = "GET_SBC_CONFIG";
    public const string SaveSbcConfig = "SAVE_SBC_CONFIG";
}

/// <summary>
/// Resume input: the stream ids, time and boot id from the previous session, so the receiver can
/// decide which streams survive a reconnect.
/// </summary>
public sealed record ResumeRequest(
    List<long> SinceStreamIds,
    DateTimeOffset Since,
    string LastBootId
);

/// <summary>
/// SbcId and LastBootId are optional and are omitted from the JSON when null.
/// </summary>
public sealed record ResumeAck(
    List<long> Resumed,
    DateTimeOffset Ts,
    string? SbcId = null,
    string? LastBootId = null
);

/// <summary>
/// Error report on the tunnel. A null StreamId is dropped from the JSON, so the error is not tied
/// to a single stream; Fatal defaults to false.
/// </summary>
public sealed record TunnelError(
    string Code,
    string Message,
    long? StreamId = null,
    bool Fatal = false
);

// --- MediaStats telemetry (stream 0 → Cloud) ---

/// <summary>
/// One MediaStats beat per active leg. The SBC emits these on stream 0
/// (control tunnel) at ~1 Hz, alongside periodic device-status beats.
/// The payload stays compact: every counter is an absolute since-leg-start
/// value (not a delta) so the Cloud never has to keep state across beats.
/// Loss %, jitter, and instantaneous send rate are computed in the
/// backend.
/// </summary>
public sealed record MediaStats(
    string TraceId,
    string LegId,
    int PacketsSent,
    int PacketsReceived,
    int PacketsLost,        // as reported by remote via RR/XR when available
    double JitterMs,
    int RttMs,
    long BytesSent,
    long BytesReceived,
    DateTimeOffset CaptureTs,
    int RsrpDbm = 0,
    int RsrqDb = 0,
    int CellularNrNetscanPci = 0,
    int CellularNrNetscanEarfcn = 0,
    int CellularNrNetscanRsrp = 0,
    int CellularNrNetscanRsrq = 0,
    string CellularOperatorName = "");

[Json.JsonSourceGenerationOptions(
    PropertyNamingPolicy = Json.JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = Json.JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true)]
[Json.JsonSerializable(typeof(HelloMessage))]
[Json.JsonSerializable(typeof(HelloAck))]
[Json.JsonSerializable(typeof(MediaKeying))]
[Json.JsonSerializable(typeof(MediaOpen))]
[Json.JsonSerializable(typeof(MediaClose))]
[Json.JsonSerializable(typeof(TcpOpen))]
[Json.JsonSerializable(typeof(TcpClose))]
[Json.JsonSerializable(typeof(FileRequest))]
[Json.JsonSerializable(typeof(FileClose))]
[Json.JsonSerializable(typeof(SbcAdminCommand))]
[Json.JsonSerializable(typeof(SbcAdminResult))]
[Json.JsonSerializable(typeof(ResumeRequest))]
[Json.JsonSerializable(typeof(ResumeAck))]
[Json.JsonSerializable(typeof(TunnelError))]
[Json.JsonSerializable(typeof(SbcStatus))]
[Json.JsonSerializable(typeof(MediaStats))]
[Json.JsonSerializable(typeof(SbcLogBatch))]
[Json.JsonSerializable(typeof(SbcLogLine))]
[Json.JsonSerializable(typeof(SbcLogAck))]
public partial class TunnelJsonContext : Json.JsonSerializerContext
{
}
