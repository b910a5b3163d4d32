namespace Welranex.Mobile.Services;

/// <summary>
/// No speaker/earpiece routing concept on Windows — media is routed by the OS.
/// </summary>
public sealed class NoopAudioRoute : IAudioRoute
{
    public bool IsSupported => false;
    /// <summary>
    /// Writes are discarded, and reads always give false.
    /// </summary>
    public bool SpeakerOn { get => false; set { } }
    /// <summary>
    /// Handlers are not stored, so Changed never fires.
    /// </summary>
    public event Action? Changed { add { } remove { } }
    public void BeginCall() { }
    public void EndCall() { }
}
