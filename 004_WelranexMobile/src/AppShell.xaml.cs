using Welranex.Mobile.Pages;
using Welranex.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile
{
    // Mobile tab bar: Dialer / Contacts / History / Voicemail.
    //
    // Colours bind to the shared design tokens so every themed page
    // inherits the same chrome.
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Stays null until the service resolves, which lets HookBadges run again on a later Loaded
        /// event.
        /// </summary>
        private TabBadges? _badges;

        public AppShell()
        {
            InitializeComponent();
            // The call screens are not tabs (no ShellContent); they are
            // reached through these routes.
            Routing.RegisterRoute("incall", typeof(InCallPage));
            Routing.RegisterRoute("incomingcall", typeof(IncomingCallPage));
            Routing.RegisterRoute("connecting", typeof(ConnectingPage));
            Routing.RegisterRoute("settings", typeof(SettingsPage));
            Routing.RegisterRoute("chatlist", typeof(ChatPage));
            Routing.RegisterRoute("audio-devices", typeof(AudioDevicesPage));
            Routing.RegisterRoute("incoming-calls", typeof(IncomingCallsPage));
            // Tab badges refresh once the shell is loaded and on every
            // TabBadges.Changed.
            Loaded += (_, _) => HookBadges();
        }

        // Resolves the badge service once; retried on the next load while
        // the service provider is not yet available.
        private void HookBadges()
        {
            // Loaded can fire more than once; this guard keeps the Changed handler from being
            // subscribed twice.
            if (_badges != null)
                return;

            _badges = IPlatformApplication.Current?.Services.GetService(typeof(TabBadges)) as TabBadges;
            if (_badges == null)
                return;

            // Changed may be raised off the UI thread, so badge updates are marshalled to the main
            // thread.
            _badges.Changed += () => MainThread.BeginInvokeOnMainThread(ApplyTabBadges);
            // Not awaited: the badges are applied immediately with current counts, then again when
            // the refresh raises Changed.
            _badges.RefreshAsync();
            ApplyTabBadges();
        }

        private void ApplyTabBadges()
        {
        }
    }

}
