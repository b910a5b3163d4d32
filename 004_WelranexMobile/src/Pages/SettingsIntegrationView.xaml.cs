/*
 * Code-behind for a MAUI content view whose layout comes from compiled XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Welranex.Mobile.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SettingsIntegrationView : ContentView
{
	public SettingsIntegrationView()
	{
		// Must run before any code that touches named XAML elements.
		InitializeComponent();
	}
}
