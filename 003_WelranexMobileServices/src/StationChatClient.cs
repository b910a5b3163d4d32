using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welranex.Mobile.Services;

public sealed record ChatMessageEntry
{
    public long Id { get; init; }
    public long ConversationId { get; init; }
    /// <summary>
    /// Empty rather than null when the reply omits this field.
    /// </summary>
    public string FromExtension { get; init; } = "";
    public string? FromDisplayName { get; init; }
    public string Body { get; init; } = "";
    public DateTime SentAt { get; init; }
    public bool IsRead { get; init; }
    public bool IsPinned { get; init; }
    public int? AttachmentId { get; init; }
    public string? AttachmentName { get; init; }
    public long? AttachmentSize { get; init; }
    public string? SmsStatus { get; init; }
}

public sealed record ChatChannelEntry(long Id, string Name, int MemberCount)
{
    /// <summary>
    /// Replaces the generated property; its name must match the constructor parameter so JSON
    /// deserialization binds through the constructor.
    /// </summary>
    public long Id { get; init; } = Id;
    public string Name { get; init; } = Name;
    public int MemberCount { get; init; } = MemberCount;
}

public sealed record SmsConversationEntry
{
    public long Id { get; init; }
    public string ExternalNumber { get; init; } = "";
    public string DidNumber { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? LastMessagePreview { get; init; }
    public DateTime LastMessageAt { get; init; }
    public int UnreadCount { get; init; }
    /// <summary>
    /// A reply that lacks this field leaves the conversation replyable.
    /// </summary>
    public bool Replyable { get; init; } = true;
    public string? TargetLabel { get; init; }
    public bool Unassigned { get; init; }
}

public sealed record SmsAvailableResult
{
    public bool Available { get; init; }
}

public sealed record SmsPostRequest(string Body)
{
    public string Body { get; init; } = Body;
}

public sealed record ApiErrorBody
{
    public string? Error { get; init; }
}
