/*
 * Dials a tapped suggestion through the bound DialerViewModel and shows a focus ring while the
 * field is focused.
 */
using System;
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Pages;

/// <summary>Dialer pane body.</summary>
public partial class DialerDesktopView : ContentView
{
    private Border FieldFocusRing;

    public DialerDesktopView()
    {
        InitializeComponent();
    }

    private async void OnSuggestionClicked(object? sender, EventArgs e)
    {
        // Ignores the tap unless the view is bound to a DialerViewModel and the tapped item to a
        // DialerSuggestion.
        if (BindingContext is DialerViewModel vm &&
            (sender as BindableObject)?.BindingContext is DialerSuggestion s)
        {
            await vm.DialSuggestionAsync(s);
        }
    }

    private void OnFieldFocusChanged(object? sender, FocusEventArgs e)
    {
        FieldFocusRing.IsVisible = e.IsFocused;
    }
}
