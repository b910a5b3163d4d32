namespace Welranex.Mobile.Services;

/// <summary>
/// The live chat connection, shared across all conversations.
/// </summary>
public interface IChatLive
{
    /// <summary>
    /// IsConnected covers the single connection shared by every conversation.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// attachmentId is optional; null sends only the text body.
    /// </summary>
    Task SendMessageAsync(long conversationId, string body, int? attachmentId = null,
        CancellationToken ct = default);
    Task MarkReadAsync(long conversationId, CancellationToken ct = default);
}
