namespace Welranex.Mobile.Services;

/// <summary>
/// Keeps the app reachable while a call is up, on platforms where letting it be suspended
/// would drop media or a login tunnel.
/// </summary>
public interface ICallKeepAlive
{
    /// <summary>Call once at app startup, before any call.</summary>
    void Initialize();
}

/// <summary>Desktop (and anywhere the suspension concern doesn't exist): nothing to keep alive.</summary>
public sealed class CallKeepAliveUnavailable : ICallKeepAlive
{
    /// <summary>
    /// Does nothing, so it can be called any number of times.
    /// </summary>
    public void Initialize() { }
}
