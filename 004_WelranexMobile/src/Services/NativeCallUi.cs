namespace Welranex.Mobile.Services;

/// <summary>
/// OS-native incoming-call surfaces, where the platform has them. Reporting is best-effort:
/// when the OS can't take the call the implementation declines, and the caller falls back to
/// its own in-app surfaces.
/// </summary>
public interface INativeCallUi
{
    /// <summary>
    /// True only when the OS is now drawing its own answer/decline surface. False means the
    /// in-app surfaces own the call.
    /// </summary>
    bool TryReportIncoming(IncomingCallInfo info);

    void ReportEnded();

    /// <summary>
    /// The in-app surfaces answered the call themselves, with no OS report in between.
    /// </summary>
    public void ReportAnswered() { }

    /// <summary>
    /// Desktop's global answer hotkey pressed while the OS notification still owns this ring:
    /// forward the press into it, as if its Answer button had been clicked. False when the OS
    /// can't accept the request; the caller answers in-app instead in that case.
    /// </summary>
    public bool AnswerRinging() => false;

    /// <summary>
    /// Mirror of <see cref="AnswerRinging"/> for the decline hotkey; same routing and
    /// same fallback contract.
    /// </summary>
    public bool DeclineRinging() => false;
}

/// <summary>
/// Desktop (and anywhere else with no native call surface): not handled here.
/// </summary>
public sealed class NativeCallUiUnavailable : INativeCallUi
{
    /// <summary>
    /// Always false, so every ring stays with the in-app surfaces. ReportAnswered, AnswerRinging
    /// and DeclineRinging keep the interface defaults (no-op, false), so answer and decline hotkeys
    /// are handled in-app.
    /// </summary>
    public bool TryReportIncoming(IncomingCallInfo info) => false;
    public void ReportEnded() { }
}
