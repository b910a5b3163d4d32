using System.Text.Json.Serialization;

namespace Welranex.Tunnel.Protocol;

/// <summary>
/// Report stream SBC → tunnel → cloud portal ("bord-logginhouding tussen 2 back-ends").
/// SBC assigns a monotonically increasing <see cref="SbcLogLine.Seq"/>, keeps the last N
/// lines in a ring buffer, and re-sends everything after the cloud's acknowledged <c>Seq</c>
/// whenever the control tunnel connects — so a flap, an SBC reboot or a cloud redeploy
/// only resumes forwarding, it never loses history or duplicates it. Framed over the existing
/// control stream as <c>log</c> (batch) / <c>logack</c> (cumulative ack); media-plane is untouched.
/// </summary>
public enum SbcLogLevel
{
    /// <summary>
    /// These strings, not the member names, are the wire values when the enum is serialized as
    /// strings. Warning travels as "warn", so renaming a member keeps the wire format, but changing
    /// a string breaks the peer.
    /// </summary>
    [JsonStringEnumMemberName("debug")] Debug,
    [JsonStringEnumMemberName("info")] Info,
    [JsonStringEnumMemberName("warn")] Warning,
    [JsonStringEnumMemberName("error")] Error,
}

/// <summary>One structured log line. <see cref="Seq"/> is per-boot, starting at 1.</summary>
public sealed record SbcLogLine
{
    public required long Seq { get; init; }
    public required DateTime Time { get; init; }                          // UTC
    /// <summary>
    /// Absent from the JSON, Level reads as Info.
    /// </summary>
    public SbcLogLevel Level { get; init; } = SbcLogLevel.Info;
    public string Category { get; init; } = "system";                     // clip, calls, …
    public string Message { get; init; } = "";
}

/// <summary>
/// SBC → cloud ({"t":"log"}). <see cref="BootId"/> fingerprints the SBC process start
/// (wall clock + random): a changed id tells the cloud its old <c>LastAckedSeq</c> belongs to a
/// previous boot and must not suppress lines of the new one.
/// </summary>
public sealed record SbcLogBatch
{
    public required string BootId { get; init; }
    public required IReadOnlyList<SbcLogLine> Lines { get; init; }
}

/// <summary>
/// Cloud → SBC ({"t":"logack"}): <see cref="UpToSeq"/> is contiguous — contiguity is what
/// lets the SBC advance its ring eviction point with a single number.
/// </summary>
public sealed record SbcLogAck
{
    public required string BootId { get; init; }
    public required long UpToSeq { get; init; }
}
