using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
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

/// <summary>Whether the server's chat switch is on.</summary>
public sealed record ChatStatusResult
{
    public bool ChatEnabled { get; init; }
}

public sealed record ChatDmRequest(string Extension);

/// <summary>The direct conversation found or created for a peer.</summary>
public sealed record ChatDmResult
{
    public long ConversationId { get; init; }
}

public sealed record ChatPostRequest(string Body, int? AttachmentId);

/// <summary>An attachment's bytes and the content type the server gave them.</summary>
public sealed record ChatAttachmentData(byte[] Bytes, string ContentType);

/// <summary>
/// The chat and SMS REST surface under <c>/api/app/chat/</c>, beside the PBX paths. Like
/// <see cref="PbxApiClient"/> it keeps no tenant state and never throws on HTTP failures.
/// </summary>
public sealed class ChatApiClient : DeviceApiClient
{
    public ChatApiClient(HttpMessageHandler? handler = null) : base(handler) { }

    public Task<FeedResult<List<ChatConversationEntry>>> GetConversationsAsync(string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/chat/conversations", apiToken, ChatApiJsonContext.Default.ListChatConversationEntry, ct);

    public Task<FeedResult<ChatStatusResult>> GetChatStatusAsync(string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/chat/status", apiToken, ChatApiJsonContext.Default.ChatStatusResult, ct);

    public Task<FeedResult<SmsAvailableResult>> GetSmsAvailableAsync(string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/chat/sms/available", apiToken, ChatApiJsonContext.Default.SmsAvailableResult, ct);

    public Task<FeedResult<List<SmsConversationEntry>>> GetSmsConversationsAsync(string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/chat/sms/conversations", apiToken, ChatApiJsonContext.Default.ListSmsConversationEntry, ct);

    /// <summary>The server's baseline of live calls per extension.</summary>
    public Task<FeedResult<List<PresenceCallEntry>>> GetPresenceCallsAsync(string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/chat/presence/calls", apiToken, ChatApiJsonContext.Default.ListPresenceCallEntry, ct);

    public Task<FeedResult<List<ChatMessageEntry>>> GetMessagesAsync(string baseUrl, string apiToken, long conversationId,
        int take = 100, int skip = 0, CancellationToken ct = default)
        => GetJsonAsync($"{baseUrl}/api/app/chat/conversations/{conversationId}/messages?take={take}&skip={skip}", apiToken,
            ChatApiJsonContext.Default.ListChatMessageEntry, ct);

    /// <summary>Persists a message; the server fans it out to the conversation's live members.</summary>
    public Task<FeedResult<ChatMessageEntry>> PostMessageAsync(string baseUrl, string apiToken, long conversationId,
        string body, int? attachmentId, CancellationToken ct = default)
        => FetchJsonAsync(HttpMethod.Post, $"{baseUrl}/api/app/chat/conversations/{conversationId}/messages", apiToken,
            JsonContent(new ChatPostRequest(body, attachmentId), ChatApiJsonContext.Default.ChatPostRequest),
            ChatApiJsonContext.Default.ChatMessageEntry, ct);

    public Task<FeedResult<object>> MarkReadAsync(string baseUrl, string apiToken, long conversationId, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Post, $"{baseUrl}/api/app/chat/conversations/{conversationId}/read", apiToken, ct);

    /// <summary>Finds or creates the direct conversation with <paramref name="extension"/>.</summary>
    public Task<FeedResult<ChatDmResult>> EnsureDmAsync(string baseUrl, string apiToken, string extension, CancellationToken ct = default)
        => FetchJsonAsync(HttpMethod.Post, baseUrl + "/api/app/chat/dm", apiToken,
            JsonContent(new ChatDmRequest(extension), ChatApiJsonContext.Default.ChatDmRequest),
            ChatApiJsonContext.Default.ChatDmResult, ct);

    /// <summary>Channels the caller can join.</summary>
    public Task<FeedResult<List<ChatChannelEntry>>> GetChannelsAsync(string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/chat/channels", apiToken, ChatApiJsonContext.Default.ListChatChannelEntry, ct);

    public Task<FeedResult<object>> JoinChannelAsync(string baseUrl, string apiToken, long channelId, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Post, $"{baseUrl}/api/app/chat/channels/{channelId}/join", apiToken, ct);

    public Task<FeedResult<ChatAttachmentData>> GetAttachmentAsync(string baseUrl, string apiToken, int attachmentId, CancellationToken ct = default)
        => FetchBytesAsync($"{baseUrl}/api/app/chat/attachments/{attachmentId}", apiToken, "application/octet-stream",
            (bytes, contentType) => new ChatAttachmentData(bytes, contentType), ct);

    public Task<FeedResult<List<ChatMessageEntry>>> GetSmsMessagesAsync(string baseUrl, string apiToken, long conversationId,
        int take = 100, int skip = 0, CancellationToken ct = default)
        => GetJsonAsync($"{baseUrl}/api/app/chat/sms/conversations/{conversationId}/messages?take={take}&skip={skip}", apiToken,
            ChatApiJsonContext.Default.ListChatMessageEntry, ct);

    /// <summary>Sends an SMS reply; a refusal carries the server's <see cref="ApiErrorBody"/> text as the error.</summary>
    public async Task<FeedResult<ChatMessageEntry>> PostSmsMessageAsync(string baseUrl, string apiToken, long conversationId,
        string body, CancellationToken ct = default)
    {
        var result = await FetchJsonAsync(HttpMethod.Post, $"{baseUrl}/api/app/chat/sms/conversations/{conversationId}/messages", apiToken,
            JsonContent(new SmsPostRequest(body), ChatApiJsonContext.Default.SmsPostRequest),
            ChatApiJsonContext.Default.ChatMessageEntry, ct).ConfigureAwait(false);
        return result.Error is { } error && TryReadError(error) is { } text ? FeedResult<ChatMessageEntry>.Fail(result.Status, text) : result;
    }

    public Task<FeedResult<object>> MarkSmsReadAsync(string baseUrl, string apiToken, long conversationId, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Post, $"{baseUrl}/api/app/chat/sms/conversations/{conversationId}/read", apiToken, ct);

    private static string? TryReadError(string error)
    {
        try
        {
            return JsonSerializer.Deserialize(error, ChatApiJsonContext.Default.ApiErrorBody)?.Error;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>What a send came to: sent (with the stored message when the REST reply carried it) or a failure.</summary>
public sealed record ChatSendOutcome(bool Sent, FeedStatus Status, string? Error, ChatMessageEntry? Message)
{
    public static ChatSendOutcome Fail(FeedStatus status, string? error) => new(false, status, error, null);
    public static ChatSendOutcome Rest(ChatMessageEntry message) => new(true, FeedStatus.Ok, null, message);
}

/// <summary>
/// Sends through REST, which persists the message before the server fans it out live, and marks
/// conversations read over the live connection when it is up (so peers get the receipt at once).
/// </summary>
public sealed class ChatClient(ChatApiClient api, ChatLiveConnection live)
{
    public async Task<ChatSendOutcome> SendMessageAsync(string baseUrl, string apiToken, long conversationId, string body, int? attachmentId)
    {
        var result = await api.PostMessageAsync(baseUrl, apiToken, conversationId, body, attachmentId).ConfigureAwait(false);
        return result.Ok ? ChatSendOutcome.Rest(result.Value!) : ChatSendOutcome.Fail(result.Status, result.Error);
    }

    public async Task<FeedStatus> MarkReadAsync(string baseUrl, string apiToken, long conversationId)
    {
        if (live.IsConnected)
        {
            try
            {
                await live.MarkReadAsync(conversationId).ConfigureAwait(false);
                return FeedStatus.Ok;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                // the hub dropped between the check and the call: fall back to REST
            }
        }
        return (await api.MarkReadAsync(baseUrl, apiToken, conversationId).ConfigureAwait(false)).Status;
    }
}

/// <summary>List edits shared by the SMS inbox and the unread badge.</summary>
public static class SmsChatMath
{
    /// <summary>
    /// Moves the conversation to the top with new activity at <paramref name="atUtc"/>; false when
    /// the list does not hold it.
    /// </summary>
    public static bool Touch(List<SmsConversationEntry> list, long conversationId, string preview, DateTime atUtc,
        bool incrementUnread, bool updatePreview)
    {
        var idx = list.FindIndex(c => c.Id == conversationId);
        if (idx < 0) return false;
        var c = list[idx];
        var updated = c with
        {
            LastMessageAt = atUtc,
            LastMessagePreview = updatePreview ? (preview.Length > 120 ? preview[..120] : preview) : c.LastMessagePreview,
            UnreadCount = incrementUnread ? c.UnreadCount + 1 : c.UnreadCount,
        };
        list.RemoveAt(idx);
        list.Insert(0, updated);
        return true;
    }

    /// <summary>False when the conversation is unknown or already has that count.</summary>
    public static bool SetUnread(List<SmsConversationEntry> list, long conversationId, int unread)
    {
        var idx = list.FindIndex(c => c.Id == conversationId);
        if (idx < 0 || list[idx].UnreadCount == unread) return false;
        list[idx] = list[idx] with { UnreadCount = unread };
        return true;
    }

    public static int TotalUnread(IEnumerable<ChatConversationEntry> chats, IEnumerable<SmsConversationEntry> sms)
        => chats.Sum(c => c.UnreadCount) + sms.Sum(s => s.UnreadCount);
}

/// <summary>The chat REST bodies and the hub's camelCase events.</summary>
public sealed class ChatApiJsonContext : ReflectionJsonContext
{
    public static ChatApiJsonContext Default { get; } = new();

    public JsonTypeInfo<List<ChatConversationEntry>> ListChatConversationEntry => Info<List<ChatConversationEntry>>();
    public JsonTypeInfo<List<SmsConversationEntry>> ListSmsConversationEntry => Info<List<SmsConversationEntry>>();
    public JsonTypeInfo<List<PresenceCallEntry>> ListPresenceCallEntry => Info<List<PresenceCallEntry>>();
    public JsonTypeInfo<List<ChatMessageEntry>> ListChatMessageEntry => Info<List<ChatMessageEntry>>();
    public JsonTypeInfo<List<ChatChannelEntry>> ListChatChannelEntry => Info<List<ChatChannelEntry>>();
    public JsonTypeInfo<ChatMessageEntry> ChatMessageEntry => Info<ChatMessageEntry>();
    public JsonTypeInfo<ChatStatusResult> ChatStatusResult => Info<ChatStatusResult>();
    public JsonTypeInfo<SmsAvailableResult> SmsAvailableResult => Info<SmsAvailableResult>();
    public JsonTypeInfo<ChatDmRequest> ChatDmRequest => Info<ChatDmRequest>();
    public JsonTypeInfo<ChatDmResult> ChatDmResult => Info<ChatDmResult>();
    public JsonTypeInfo<ChatPostRequest> ChatPostRequest => Info<ChatPostRequest>();
    public JsonTypeInfo<SmsPostRequest> SmsPostRequest => Info<SmsPostRequest>();
    public JsonTypeInfo<ApiErrorBody> ApiErrorBody => Info<ApiErrorBody>();
    public JsonTypeInfo<ChatLiveMessage> ChatLiveMessage => Info<ChatLiveMessage>();
    public JsonTypeInfo<ChatLiveConversationChange> ChatLiveConversationChange => Info<ChatLiveConversationChange>();
    public JsonTypeInfo<SmsLiveMessage> SmsLiveMessage => Info<SmsLiveMessage>();
    public JsonTypeInfo<SmsLiveStatus> SmsLiveStatus => Info<SmsLiveStatus>();
    public JsonTypeInfo<SmsLiveConversationChange> SmsLiveConversationChange => Info<SmsLiveConversationChange>();
    public JsonTypeInfo<CallStateEvent> CallStateEvent => Info<CallStateEvent>();
}
