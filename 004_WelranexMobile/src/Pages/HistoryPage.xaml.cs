using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>Phone History tab: recent calls; a row tap calls the number back.</summary>
public partial class HistoryPage : ContentPage
{
    private readonly HistoryViewModel _vm;
    private readonly TabBadges _badges;

    public HistoryPage(HistoryViewModel vm, TabBadges badges)
    {
        BindingContext = _vm = vm;
        _badges = badges;
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Opening the tab counts as seeing its calls, so the missed badge clears.
        _badges.MarkHistorySeen();
        await _vm.LoadAsync();
    }

    private async void OnRowActivated(object? sender, HistoryRow row) => await _vm.DialAsync(row);
}
