using ContactsViewModel = Welranex.Mobile.ViewModels.ContactsViewModel;
using ContactRow = Welranex.Mobile.ViewModels.ContactRow;
using Welranex.Mobile.Controls;

namespace Welranex.Mobile.Pages;

// The Welranex Team section on desktop. It shows a contacts list, and each row has an overlay button that starts a call.
// A hover-revealed call affordance sits on the right of the row. A search/filter bar sits at the top, and an empty
// state appears when nothing matches.
public partial class TeamDesktopView : ContentView
{
    public TeamDesktopView()
    {
        InitializeComponent();
    }

    // The whole row is the tap target and dials the contact through the bound ContactsViewModel.
    private async void OnRowClicked(object? sender, System.EventArgs e)
    {
        // Row data comes from the sender's own BindingContext (the template's ContactRow), while
        // the view model comes from this view; if either is missing or of another type, the click
        // does nothing.
        if (BindingContext is ContactsViewModel viewModel && (sender as BindableObject)?.BindingContext is ContactRow row)
        {
            await viewModel.DialAsync(row);
        }
    }

    // Desktop hover: reveal or hide the row's call affordance.
    private void OnRowPointerEntered(object? sender, PointerEventArgs e) => RowAffordance.OnPointerEntered(sender, e);

    /// <summary>
    /// Hover handling is delegated to RowAffordance, which receives the overlay button as sender;
    /// the call glyph itself is input-transparent and starts at opacity 0.
    /// </summary>
    private void OnRowPointerExited(object? sender, PointerEventArgs e) => RowAffordance.OnPointerExited(sender, e);
}
