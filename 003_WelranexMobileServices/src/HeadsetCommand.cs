/*
 * Enumerates headset commands: none, answer, hang up, or toggle mute.
 */
namespace Welranex.Mobile.Services;

public enum HeadsetCommand
{
    None,
    Answer,
    HangUp,
    ToggleMute
}
