namespace Welranex.Mobile.Services;

/// <summary>Turns level changes of a headset's hook (answer/end) and mute buttons into
/// call commands, with debounce. Rising hook answers an incoming call or hangs up an
/// active one; rising mute toggles mute during a call. Pure: time comes in as
/// <c>nowMs</c>, no I/O.</summary>
public sealed class HeadsetHookInterpreter
{
    private const long MinTapMs = 250;          // rises within this of the last = switch bounce, dropped
    private const long ClickerDropHoldMs = 1000; // hook held at least this long: its release hangs up
    /// <summary>
    /// Starts far in the past so the first press passes the debounce. Half of MinValue keeps nowMs
    /// minus it from overflowing.
    /// </summary>
    private long _lastHookRiseMs = long.MinValue / 2;
    private long _lastMuteRiseMs = long.MinValue / 2;
    private bool _hook, _mute;
    private long _offHookSinceMs;
    private bool _hookOwnsCall;                  // rising hook answered the current call

    public HeadsetCommand Interpret(
        bool hookActive, bool muteActive, long nowMs, bool hasIncomingCall, bool hasActiveCall)
    {
        var cmd = HeadsetCommand.None;

        if (hookActive != _hook)
        {
            _hook = hookActive;
            if (hookActive)
            {
                // A bounced rise still updates the hook level above, so the following release is
                // processed.
                if (nowMs - _lastHookRiseMs >= MinTapMs)
                {
                    _lastHookRiseMs = nowMs;
                    _offHookSinceMs = nowMs;
                    if (hasIncomingCall)
                    {
                        _hookOwnsCall = true;
                        cmd = HeadsetCommand.Answer;
                    }
                    else if (hasActiveCall)
                    {
                        // This press already hung up, so its release must not hang up again.
                        _hookOwnsCall = false;
                        cmd = HeadsetCommand.HangUp;
                    }
                }
            }
            else
            {
                // Releasing the button that answered this call after holding it long
                // enough ends the call.
                if (hasActiveCall && _hookOwnsCall && nowMs - _offHookSinceMs >= ClickerDropHoldMs)
                    cmd = HeadsetCommand.HangUp;
                _hookOwnsCall = false;
            }
        }

        if (muteActive != _mute)
        {
            _mute = muteActive;
            if (muteActive && nowMs - _lastMuteRiseMs >= MinTapMs)
            {
                _lastMuteRiseMs = nowMs;
                // A hook command in the same call wins. The mute press still restarts its debounce
                // clock.
                if (hasActiveCall && cmd == HeadsetCommand.None)
                    cmd = HeadsetCommand.ToggleMute;
            }
        }

        return cmd;
    }

    /// <summary>Forgets that the hook answered the current call; button levels and
    /// debounce clocks survive.</summary>
    public void OnCallEnded() => _hookOwnsCall = false;
}
