namespace Welranex.Mobile.Services;

/// <summary>The app's tunnel, SIP registration and calls.</summary>
public sealed class TunnelSession
{
    /// <summary>Diagnostics sink for the session and its media. Null = silent.</summary>
    public static Action<string>? Trace { get; set; }
}
