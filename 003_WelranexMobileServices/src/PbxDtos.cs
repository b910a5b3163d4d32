/*
 * Immutable records carrying request and response data for PBX push registration and arming, call
 * recording, CTI dialing, caller ID selection and queue login state; JSON attributes shape how two
 * of them serialize.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Welranex.Tunnel.Protocol;
using Welranex.Tunnel.Transport;
using Microsoft.AspNetCore.SignalR.Client;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace Welranex.Mobile.Services;

public sealed record PbxPushRegisterRequest(string RoutingId, string PayloadKey, string AppVersion);

public sealed record PbxPushArmResult
{
    public bool Armed { get; init; }
    public string Result { get; init; } = "";
}

public sealed record PbxCallRecordRequest(bool Start);

public sealed record PbxCtiDialRequest(
    string Number,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CallerId = null);

public sealed record PbxMe
{
    public string? CallerId { get; init; }
    public List<string> CallerIds { get; init; } = new();
}

public sealed record PbxQueueEntry
{
    public string Number { get; init; } = "";
    public string Name { get; init; } = "";
}

public sealed record PbxQueueState
{
    public bool LoggedIn { get; init; }
    public List<PbxQueueEntry> Queues { get; init; } = new();

    /// <summary>
    /// Kept out of JSON; null Queues yields an empty string, and an empty Name falls back to
    /// Number, so queues ("Sales","") and ("","600") give "Sales, 600".
    /// </summary>
    [JsonIgnore]
    public string DisplayNames =>
        string.Join(", ", (Queues ?? new List<PbxQueueEntry>())
            .Select(q => q.Name.Length > 0 ? q.Name : q.Number));
}

public sealed record PbxQueueStatusRequest(bool LoggedIn);
