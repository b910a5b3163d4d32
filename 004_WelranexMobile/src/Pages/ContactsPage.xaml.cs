using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>The team list with live presence; a row tap dials (see <see cref="TeamDesktopView"/>).</summary>
public partial class ContactsPage : ContentPage
{
    private readonly ContactsViewModel _vm;

    public ContactsPage(ContactsViewModel vm)
    {
        BindingContext = _vm = vm;
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _vm.LoadAsync();
    }
}
