namespace Welranex.Mobile.Services;

/// <summary>
/// Media-key handling for in-call controls: answer / hang up / mute / hold from
/// the OS.
/// </summary>
public interface IHeadsetControls
{
    bool IsSupported { get; }

    void Initialize();

    /// <summary>
    /// Text for the settings UI. It is refreshed whenever StatusChanged fires.
    /// </summary>
    string StatusText { get; }

    event Action? StatusChanged;
}
