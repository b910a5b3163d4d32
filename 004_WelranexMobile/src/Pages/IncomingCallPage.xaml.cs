using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// Incoming-call stage, presented modally so <see cref="Services.CallStages"/> can pop it with the
/// other stages. The view model does the answering, declining and leaving.
/// </summary>
public partial class IncomingCallPage : ContentPage
{
    private readonly IncomingCallViewModel _vm;

    public IncomingCallPage(IncomingCallViewModel vm)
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
