using Microsoft.Maui.Controls;
namespace Welranex.Mobile.Views;
public partial class PadInCallView : global::Microsoft.Maui.Controls.ContentView
{
	/// <summary>
	/// Code-behind for the in-call screen; bindings expect a PadCallViewModel as BindingContext.
	/// </summary>
	public PadInCallView()
	{
		// Loads the XAML tree; named elements and bindings exist only after this.
		InitializeComponent();
	}
}
