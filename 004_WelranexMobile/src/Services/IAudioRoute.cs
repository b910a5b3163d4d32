namespace Welranex.Mobile.Services;

/// <summary>
/// Owns the in-call audio route — forcing speakerphone etc. — so the call
/// screen never touches platform APIs directly.
/// </summary>
public interface IAudioRoute
{
    /// <summary>
    /// When false, callers should hide the speaker toggle, because setting it has no platform
    /// effect to rely on.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>True while the call is routed to the speaker rather than the
    /// receiver/earpiece.</summary>
    bool SpeakerOn { get; set; }

    /// <summary>A call just came up — take the current route as the starting
    /// state and start observing changes.</summary>
    void BeginCall();

    /// <summary>Drop the route back to the platform default.</summary>
    void EndCall();

    /// <summary>Raised when the route changes from anywhere other than our own
    /// toggle (e.g. a Bluetooth headset connects mid-call), so the UI can follow.</summary>
    event Action? Changed;
}
