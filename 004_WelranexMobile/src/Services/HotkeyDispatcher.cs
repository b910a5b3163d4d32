namespace Welranex.Mobile.Services;

/// <summary>
/// Maps a confirmed global hotkey press onto a call action, shared by every platform's
/// binding. Binding and registration are per platform; what a press *does* is not. Every
/// action is a silent no-op when its precondition doesn't hold.
/// </summary>
public sealed class HotkeyDispatcher
{
    private readonly TunnelSession _session;

    public HotkeyDispatcher(TunnelSession session) => _session = session;

    /// <summary>
    /// Dialer action.
    /// </summary>
    public event Action? OpenDialerRequested;

    /// <summary>
    /// Transfer action. Raised only once the app is actually in an active call, after the
    /// in-call stage is shown (see <see cref="DispatchAsync"/>).
    /// </summary>
    public event Action? TransferPromptRequested;

    /// <summary>
    /// A call-control press (Mute or Hold/Resume) changed control state without reshaping
    /// what's on screen.
    /// </summary>
    public event Action? CallControlsChanged;

    public async Task DispatchAsync(HotkeyAction action)
    {
        try
        {
            // An action with no case here does nothing.
            switch (action)
            {
                case HotkeyAction.AnswerCall:
                    if (_session.HasIncomingCall)
                        await _session.AnswerAsync();
                    break;
                case HotkeyAction.HangUp:
                    if (_session.HasActiveCall)
                        await _session.HangupAsync();
                    break;
                case HotkeyAction.OpenDialer:
                    // No call guard, unlike Transfer: the dialer is its own surface,
                    // callable regardless of call state.
                    OpenDialerRequested?.Invoke();
                    break;
                case HotkeyAction.Mute:
                    // Immediate (no prompt).
                    if (_session.HasActiveCall)
                    {
                        _session.ToggleMute();
                        // Raised only after the toggle, and only when a call was active.
                        CallControlsChanged?.Invoke();
                    }
                    break;
                case HotkeyAction.HoldResume:
                    // Immediate (no prompt).
                    if (_session.HasActiveCall)
                    {
                        // Raised after the await returns. If the toggle throws, the event is
                        // skipped and the catch below swallows the error.
                        await _session.ToggleHoldAsync();
                        CallControlsChanged?.Invoke();
                    }
                    break;
                case HotkeyAction.BlindTransfer:
                    // Must be INSIDE a call — mid-ring there's no call to transfer.
                    if (_session.HasActiveCall)
                    {
                        // Navigation finishes before the prompt is raised, so the prompt opens
                        // over the in-call stage. If navigation fails, no prompt is raised.
                        await EnsureInCallStageAsync();
                        TransferPromptRequested?.Invoke();
                    }
                    break;
                case HotkeyAction.CopyNumber:
                    // Remote party if a call is live, caller ID if just ringing.
                    var number = _session.RemotePartyNumber ?? _session.PendingIncomingCall?.Number;
                    if (!string.IsNullOrEmpty(number))
                        await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(number);
                    break;
                case HotkeyAction.ToVoicemail:
                    if (_session.HasIncomingCall)
                        await _session.SendToVoicemailAsync();
                    break;
                case HotkeyAction.AnswerOrHangUp:
                    // The ring is checked first, so with a call up and another ringing, the press
                    // answers instead of hanging up.
                    if (_session.HasIncomingCall)
                        await _session.AnswerAsync();
                    else if (_session.HasActiveCall)
                        await _session.HangupAsync();
                    break;
            }
        }
        catch (Exception)
        {
            // A hotkey press is its own fire-and-forget entry point — never let a
            // throw from anything it reaches take the whole app down.
        }
    }

    /// <summary>
    /// Pushes the in-call stage over whatever the UI currently shows. Already on the stage,
    /// or with no Shell at all — nothing to push.
    /// </summary>
    private async Task EnsureInCallStageAsync()
    {
        var shell = Microsoft.Maui.Controls.Shell.Current;
        // This is a case-insensitive substring match on the whole location, so any route
        // containing "incall" counts as already there.
        if (shell is null || shell.CurrentState.Location.OriginalString.Contains("incall", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var number = _session.RemotePartyNumber;
        // The number is escaped so characters such as '+' or '&' survive in the query. With no
        // number, the bare route is used.
        await shell.GoToAsync(
            number is { Length: > 0 } ? $"incall?number={Uri.EscapeDataString(number)}" : "incall");
    }
}
