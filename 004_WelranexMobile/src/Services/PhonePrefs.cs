namespace Welranex.Mobile.Services;

/// <summary>User preferences that are local to the phone apps.</summary>
public static class PhonePrefs
{
    /// <summary>Allow calls over mobile data.</summary>
    public static bool UseMobileData
    {
        // Every preference defaults to true until the user sets it; the keys are stored values, so
        // renaming one loses the saved choice.
        get => Preferences.Default.Get("welranex.phone.mobileData", true);
        set => Preferences.Default.Set("welranex.phone.mobileData", value);
    }

    /// <summary>Alert when a new voicemail transcript arrives in the background.</summary>
    public static bool VoicemailTranscriptNotifications
    {
        get => Preferences.Default.Get("welranex.phone.vmTranscriptNotifications", true);
        set => Preferences.Default.Set("welranex.phone.vmTranscriptNotifications", value);
    }

    /// <summary>
    /// Vibrate on incoming calls.
    /// </summary>
    public static bool Vibrate
    {
        get => Preferences.Default.Get("welranex.phone.vibrate", true);
        set => Preferences.Default.Set("welranex.phone.vibrate", value);
    }

    /// <summary>Show the network route on the call screen.</summary>
    public static bool ShowRouteOnCallScreen
    {
        get => Preferences.Default.Get("welranex.phone.showRouteOnCallScreen", true);
        set => Preferences.Default.Set("welranex.phone.showRouteOnCallScreen", value);
    }
}
