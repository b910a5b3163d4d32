/*
 * Sends taps on voicemail rows and toolbar buttons to the VoicemailViewModel taken from
 * BindingContext, finding the tapped row through the sender's own BindingContext. Each handler
 * does nothing when the view model or the row is missing.
 */
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Views;

// Phone voicemail tab: searchable, filterable list of voicemails with playback,
// save/delete and multi-select delete.
public partial class PhoneVoicemailView : ContentView
{
    /// <summary>
    /// Raised only after a tap outside select mode, once the row's expand toggle has finished.
    /// </summary>
    public event EventHandler<VoicemailRow>? RowActivated;

    public PhoneVoicemailView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read again on each access, so a BindingContext that is not a VoicemailViewModel makes every
    /// handler do nothing.
    /// </summary>
    private VoicemailViewModel? Vm => BindingContext as VoicemailViewModel;

    // Tap body: in select mode toggles the checkbox; otherwise expands the row
    // and raises RowActivated.
    private async void OnRowTapped(object? sender, TappedEventArgs e)
    {
        var row = (sender as BindableObject)?.BindingContext as VoicemailRow;
        if (row is null || Vm is null) return;
        if (Vm.SelectMode)
        {
            Vm.ToggleChecked(row);
            // Returning here keeps select-mode taps from expanding the row or raising
            // RowActivated.
            return;
        }
        await Vm.ToggleExpandAsync(row);
        RowActivated?.Invoke(this, row);
    }

    private async void OnPlayTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is VoicemailRow row && Vm is not null)
            await Vm.TogglePlayAsync(row);
    }

    private async void OnSaveTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is VoicemailRow row && Vm is not null)
            await Vm.ToggleSavedAsync(row);
    }

    private async void OnDeleteTapped(object? sender, TappedEventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is VoicemailRow row && Vm is not null)
            await Vm.DeleteAsync(row);
    }

    private void OnSelectModeClicked(object? sender, EventArgs e) => Vm?.ToggleSelectMode();
    private void OnSelectAllClicked(object? sender, EventArgs e) => Vm?.SelectAll();

    private async void OnDeleteSelectedClicked(object? sender, EventArgs e)
    {
        // The view passes no selection; the view model deletes the rows it has checked.
        if (Vm is not null) await Vm.DeleteSelectedAsync();
    }
}
