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
            // Only the two call routes are registered here, so routes such as settings or
            // connecting can't be navigated to under this shell.
            Routing.RegisterRoute("incall", typeof(InCallPage));
            Routing.RegisterRoute("incomingcall", typeof(IncomingCallPage));
        }
    }
}
