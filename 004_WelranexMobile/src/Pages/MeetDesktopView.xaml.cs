namespace Welranex.Mobile.Pages;

using Welranex.Mobile.ViewModels;

/// <summary>Meet screen body. Desktop-style layout: a search bar, Start-now / Schedule / Join-code actions with a status line, a "Next up"/"No meetings scheduled" card, and upcoming meeting and room rows with an inline Join action. Binds to <see cref="MeetViewModel"/>.</summary>
public partial class MeetDesktopView : ContentView
{
    public MeetDesktopView() => InitializeComponent();

    private async void OnJoinClicked(object sender, EventArgs e)
    {
        // The button's BindingContext is the templated MeetingRow, so rows from both Upcoming and
        // Rooms lists route here; taps outside a MeetViewModel context are ignored.
        if (BindingContext is MeetViewModel vm && (sender as BindableObject)?.BindingContext is MeetingRow row)
            await vm.JoinAsync(row);
    }
}
