using Welranex.Mobile.Pages;

// Desktop shell: no tab bar and no flyout, a single desktop host page.
// The call screens are reached through the routes registered here.

using Microsoft.Maui.Controls;

namespace Welranex.Mobile
{
    public partial class DesktopShell : Shell
    {
        public DesktopShell()
        {
            InitializeComponent();
            // Only the call stages are registered here: sections switch inside the host page,
            // so routes such as settings can't be navigated to under this shell. Answering goes
            // through "connecting" before "incall".
            Routing.RegisterRoute("incall", typeof(InCallPage));
            Routing.RegisterRoute("incomingcall", typeof(IncomingCallPage));
            Routing.RegisterRoute("connecting", typeof(ConnectingPage));
        }
    }
}
