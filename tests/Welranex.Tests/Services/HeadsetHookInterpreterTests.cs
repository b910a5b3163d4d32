using Welranex.Mobile.Services;
using static Welranex.Mobile.Services.HeadsetCommand;

namespace Welranex.Tests.Services;

public class HeadsetHookInterpreterTests
{
    private readonly HeadsetHookInterpreter _h = new();

    /// <summary>
    /// Hook passes mute as low; Mute passes hook as low.
    /// </summary>
    private HeadsetCommand Hook(bool level, long at, bool incoming = false, bool active = true) =>
        _h.Interpret(level, false, at, incoming, active);

    private HeadsetCommand Mute(bool level, long at, bool active = true) =>
        _h.Interpret(false, level, at, false, active);

    /// <summary>
    /// A rise answers a ring, even during a call, and hangs up an active call; with neither it does
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData(true, false, Answer)]
    [InlineData(true, true, Answer)]
    [InlineData(false, true, HangUp)]
    [InlineData(false, false, None)]
    public void HookRiseDependsOnCallState(bool incoming, bool active, HeadsetCommand expected) =>
        Assert.Equal(expected, Hook(true, 0, incoming, active));

    /// <summary>
    /// The debounce is 250 ms: a second rise at 249 is dropped, one at 250 hangs up.
    /// </summary>
    [Theory]
    [InlineData(249, None)]
    [InlineData(250, HangUp)]
    public void HookRiseWithinDebounceIsDropped(long secondRiseAt, HeadsetCommand expected)
    {
        Hook(true, 0, incoming: true);
        Hook(false, 100);
        Assert.Equal(expected, Hook(true, secondRiseAt));
    }

    /// <summary>
    /// Releasing after holding from the answer for 1000 ms or more hangs up; 999 ms does nothing.
    /// </summary>
    [Theory]
    [InlineData(999, None)]
    [InlineData(1000, HangUp)]
    public void ReleasingAnsweringHookAfterLongHoldHangsUp(long releaseAt, HeadsetCommand expected)
    {
        Assert.Equal(Answer, Hook(true, 0, incoming: true));
        Assert.Equal(expected, Hook(false, releaseAt));
    }

    [Fact]
    public void ReleaseAfterHangUpPressDoesNothing()
    {
        Assert.Equal(HangUp, Hook(true, 0));
        Assert.Equal(None, Hook(false, 5000));
    }

    [Fact]
    public void OnCallEndedForgetsHookOwnership()
    {
        // After OnCallEnded the hook no longer owns an answer, so its release does nothing.
        Hook(true, 0, incoming: true);
        _h.OnCallEnded();
        Assert.Equal(None, Hook(false, 5000));
    }

    /// <summary>
    /// Mute toggles only during a call, with the same 250 ms debounce.
    /// </summary>
    [Theory]
    [InlineData(true, 249, None)]
    [InlineData(true, 250, ToggleMute)]
    [InlineData(false, 250, None)]
    public void MuteRiseTogglesDuringCallWithDebounce(bool active, long secondRiseAt, HeadsetCommand expected)
    {
        Mute(true, 0, active);
        Mute(false, 100, active);
        Assert.Equal(expected, Mute(true, secondRiseAt, active));
    }

    [Fact]
    public void HookWinsOverMuteButMuteStillRestartsDebounce()
    {
        // Hook wins when both rise together.
        Assert.Equal(HangUp, _h.Interpret(true, true, 0, false, true));
        _h.Interpret(true, false, 100, false, true);
        // The mute rise at 0 lost to the hook but still started the debounce, so this rise 200 ms
        // later is dropped.
        Assert.Equal(None, _h.Interpret(true, true, 200, false, true));
    }
}
