/*
 * Immutable display records hold preformatted text, colors and flags for chat list rows, message
 * bubbles and contact picker rows, so bindings can read values without conversion. The bubble
 * record derives two visibility flags from its other fields.
 */
namespace Welranex.Mobile.ViewModels;

/// <summary>
/// The three SMS flags have defaults, so non-SMS rows can omit them.
/// </summary>
public sealed record ChatRow(long Id, string Title, string Initials,
    Microsoft.Maui.Graphics.Color AvatarColor, bool ShowPresence,
    Microsoft.Maui.Graphics.Color PresenceColor, string Snippet, string TimeText,
    bool HasUnread, string UnreadText, string NameFont, string PeerExtension,
    bool IsSms = false, bool SmsReplyable = true, bool SmsUnassigned = false);

public sealed record ChatBubble(long Id, bool Mine, string Body, bool HasBody, string TimeText,
    bool ShowDay, string DayText, bool ShowSender, string SenderName,
    Microsoft.Maui.Graphics.Color BubbleColor, Microsoft.Maui.Controls.LayoutOptions Align,
    bool HasAttachment, string AttachmentLabel, int? AttachmentId, bool IsImageAttachment,
    Microsoft.Maui.Controls.ImageSource? Image, string SmsStatusText = "")
{
    /// <summary>
    /// True only when a non-empty SMS status is given, so the default empty string hides it.
    /// </summary>
    public bool ShowSmsStatus
    {
        get
        {
            return SmsStatusText.Length > 0;
        }
    }
    /// <summary>
    /// True only when an image source was supplied.
    /// </summary>
    public bool HasImage
    {
        get
        {
            return Image != null;
        }
    }
}

public sealed record ChatPickerRow(string Extension, string DisplayName, string NumberText,
    string Initials, Microsoft.Maui.Graphics.Color AvatarColor,
    Microsoft.Maui.Graphics.Color PresenceColor);
