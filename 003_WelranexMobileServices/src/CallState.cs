namespace Welranex.Mobile.Services;

public enum CallState
{
    Idle,
    /// <summary>
    /// Ringing is used only for outbound calls; inbound ringing is Incoming.
    /// </summary>
    Ringing,   // we dialled out
    Incoming,  // inbound, awaiting accept
    Answered,  // connected
    Ended
}
