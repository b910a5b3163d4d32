using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>Phone Voicemail tab: the view plays, saves and deletes messages itself.</summary>
public partial class VoicemailPage : ContentPage
{
    private readonly VoicemailViewModel _vm;

    public VoicemailPage(VoicemailViewModel vm)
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
