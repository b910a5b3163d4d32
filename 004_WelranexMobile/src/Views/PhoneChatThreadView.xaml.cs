using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Views;

public partial class PhoneChatThreadView : ContentView
{
    public PhoneChatThreadView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until a ChatViewModel is bound, so every handler goes through this and skips work when
    /// it is absent.
    /// </summary>
    private ChatViewModel? Vm => BindingContext as ChatViewModel;

    /// <summary>
    /// Jump to the tail without animation so the thread opens
    /// at the newest message instead of the top it paints with.
    /// </summary>
    public void ScrollToNewest()
    {
        // An empty thread has no tail; indexing Messages[^1] would throw.
        if (Vm is { Messages.Count: > 0 } vm)
        {
            MessagesList.ScrollTo(
                vm.Messages[^1],
                position: ScrollToPosition.End,
                animate: false);
        }
    }

    private void OnAttachmentTapped(object? sender, TappedEventArgs e)
    {
        // Attachment and copy taps resolve the bubble from the tapped element's BindingContext;
        // anything that isn't a ChatBubble is ignored.
        if ((sender as BindableObject)?.BindingContext is not ChatBubble bubble) return;
        Vm?.OnAttachmentTapped(bubble);
    }

    private async void OnCopyMessageTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is not ChatBubble bubble) return;
        if (Vm is { } vm)
        {
            await vm.CopyMessageAsync(bubble);
        }
    }
}
