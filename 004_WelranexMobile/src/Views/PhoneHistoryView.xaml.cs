using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Views;

/// <summary>
/// History list whose row tap surfaces the tapped row.
/// </summary>
public partial class PhoneHistoryView : ContentView
{
    /// <summary>Raised when a call row is tapped.</summary>
    public event EventHandler<HistoryRow>? RowActivated;

    /// <summary>Builds the view and loads its generated XAML.</summary>
    public PhoneHistoryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The recognizer sits on each row template's Grid, so the sender's BindingContext is that
    /// row's HistoryRow item; the tap arrives from the template's recognizer.
    /// </summary>
    private void OnRowTapped(object sender, TappedEventArgs e)
    {
        // Anything other than a HistoryRow context is ignored silently, so no event fires.
        if ((sender as BindableObject)?.BindingContext is HistoryRow row)
        {
            RowActivated?.Invoke(this, row);
        }
    }
}
