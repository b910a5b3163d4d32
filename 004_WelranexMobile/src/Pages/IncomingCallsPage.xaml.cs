/*
 * Settings page that keeps two switches in step with stored phone preferences and shows a note
 * about the system call screen that depends on the platform.
 */
using Welranex.Mobile.Controls;
using Welranex.Mobile.Services;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Pages;

public partial class IncomingCallsPage : ContentPage
{
    private bool _initializing = true;

    public IncomingCallsPage()
    {
        InitializeComponent();
        // Switches are loaded from PhonePrefs before the handlers are attached, so the initial
        // values are not written back.
        VibrateSwitch.IsToggled = PhonePrefs.Vibrate;
        RouteSwitch.IsToggled = PhonePrefs.ShowRouteOnCallScreen;
        // Each later toggle writes its new value straight into PhonePrefs.
        VibrateSwitch.Toggled += (_, e) => { if (!_initializing) PhonePrefs.Vibrate = e.Value; };
        RouteSwitch.Toggled += (_, e) => { if (!_initializing) PhonePrefs.ShowRouteOnCallScreen = e.Value; };
        _initializing = false;
        // Every platform other than iOS gets the Android wording.
        SystemNote.Text = DeviceInfo.Platform == DevicePlatform.iOS
            ? "Welranex uses the system call screen, so its ringtone and appearance follow your iPhone's Focus and Do Not Disturb settings."
            : "Welranex uses the system call screen. Its full-screen behaviour follows Android's notification settings for this app.";
    }
}
