using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// The Voicemail screen, hosted on the Desktop tab's content area — a
/// screen bar of search + filter, the Select/Select All/Delete-Selected
/// actions with a selection summary, then the voicemail list.
/// </summary>
public partial class VoicemailDesktopView : ContentView
{
    public VoicemailDesktopView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null whenever the BindingContext is not a VoicemailViewModel, so every handler that reads it
    /// does nothing until the view model is attached.
    /// </summary>
    VoicemailViewModel? Vm => BindingContext as VoicemailViewModel;

    /// <summary>Tap a row: click-to-check in select mode, else expand.</summary>
    async void OnRowClicked(object? sender, EventArgs e)
    {
        // Each row's overlay button inherits its VoicemailRow as BindingContext, which is how the
        // tapped message is found.
        if (Vm is not { } vm || (sender as BindableObject)?.BindingContext
                is not VoicemailRow row) return;

        // In select mode a tap only checks or unchecks the row, and expansion is suppressed.
        if (vm.SelectMode) vm.ToggleChecked(row);
        else await vm.ToggleExpandAsync(row);
    }

    /// <summary>The play/stop circle — toggle playback of this voicemail.</summary>
    async void OnPlayClicked(object? sender, EventArgs e)
    {
        // The play circle sits above the row overlay button, so its own click reaches here instead
        // of OnRowClicked.
        if (BindingContext is VoicemailViewModel vm
            && (sender as BindableObject)?.BindingContext
                is VoicemailRow row)
            await vm.TogglePlayAsync(row);
    }

    /// <summary>The save button — toggle the voicemail's saved flag.</summary>
    async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (BindingContext is VoicemailViewModel vm
            && (sender as BindableObject)?.BindingContext
                is VoicemailRow row)
            await vm.ToggleSavedAsync(row);
    }

    /// <summary>The delete button — delete this one voicemail.</summary>
    async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (BindingContext is VoicemailViewModel vm
            && (sender as BindableObject)?.BindingContext
                is VoicemailRow row)
            await vm.DeleteAsync(row);
    }

    void OnSelectModeClicked(object? sender, EventArgs e) =>
        Vm?.ToggleSelectMode();

    void OnSelectAllClicked(object? sender, EventArgs e) => Vm?.SelectAll();

    /// <summary>
    /// async void because event handlers must return void.
    /// </summary>
    async void OnDeleteSelectedClicked(object? sender, EventArgs e)
    {
        if (Vm is { } vm)
            await vm.DeleteSelectedAsync();
    }
}
