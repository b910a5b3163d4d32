namespace Welranex.Mobile.Services;

/// <summary>
/// A new inbound message pushed live.
/// </summary>
public sealed record SmsLiveMessage
{
    public long ConversationId { get; init; }

    public string ExternalNumber { get; init; } = "";

    public string DidNumber { get; init; } = "";

    public string SenderDisplay { get; init; } = "";

    public string Preview { get; init; } = "";

    public long ChatMessageId { get; init; }
}

/// <summary>
/// The delivery state of a previously pushed message changed.
/// </summary>
public sealed record SmsLiveStatus
{
    public long ConversationId { get; init; }

    /// <summary>
    /// Matches the ChatMessageId of an earlier SmsLiveMessage, so the app can find the entry whose
    /// status changed.
    /// </summary>
    public long ChatMessageId { get; init; }

    public string Status { get; init; } = "";

    /// <summary>
    /// Unlike the other strings, this stays null when omitted; the rest start empty, so an omitted
    /// field reads as empty text.
    /// </summary>
    public string? Error { get; init; }
}

/// <summary>
/// A conversation changed and the list should refresh.
/// </summary>
public sealed record SmsLiveConversationChange
{
    public long ConversationId { get; init; }

    public int Change { get; init; }

    public string ByExtension { get; init; } = "";
}

/// <summary>
/// A call leg changed state.
/// </summary>
public sealed record CallStateEvent
{
    public int TenantId { get; init; }

    public string Extension { get; init; } = "";

    public string State { get; init; } = "";

    public string? PartyNumber { get; init; }

    public string? PartyName { get; init; }
}

/// <summary>
/// One extension's live call in the server's baseline, shaped like <see cref="CallStateEvent"/>.
/// </summary>
public sealed record PresenceCallEntry
{
    public string Extension { get; init; } = "";

    public string State { get; init; } = "";

    public string? PartyNumber { get; init; }

    public string? PartyName { get; init; }
}
