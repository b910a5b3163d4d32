/*
 * Checks that HotkeyDispatcher chooses its action from the call state of the session it wraps.
 * With no call, Mute and HangUp change nothing. While the call rings, AnswerOrHangUp answers it;
 * during the call, AnswerOrHangUp hangs up, and Mute and HoldResume act on the call.
 * CallControlsChanged is counted to see how often the dispatcher signalled a change.
 */
using Welranex.Mobile.Services;
using Welranex.Tests.Server;

namespace Welranex.Tests.Calls;

public class HotkeyTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Hotkeys_act_on_the_call_by_its_state()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var carol = await Phone.ConnectAsync(server, "carol", "carol-pass");
        var keys = new HotkeyDispatcher(carol.Session);
        int controls = 0;
        keys.CallControlsChanged += () => controls++;

        await keys.DispatchAsync(HotkeyAction.Mute);
        await keys.DispatchAsync(HotkeyAction.HangUp);
        Assert.Equal((0, false), (controls, carol.Session.IsMuted));

        var ringing = carol.Incoming();
        var answered = alice.Next(CallState.Answered);
        _ = alice.Session.CallAsync("203");
        await ringing;
        await keys.DispatchAsync(HotkeyAction.AnswerOrHangUp);
        await answered;

        await keys.DispatchAsync(HotkeyAction.Mute);
        Assert.True(carol.Session.IsMuted);
        await keys.DispatchAsync(HotkeyAction.HoldResume);
        // The counter stands at 2 after the answer, mute and hold dispatches.
        Assert.Equal((2, true), (controls, carol.Session.IsOnHold));

        var ended = alice.Next(CallState.Ended);
        await keys.DispatchAsync(HotkeyAction.AnswerOrHangUp);
        await ended;
        Assert.False(carol.Session.HasActiveCall);
    }
}
