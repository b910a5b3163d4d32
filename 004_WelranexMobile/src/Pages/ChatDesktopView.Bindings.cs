/*
 * Builds compiled, one-way bindings for the chat view's conversation rows and message bubbles, so
 * property lookups need no reflection. Each factory method passes a property getter and that
 * property's name to Bind, which wraps them in a TypedBinding. The first group reads ChatRow items
 * and the second reads ChatBubble items. Every factory accepts a BindingExtension but never reads
 * it, so settings on that extension do not change the returned binding.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Welranex.Mobile.ViewModels;
namespace Welranex.Mobile.Pages;

public partial class ChatDesktopView : ContentView
{
	/// <summary>
	/// Wraps a getter in a TypedBinding whose value is always reported as available (the true in
	/// the tuple). The setter is null, so a change on the target is never written back to the
	/// source. The single handler entry listens on the source object itself for a PropertyChanged
	/// event named path. For example, Bind&lt;ChatRow, string&gt;(row =&gt; row.Title, "Title")
	/// re-reads Title only when the row raises PropertyChanged for "Title", so path must name the
	/// property the getter reads or updates are missed.
	/// </summary>
	static BindingBase Bind<TSource, TProperty>(Func<TSource, TProperty> getter, string path)
	{
		return new TypedBinding<TSource, TProperty>(
			source => (getter(source), true),
			null,
			new[] { new Tuple<Func<TSource, object>, string>(source => source, path) });
	}

	// Conversation list rows

	internal static BindingBase CreateAvatarColorBinding(BindingExtension extension)
	{
		// nameof keeps the listened-to path matched to the getter's property if that property is
		// renamed; every factory below follows the same pattern.
		return Bind<ChatRow, Color>(row => row.AvatarColor, nameof(ChatRow.AvatarColor));
	}

	internal static BindingBase CreateInitialsBinding(BindingExtension extension)
	{
		return Bind<ChatRow, string>(row => row.Initials, nameof(ChatRow.Initials));
	}

	internal static BindingBase CreateShowPresenceBinding(BindingExtension extension)
	{
		return Bind<ChatRow, bool>(row => row.ShowPresence, nameof(ChatRow.ShowPresence));
	}

	internal static BindingBase CreatePresenceColorBinding(BindingExtension extension)
	{
		return Bind<ChatRow, Color>(row => row.PresenceColor, nameof(ChatRow.PresenceColor));
	}

	internal static BindingBase CreateTitleBinding(BindingExtension extension)
	{
		return Bind<ChatRow, string>(row => row.Title, nameof(ChatRow.Title));
	}

	internal static BindingBase CreateNameFontBinding(BindingExtension extension)
	{
		return Bind<ChatRow, string>(row => row.NameFont, nameof(ChatRow.NameFont));
	}

	internal static BindingBase CreateIsSmsBinding(BindingExtension extension)
	{
		return Bind<ChatRow, bool>(row => row.IsSms, nameof(ChatRow.IsSms));
	}

	internal static BindingBase CreateSnippetBinding(BindingExtension extension)
	{
		return Bind<ChatRow, string>(row => row.Snippet, nameof(ChatRow.Snippet));
	}

	internal static BindingBase CreateRowTimeTextBinding(BindingExtension extension)
	{
		return Bind<ChatRow, string>(row => row.TimeText, nameof(ChatRow.TimeText));
	}

	internal static BindingBase CreateHasUnreadBinding(BindingExtension extension)
	{
		return Bind<ChatRow, bool>(row => row.HasUnread, nameof(ChatRow.HasUnread));
	}

	internal static BindingBase CreateUnreadTextBinding(BindingExtension extension)
	{
		return Bind<ChatRow, string>(row => row.UnreadText, nameof(ChatRow.UnreadText));
	}

	internal static BindingBase CreateCardTitleBinding(BindingExtension extension)
	{
		// Reads the same ChatRow.Title as CreateTitleBinding, but each call returns a new binding
		// instance, so two elements can each bind to the title.
		return Bind<ChatRow, string>(row => row.Title, nameof(ChatRow.Title));
	}

	// Message bubbles

	internal static BindingBase CreateDayTextBinding(BindingExtension extension)
	{
		// From here on the source type is ChatBubble, so these bindings fit items in the message
		// list, not conversation rows.
		return Bind<ChatBubble, string>(bubble => bubble.DayText, nameof(ChatBubble.DayText));
	}

	internal static BindingBase CreateShowDayBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, bool>(bubble => bubble.ShowDay, nameof(ChatBubble.ShowDay));
	}

	internal static BindingBase CreateSenderNameBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, string>(bubble => bubble.SenderName, nameof(ChatBubble.SenderName));
	}

	internal static BindingBase CreateShowSenderBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, bool>(bubble => bubble.ShowSender, nameof(ChatBubble.ShowSender));
	}

	internal static BindingBase CreateBubbleColorBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, Color>(bubble => bubble.BubbleColor, nameof(ChatBubble.BubbleColor));
	}

	internal static BindingBase CreateAlignBinding(BindingExtension extension)
	{
		// The getter returns LayoutOptions, so the bubble item supplies the layout value directly
		// and no converter is needed.
		return Bind<ChatBubble, LayoutOptions>(bubble => bubble.Align, nameof(ChatBubble.Align));
	}

	internal static BindingBase CreateImageBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, ImageSource>(bubble => bubble.Image, nameof(ChatBubble.Image));
	}

	internal static BindingBase CreateHasImageBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, bool>(bubble => bubble.HasImage, nameof(ChatBubble.HasImage));
	}

	internal static BindingBase CreateHasAttachmentBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, bool>(bubble => bubble.HasAttachment, nameof(ChatBubble.HasAttachment));
	}

	internal static BindingBase CreateAttachmentLabelBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, string>(bubble => bubble.AttachmentLabel, nameof(ChatBubble.AttachmentLabel));
	}

	internal static BindingBase CreateBodyBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, string>(bubble => bubble.Body, nameof(ChatBubble.Body));
	}

	internal static BindingBase CreateHasBodyBinding(BindingExtension extension)
	{
		return Bind<ChatBubble, bool>(bubble => bubble.HasBody, nameof(ChatBubble.HasBody));
	}

	internal static BindingBase CreateBubbleTimeTextBinding(BindingExtension extension)
	{
		// Reads ChatBubble.TimeText; CreateRowTimeTextBinding reads the TimeText of ChatRow, a
		// different source type.
		return Bind<ChatBubble, string>(bubble => bubble.TimeText, nameof(ChatBubble.TimeText));
	}
}
