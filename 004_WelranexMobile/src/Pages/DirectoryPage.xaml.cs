using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>Phone Contacts tab: the searchable directory; a row tap dials it.</summary>
public partial class DirectoryPage : ContentPage
{
    private readonly DirectoryViewModel _vm;

    public DirectoryPage(DirectoryViewModel vm)
    {
        BindingContext = _vm = vm;
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }

    private async void OnRowActivated(object? sender, DirectoryRow row) => await _vm.DialAsync(row);
}
