namespace Welranex.Mobile.Services;

/// <summary>
/// The consult leg's own progress, reported independently of the main call.
/// </summary>
public enum ConsultState
{
    None,
    /// <summary>
    /// These states move independently of CallState on the main leg.
    /// </summary>
    Ringing,
    Answered,
    Failed
}
