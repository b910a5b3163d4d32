using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// General settings — appearance, BLF panel, dialing.
/// </summary>
public partial class SettingsGeneralView : ContentView
{
    public SettingsGeneralView()
    {
        // Builds the XAML tree; bindings resolve against an inherited SettingsViewModel context.
        InitializeComponent();
    }
}
