/*
 * Two init-only records carry chat data: one message with its sender, body, optional attachment
 * and member extensions, and one change notice naming only a conversation.
 */
using Microsoft.AspNetCore.SignalR.Client;

namespace Welranex.Mobile.Services;

public sealed record ChatLiveMessage
{
    public long ConversationId { get; init; }

    public long MessageId { get; init; }

    public string FromExtension { get; init; } = "";

    public string? FromDisplayName { get; init; }

    public string Body { get; init; } = "";

    public int? AttachmentId { get; init; }

    public DateTime SentAt { get; init; }

    /// <summary>
    /// Starts as an empty list rather than null when no value is given.
    /// </summary>
    public List<string> MemberExtensions { get; init; } = [];
}

public sealed record ChatLiveConversationChange
{
    public long ConversationId { get; init; }
}
