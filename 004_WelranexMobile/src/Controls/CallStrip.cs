using Microsoft.Maui.Platform;
using Welranex.Mobile.ViewModels;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Welranex.Mobile.Controls;

/// <summary>Compact in-call strip — caller name + timer + hangup; tapping it returns to the call view.</summary>
public partial class CallStrip : ContentView
{
    public CallStrip()
    {
        // Loads the XAML layout, whose compiled bindings expect a DesktopShellViewModel as binding
        // context.
        InitializeComponent();
    }
}
