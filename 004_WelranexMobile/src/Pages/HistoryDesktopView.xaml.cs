using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// The desktop History call-log pane. A search/filter bar, day-grouped rows
/// (direction icon · name/time · number/route chip · row overlay button),
/// click a row to dial it back. The HistoryViewModel owns the data and the
/// filters; this view only binds.
/// </summary>
public partial class HistoryDesktopView : ContentView
{
    public HistoryDesktopView()
    {
        InitializeComponent();
    }

    /// <summary>Row overlay button click → dial the row's number back.</summary>
    private async void OnRowClicked(object? sender, EventArgs e)
    {
        // No view model bound yet means nothing to dial with.
        if (BindingContext is not HistoryViewModel viewModel)
        {
            return;
        }

        // The overlay button's BindingContext is the HistoryRow its template was applied to; a
        // click from anything without a row context is ignored rather than dialed.
        if ((sender as BindableObject)?.BindingContext is HistoryRow row)
        {
            await viewModel.DialAsync(row);
        }
    }
}
