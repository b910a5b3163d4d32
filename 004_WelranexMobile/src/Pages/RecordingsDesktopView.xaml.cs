/*
 * Routes play and delete clicks from the recordings list to the view model, passing the row each
 * button is bound to.
 */
using System;
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Welranex.Mobile.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RecordingsDesktopView : ContentView
{
    public RecordingsDesktopView()
    {
        InitializeComponent();
    }

    private async void OnPlayClicked(object? sender, EventArgs e)
    {
        // Acts only when this view is bound to a RecordingsViewModel and the clicked button
        // carries a RecordingRow; otherwise the click is ignored.
        if (BindingContext is RecordingsViewModel viewModel
            && (sender as BindableObject)?.BindingContext is RecordingRow row)
        {
            await viewModel.TogglePlayAsync(row);
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (BindingContext is RecordingsViewModel viewModel
            && (sender as BindableObject)?.BindingContext is RecordingRow row)
        {
            // Receives the same row the clicked button was bound to.
            await viewModel.DeleteAsync(row);
        }
    }
}
