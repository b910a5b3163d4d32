namespace Welranex.Mobile.Services;

/// <summary>
/// Keeps an in-progress call alive while the app is backgrounded.
/// </summary>
public interface ICallKeepAlive
{
    /// <summary>Call once at app startup, before any call.</summary>
    void Initialize();
}
