namespace Welranex.Mobile.Pages;

/// <summary>
/// The Audio group of the settings UI: ringer device and volume, call devices, echo
/// cancellation and headset controls.
/// </summary>
public partial class SettingsAudioView : ContentView
{
    /// <summary>
    /// Binding context must be a SettingsViewModel, as x:DataType compiles bindings against it.
    /// </summary>
    public SettingsAudioView()
    {
        // Builds the XAML tree; bindings resolve once a BindingContext is set.
        InitializeComponent();
    }
}
