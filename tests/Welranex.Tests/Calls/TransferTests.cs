/*
 * Tests call transfer and related flows on the session against the in-process server. They cover a
 * blind transfer, a consult call followed by a completed attended transfer, merging the consult
 * into a conference through the server API, and a declined call going to voicemail. In each test
 * alice calls bob on 202. ConsultCarolAsync is the shared step in which bob calls carol on 203
 * while alice waits.
 */
using Welranex.Mobile.Services;
using Welranex.Tests.Server;

namespace Welranex.Tests.Calls;

public class TransferTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A_blind_transfer_connects_the_caller_to_the_target()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        await using var carol = await Phone.ConnectAsync(server, "carol", "carol-pass");
        await alice.CallAsync(bob, "202");

        var ringing = carol.Incoming();
        var transfer = bob.Session.BlindTransferAsync("203");
        // The blind transfer rings carol with alice's number 201 as the caller.
        Assert.Equal("201", (await ringing).Number);
        await carol.Session.AnswerAsync();
        // The transfer task reports success once carol has answered. Bob then has no call left,
        // and alice and carol must hear each other.
        Assert.True(await transfer.WaitAsync(Phone.Wait));
        Assert.False(bob.Session.HasActiveCall);
        await Task.WhenAll(alice.Hear(20), carol.Hear(20));
    }

    /// <summary>Bob, in a call from Alice, consults Carol (203), who answers.</summary>
    private static async Task ConsultCarolAsync(Phone bob, Phone carol)
    {
        var ringing = carol.Incoming();
        var consult = bob.Session.StartConsultAsync("203");
        // The consult call comes from bob himself, so carol sees 202.
        Assert.Equal("202", (await ringing).Number);
        await carol.Session.AnswerAsync();
        Assert.True(await consult.WaitAsync(Phone.Wait));
    }

    [Fact]
    public async Task A_consult_call_then_completed_transfer_joins_the_held_caller_and_the_target()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        await using var carol = await Phone.ConnectAsync(server, "carol", "carol-pass");
        await alice.CallAsync(bob, "202");

        await ConsultCarolAsync(bob, carol);
        // Starting the consult has put alice's call on hold.
        Assert.True(alice.Session.IsOnHold);

        Assert.True(await bob.Session.CompleteAttendedTransferAsync());
        // Completing the transfer takes alice off hold and leaves bob with no call.
        Assert.False(alice.Session.IsOnHold || bob.Session.HasActiveCall);
        await Task.WhenAll(alice.Hear(20), carol.Hear(20));
    }

    [Fact]
    public async Task Merging_a_consult_call_makes_a_live_conference_of_the_main_leg()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        await using var carol = await Phone.ConnectAsync(server, "carol", "carol-pass");
        await alice.CallAsync(bob, "202");
        await ConsultCarolAsync(bob, carol);

        // What the in-call screen reads when the session reports the consult closed.
        var closed = new TaskCompletionSource<(string?, bool)>();
        bob.Session.ConsultStateChanged += (_, _) => closed.TrySetResult((bob.Session.RemotePartyName, bob.Session.IsOnHold));
        // ExpectMerge is set before the server merges, because the consult can close as soon as
        // MergeCallsAsync runs.
        bob.Session.ExpectMerge();
        Assert.True((await new PbxApiClient().MergeCallsAsync(server.BaseUrl, bob.Token)).Value!.Merged);
        // After the merge, bob's call shows as Conference and is not held, and all three parties
        // must then hear audio.
        Assert.Equal(("Conference", false), await closed.Task.WaitAsync(Phone.Wait));
        Assert.False(alice.Session.IsOnHold);
        await Task.WhenAll(alice.Hear(20), carol.Hear(20), bob.Hear(20));
    }

    [Fact]
    public async Task A_declined_call_leaves_a_voicemail_that_lists_and_plays()
    {
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        await using var bob = await Phone.ConnectAsync(server, "bob", "bob-pass", "246810");
        var ringing = bob.Incoming();
        var dial = alice.Session.CallAsync("202");
        await ringing;
        // Declining sends alice to voicemail: her dial completes and CallAnsweredAt is set even
        // though bob never answered.
        await bob.Session.DeclineAsync();
        await dial.WaitAsync(Phone.Wait);
        Assert.NotNull(alice.Session.CallAnsweredAt);
        await alice.Hear(15); // the beep
        await alice.Session.HangupAsync();

        var api = new PbxApiClient();
        var vm = Assert.Single((await api.GetVoicemailsAsync(server.BaseUrl, bob.Token)).Value!);
        Assert.Equal(("201", "Alice Archer"), (vm.From, vm.FromName));
        var wav = (await api.GetVoicemailAudioAsync(server.BaseUrl, bob.Token, vm.Id)).Value!.Bytes;
        Assert.True(WavAudio.TryGetPcm16Mono8k(wav, out var pcm, out _));
        // A peak above 1000 shows the message is not silence; the test tone peaks at 8000.
        Assert.True(CallAudioFormat.ToSamples(pcm).Max(s => Math.Abs((int)s)) > 1000, "the caller's tone is in the message");
    }
}
