using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welranex.Tunnel.Protocol;

/// <summary>SBC → cloud periodic health, over the control stream.</summary>
public sealed record MediaStats
{
    public bool UdpUp { get; init; }
    public long PacketsSent { get; init; }
    public long PacketsReceived { get; init; }
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public long DecryptFailures { get; init; }
    public long ReplayDrops { get; init; }
}

/// <summary>
/// Cloud → SBC: run one whitelisted command (<see cref="Action"/> = journal, status or restart;
/// <see cref="Lines"/> bounds a journal read). One-shot per connection, exactly like PRI JSON-RPC
/// got for free from <c>exec</c>. Ids are cloud-assigned and only need to be unique per connection.
/// </summary>
public sealed record SbcAdminCommand
{
    /// <summary>
    /// Ids are unique only per connection, so pairing this with SbcAdminResult.Id holds only within
    /// that connection.
    /// </summary>
    public string Id { get; init; } = "";
    public string Action { get; init; } = "";
    /// <summary>
    /// The default of 200 applies when the cloud omits the field. Only a journal read uses it.
    /// </summary>
    public int Lines { get; init; } = 200;
    /// <summary>Geparseerde "value" van het commando — nu alleen voor "lcr-test": "callee|uitkomst"
    /// (een string, geen numeriek veld — bewust, conform admin-cli-contract.md:96). Voor alle andere
    /// acties is het altijd null/afwezig; het veld wordt dan in json.go weggeliaten omdat bestaande
    /// velden allemaal omitempty zijn.</summary>
    public string? Value { get; init; }
}

/// <summary>Cloud ← SBC answer. <see cref="Detail"/> carries journalctl/systemctl output or why it failed.</summary>
public sealed record SbcAdminResult
{
    public string Id { get; init; } = "";
    public bool Ok { get; init; }
    public string? Detail { get; init; }
}
