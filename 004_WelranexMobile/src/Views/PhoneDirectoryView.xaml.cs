/*
 * Turns taps on directory entries into a RowActivated event carrying the tapped element's
 * DirectoryRow binding context.
 */
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Views;

public partial class PhoneDirectoryView : ContentView
{
    public event EventHandler<DirectoryRow>? RowActivated;

    public PhoneDirectoryView()
    {
        InitializeComponent();
    }

    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        // Taps on elements not bound to a DirectoryRow raise no event.
        if ((sender as BindableObject)?.BindingContext is DirectoryRow row)
            RowActivated?.Invoke(this, row);
    }
}
