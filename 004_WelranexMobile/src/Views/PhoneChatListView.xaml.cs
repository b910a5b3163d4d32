using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Views;

/// <summary>
/// Phone chat inbox: searchable, filterable list of conversations whose row tap surfaces the
/// tapped row.
/// </summary>
public partial class PhoneChatListView : ContentView
{
    /// <summary>Raised with the tapped conversation row.</summary>
    public event EventHandler<ChatRow>? RowActivated;

    public PhoneChatListView()
    {
        InitializeComponent();
    }

    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        // The tapped row Grid inherits its item's BindingContext; anything else is ignored.
        if ((sender as BindableObject)?.BindingContext is ChatRow row)
            RowActivated?.Invoke(this, row);
    }
}
