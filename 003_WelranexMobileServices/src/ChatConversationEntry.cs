namespace Welranex.Mobile.Services;

public sealed record ChatConversationEntry
{
    public long Id { get; init; }
    /// <summary>
    /// When a JSON payload omits Type, System.Text.Json leaves this initializer in place, giving
    /// "Direct".
    /// </summary>
    public string Type { get; init; } = "Direct";
    public string Title { get; init; } = "";
    public string? PeerExtension { get; init; }
    public string? PeerEmail { get; init; }
    /// <summary>
    /// This defaults to empty rather than null, so the UI can bind it without null checks.
    /// </summary>
    public string LastMessagePreview { get; init; } = "";
    public DateTime? LastMessageAt { get; init; }
    public int UnreadCount { get; init; }
    public int MemberCount { get; init; }
    public bool Muted { get; init; }
    /// <summary>True when the signed-in user owns this conversation (drives Delete vs Leave on mobile).</summary>
    public bool IsOwner { get; init; }
    public bool Archived { get; init; }
}
