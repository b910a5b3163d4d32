/*
 * Backs the settings screen: the constructor copies the stored mobile-data and transcript
 * preferences into their switches, and the toggle handlers write user changes back to PhonePrefs.
 * Taps either navigate to other Shell routes or run view-model commands, and the view model is
 * attached while the page is shown and detached when leaving it.
 */
using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

public partial class SettingsPage : ContentPage
{
    private readonly SettingsViewModel _vm;
    private Switch MobileDataSwitch;
    private Switch TranscriptSwitch;
    private Switch KeepConnectedSwitch;
    /// <summary>
    /// True only while the constructor sets switch states, so the Toggled handlers ignore those
    /// changes.
    /// </summary>
    private bool _initializingToggles;

    public SettingsPage(SettingsViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        BindingContext = vm;

        // Setting IsToggled raises Toggled, and without the flag the handlers would write the
        // just-read values straight back to PhonePrefs.
        _initializingToggles = true;
        MobileDataSwitch.IsToggled = PhonePrefs.UseMobileData;
        TranscriptSwitch.IsToggled = PhonePrefs.VoicemailTranscriptNotifications;
        _initializingToggles = false;
    }

    protected override void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);
        _vm.Attach();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        // Paired with Attach in OnNavigatedTo, so the view model is attached only while this page
        // is the current one.
        _vm.Detach();
        base.OnNavigatedFrom(args);
    }

    private async void OnAudioDevicesTapped(object? sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync("audio-devices");
    }

    private async void OnIncomingCallsTapped(object? sender, TappedEventArgs e)
    {
        await Shell.Current.GoToAsync("incoming-calls");
    }

    private void OnReconnectTapped(object? sender, TappedEventArgs e)
    {
        _vm.ReconnectCommand.Execute(null);
    }

    private async void OnPushTapped(object? sender, TappedEventArgs e)
    {
        // Any exception is discarded so it cannot escape this async void handler.
        try { await _vm.RefreshPushAsync(); } catch { }
    }

    private void OnPairTapped(object? sender, TappedEventArgs e)
    {
        _vm.PairPhoneCommand.Execute(null);
    }

    private void OnSignOutTapped(object? sender, TappedEventArgs e)
    {
        _vm.SignOutCommand.Execute(null);
    }

    private void OnMobileDataToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializingToggles) return;
        // Fires after construction only, once the user flips the switch.
        PhonePrefs.UseMobileData = e.Value;
    }

    private async void OnKeepConnectedToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializingToggles) return;
        await Task.CompletedTask;
    }

    private void OnTranscriptToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializingToggles) return;
        PhonePrefs.VoicemailTranscriptNotifications = e.Value;
    }
}
