using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// Phone Dialer tab: hosts <see cref="Views.PhoneDialerView"/>, which dials through the view
/// model, and holds the phone's way into chat and settings.
/// </summary>
public partial class DialerPage : ContentPage
{
    private readonly DialerViewModel _vm;
    private readonly ConfigStore _config;

    public DialerPage(DialerViewModel vm, ConfigStore config)
    {
        BindingContext = _vm = vm;
        _config = config;
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Clears the number left from the last call before anything is shown.
        _vm.OnShown();
        // An opened phone link fills the entry; one opened while the tab was away is held until now.
        PhoneLinks.Attach(_vm.Prefill);
        // Not awaited; the suggestions and the identity line fill in when they arrive.
        _ = _vm.LoadSuggestionsAsync();
        _ = _vm.LoadIdentityAsync(_config);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        PhoneLinks.Detach(_vm.Prefill);
    }

    private async void OnChatTapped(object? sender, TappedEventArgs e) =>
        await Shell.Current.GoToAsync("chatlist");

    private async void OnSettingsTapped(object? sender, TappedEventArgs e) =>
        await Shell.Current.GoToAsync("settings");
}
