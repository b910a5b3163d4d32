using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// The "calling…" stage after Answer, presented modally. The view model is the BindingContext, so
/// Shell hands it the route's <c>name</c> and <c>number</c> query attributes; it moves on to the
/// in-call screen or back out by itself.
/// </summary>
public partial class ConnectingPage : ContentPage
{
    private readonly ConnectingViewModel _vm;

    public ConnectingPage(ConnectingViewModel vm)
    {
        BindingContext = _vm = vm;
        InitializeComponent();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Left by any path: the view model stops following the call.
        _vm.Detach();
    }
}
