/*
 * Page bound to the given enrollment view model, showing a focus ring while its focus-tracked
 * input holds focus.
 */
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

public partial class PairingCodePage : ContentPage
{
    public PairingCodePage(EnrollmentViewModel vm)
    {
        BindingContext = vm;
        InitializeComponent();
    }

    /// <summary>
    /// Handles both gaining and losing focus, so the ring's visibility follows IsFocused.
    /// </summary>
    private void OnCodeFocusChanged(object sender, FocusEventArgs e) =>
        CodeFocusRing.IsVisible = e.IsFocused;
}
