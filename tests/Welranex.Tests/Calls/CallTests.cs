/*
 * End-to-end checks of the softphone session against the in-process server. They cover
 * registration with good and bad SIP passwords, a full call with audio, hold, DTMF and hangup,
 * call history and recordings fetched through PbxApiClient, and call-state events pushed over the
 * live hub connection. Each test connects its own Phone objects, disposes them through await
 * using, and subscribes to the event it waits for before triggering it.
 */
using Welranex.Mobile.Services;
using Welranex.Tests.Server;

namespace Welranex.Tests.Calls;

public class CallTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private readonly PbxApiClient _api = new();

    [Fact]
    public async Task A_phone_registers_and_a_wrong_sip_password_is_refused()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        Assert.True(alice.Session.IsConnected && alice.Session.IsRegistered);

        // The enrolment record is copied with a bad SIP password, so the server refuses the
        // registration.
        await using var carol = new Phone(await server.EnrolAsync("carol", "carol-pass") with { SipPassword = "wrong" });
        // Subscribing before connecting ensures the status is not missed. The prefix does not
        // match the "Registered" status of a good login.
        var refused = carol.Status("Registration failed");
        await carol.Session.ConnectAsync(carol.Config);
        Assert.Equal("Registration failed: 403 Forbidden", await refused);
        Assert.False(carol.Session.IsRegistered);
    }

    [Fact]
    public async Task A_call_rings_carries_audio_both_ways_holds_and_resumes_sends_dtmf_and_hangs_up()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        var ringing = bob.Incoming();
        var dialling = alice.Next(CallState.Ringing);
        var dial = alice.Session.CallAsync("202");
        await dialling;
        Assert.Equal(("201", "Alice Archer"), ((await ringing).Number, (await ringing).DisplayName));
        await bob.Session.AnswerAsync();
        await dial.WaitAsync(Phone.Wait);
        // Each side must play ten received frames, which proves audio flows in both directions.
        await Task.WhenAll(alice.Hear(), bob.Hear());

        // The hold re-offer reaches bob as a new Answered state. Awaiting it makes the IsOnHold
        // check run only after the change has arrived.
        var bobHeld = bob.Next(CallState.Answered);
        // ToggleHoldAsync returns the new hold state: true on the first call, false on the second.
        Assert.True(await alice.Session.ToggleHoldAsync());
        await bobHeld;
        Assert.True(bob.Session.IsOnHold);
        var bobResumed = bob.Next(CallState.Answered);
        Assert.False(await alice.Session.ToggleHoldAsync());
        await bobResumed;
        Assert.False(bob.Session.IsOnHold);

        // Asynchronous continuations keep the test's code off the thread that raises the server's
        // event.
        var key = new TaskCompletionSource<(string, char)>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.App.Calls.DtmfReceived += (ext, k) => key.TrySetResult((ext, k));
        await alice.Session.SendDtmfAsync('5');
        // The server reports the key together with the sender's extension, 201.
        Assert.Equal(("201", '5'), await key.Task.WaitAsync(Phone.Wait));

        var bobEnded = bob.Next(CallState.Ended);
        await alice.Session.HangupAsync();
        await bobEnded;
        Assert.False(alice.Session.HasActiveCall || bob.Session.HasActiveCall);
    }

    [Fact]
    public async Task A_finished_call_is_in_both_histories()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var carol = await Phone.ConnectAsync(server, "carol", "carol-pass");
        await alice.CallAsync(carol, "203");
        await carol.Session.HangupAsync();

        var mine = (await _api.GetHistoryAsync(server.BaseUrl, alice.Token)).Value!;
        var theirs = (await _api.GetHistoryAsync(server.BaseUrl, carol.Token)).Value!;
        Assert.Contains(mine, h => h is { Direction: "out", Number: "203", DisplayName: "Carol Chen" });
        Assert.Contains(theirs, h => h is { Direction: "in", Number: "201", DisplayName: "Alice Archer" });
    }

    [Fact]
    public async Task A_recorded_call_is_listed_under_recordings()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        await alice.CallAsync(bob, "202");
        Assert.True((await _api.SetCallRecordingAsync(server.BaseUrl, bob.Token, true)).Value!.Recording);
        await bob.Hear(25);
        await alice.Session.HangupAsync();

        var recording = Assert.Single((await _api.GetRecordingsAsync(server.BaseUrl, bob.Token)).Value!.Items);
        Assert.Equal(("in", "201"), (recording.Direction, recording.Number));
        var wav = (await _api.GetRecordingAudioAsync(server.BaseUrl, bob.Token, recording.Id)).Value!.Bytes;
        // The check needs at least 6400 bytes: 8000 samples/s × 2 bytes × 2/5 is 0.4 s of 16-bit
        // mono audio.
        Assert.True(WavAudio.TryGetPcm16Mono8k(wav, out var pcm, out _) && pcm.Length >= 8000 * 2 * 2 / 5);
    }

    [Fact]
    public async Task Call_states_reach_the_hub()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        await using var live = new ChatLiveConnection();
        Assert.True(await live.ConnectAsync(server.BaseUrl, alice.Token));
        var states = new List<string>();
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        live.CallStateChanged += e =>
        {
            // Only events for bob's extension 202 are kept. The lock guards the list against
            // events raised on other threads.
            if (e.Extension != "202") return;
            lock (states) states.Add(e.State);
            if (e.State == "idle") idle.TrySetResult();
        };

        await alice.CallAsync(bob, "202");
        await alice.Session.ToggleHoldAsync();
        await alice.Session.ToggleHoldAsync();
        await alice.Session.HangupAsync();
        await idle.Task.WaitAsync(Phone.Wait);
        // The hub must report ringing, answer, hold, resume and hangup in exactly this order.
        Assert.Equal(["ringing", "oncall", "held", "oncall", "idle"], states);
    }
}
