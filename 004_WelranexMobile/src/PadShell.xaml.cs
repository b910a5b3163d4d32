/*
 * Builds the app shell from its XAML, then maps route names to page types so navigation by name
 * can create those pages.
 */
namespace Welranex.Mobile;

public partial class PadShell : Shell
{
	public PadShell()
	{
		InitializeComponent();
		// Each route name must be registered before any navigation uses it.
		Routing.RegisterRoute("incall", typeof(Pages.InCallPage));
		Routing.RegisterRoute("incomingcall", typeof(Pages.IncomingCallPage));
		Routing.RegisterRoute("connecting", typeof(Pages.ConnectingPage));
		Routing.RegisterRoute("settings", typeof(Pages.SettingsPage));
		Routing.RegisterRoute("chatlist", typeof(Pages.ChatPage));
		Routing.RegisterRoute("audio-devices", typeof(Pages.AudioDevicesPage));
		Routing.RegisterRoute("incoming-calls", typeof(Pages.IncomingCallsPage));
	}
}
