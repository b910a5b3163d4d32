namespace Welranex.Mobile.Pages;

/// <summary>
/// The Behavior group of the settings UI: start on sign-in and the system-tray options.
/// </summary>
public partial class SettingsBehaviorView : ContentView
{
    /// <summary>
    /// Binding context must be a SettingsViewModel, as x:DataType compiles bindings against it.
    /// </summary>
    public SettingsBehaviorView()
    {
        // Builds the XAML tree; bindings resolve once a BindingContext is set.
        InitializeComponent();
    }
}
