namespace Welranex.Mobile.Services;

/// <summary>
/// The actions a hot key can drive.
/// </summary>
public enum HotkeyAction
{
    AnswerCall,
    HangUp,
    OpenDialer,
    Mute,
    HoldResume,
    BlindTransfer,
    CopyNumber,
    ToVoicemail,
    AnswerOrHangUp
}

/// <summary>
/// Bit values, so modifiers combine with OR. For example, Control | Shift is 6. None is 0 and sets
/// no bit.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8
}

/// <summary>
/// OS-wide hot keys — answer / hang up / open the dialer from anywhere on the
/// machine, including when another application has focus.
/// </summary>
public interface IGlobalHotkeys
{
    /// <summary>
    /// Hot keys are OS-wide, so platforms without that facility report false.
    /// </summary>
    bool IsSupported { get; }

    void Initialize();

    event Action? RegistrationsChanged;

    /// <summary>
    /// True when another application has already claimed this action's key combination.
    /// </summary>
    bool IsInUseByOtherApp(HotkeyAction action);

    /// <summary>
    /// Turned on while the user captures a new key combination.
    /// </summary>
    void SetRecording(bool recording);
}
