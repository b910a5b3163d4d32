using System.Collections.Generic;
using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Devices;

namespace Welranex.Mobile.Pages;

public partial class InCallPage : ContentPage, IQueryAttributable
{
    private readonly InCallViewModel _vm;
    private readonly HotkeyDispatcher _hotkeys;

    public InCallPage(InCallViewModel vm, HotkeyDispatcher hotkeys)
    {
        InitializeComponent();
        // Assigned together so bindings and handlers share the same instance.
        BindingContext = _vm = vm;
        _hotkeys = hotkeys;
        _hotkeys.TransferPromptRequested += OnTransferPromptRequested;
        _hotkeys.CallControlsChanged += OnCallControlsChanged;

        // One page serves both form factors. Switched on the device idiom
        // rather than the window size, so a resized phone window still shows
        // the handset layout.
        bool desktop = DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;
        MobileRoot.IsVisible = !desktop;
        DesktopRoot.IsVisible = desktop;
    }

    private async void OnMinimizeTapped(object sender, System.EventArgs e)
    {
        await CallStages.LeaveAsync();
    }

    // The back button minimizes the call stage rather than hanging up.
    protected override bool OnBackButtonPressed()
    {
        // Returning true marks Back as handled, so the platform never pops the page; the leave
        // call runs without being awaited and any failure it raises is not observed here.
        _ = CallStages.LeaveAsync();
        return true;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // A missing key or a non-string value leaves the number unchanged. The value arrives
        // URL-escaped, so "%2B1" becomes "+1".
        if (query.TryGetValue("number", out var number) && number is string n)
        {
            _vm.Number = System.Uri.UnescapeDataString(n);
        }
    }

    // Stop reacting to hotkeys and detach the view model once the page is left.
    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        // The dispatcher outlives the page; without these unsubscribes it would keep the page and
        // view model alive and drive a detached view model.
        _hotkeys.TransferPromptRequested -= OnTransferPromptRequested;
        _hotkeys.CallControlsChanged -= OnCallControlsChanged;
        _vm.Detach();
        base.OnNavigatedFrom(args);
    }

    private void OnTransferPromptRequested()
    {
        _vm.OpenTransferPrompt();
    }

    private void OnCallControlsChanged()
    {
        _vm.SyncCallControls();
    }
}
