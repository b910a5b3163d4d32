using Welranex.Mobile.Controls;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

public partial class DirectoryDesktopView : ContentView
{
    public DirectoryDesktopView()
    {
        InitializeComponent();
    }

    // Tapping a row dials through the shared ViewModel. The firing button and
    // its binding context are unambiguous, so no ItemTappedEventArgs shim is
    // needed.
    private async void OnRowClicked(object? sender, EventArgs e)
    {
        // Either cast can fail: the view may not yet have a DirectoryViewModel context, or the
        // sender may lack a DirectoryRow context, and the click is then ignored.
        if (BindingContext is DirectoryViewModel viewModel
            && (sender as BindableObject)?.BindingContext is DirectoryRow row)
        {
            // async void handler, so an exception thrown by DialAsync is not caught here.
            await viewModel.DialAsync(row);
        }
    }

    // Desktop-only affordance reveal: shows the hover call glyph on
    // pointer-enter and hides it on pointer-exit, driven by the row button's
    // pointer gesture recognizer.
    private void OnRowPointerEntered(object? sender, PointerEventArgs e)
        => RowAffordance.OnPointerEntered(sender, e);

    private void OnRowPointerExited(object? sender, PointerEventArgs e)
        => RowAffordance.OnPointerExited(sender, e);
}
