using Welranex.Mobile.Services;

namespace Welranex.Tests.Server;

public class PbxFeedTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private readonly PbxApiClient _api = new();

    [Fact]
    public async Task Feeds_answer_with_the_seeded_system_and_refuse_an_unknown_token()
    {
        // Feed tokens come from a normal sign-in.
        var alice = (await server.EnrolAsync("alice", "alice-pass")).ApiToken!;
        Assert.Contains((await _api.GetDirectoryAsync(server.BaseUrl, alice)).Value!, e => e is { Extension: "203", DisplayName: "Carol Chen" });
        Assert.Contains((await _api.GetContactsAsync(server.BaseUrl, alice)).Value!, c => c.Number == "+15550100");
        Assert.Contains((await _api.GetBlfAsync(server.BaseUrl, alice)).Value!, b => b is { Number: "202", Kind: "extension" });
        Assert.Contains((await _api.GetMeetingsAsync(server.BaseUrl, alice)).Value!, m => m.DialInCode == "5300");
        Assert.Contains("700", (await _api.GetMeAsync(server.BaseUrl, alice)).Value!.CallerIds);
        // An unknown token is refused as Unauthorized.
        Assert.Equal(FeedStatus.Unauthorized, (await _api.GetDirectoryAsync(server.BaseUrl, "not-a-token")).Status);
    }

    [Fact]
    public async Task Writes_show_in_the_next_read()
    {
        var bob = (await server.EnrolAsync("bob", "bob-pass", "246810")).ApiToken!;
        var carol = (await server.EnrolAsync("carol", "carol-pass")).ApiToken!;

        // "Out of office" appears to others as dnd, with the note kept.
        Assert.True((await _api.SetPresenceAsync(server.BaseUrl, bob, "Out of office", "back at 3")).Ok);
        var seen = (await _api.GetDirectoryAsync(server.BaseUrl, carol)).Value!.Single(e => e.Extension == "202");
        Assert.Equal(("dnd", "back at 3"), (seen.Presence, seen.Note));

        // The fixture is shared, so only the change in count is checked, not an absolute number.
        var before = (await _api.GetMeetingsAsync(server.BaseUrl, bob)).Value!.Count;
        var room = (await _api.MeetNowAsync(server.BaseUrl, bob)).Value!;
        Assert.Contains((await _api.GetMeetingsAsync(server.BaseUrl, bob)).Value!, m => m.Id == room.Id);
        Assert.Equal(before + 1, (await _api.GetMeetingsAsync(server.BaseUrl, bob)).Value!.Count);

        // The seed gives Bob two queues.
        Assert.Equal(2, (await _api.GetQueueStateAsync(server.BaseUrl, bob)).Value!.Queues.Count);
        // The logout reply carries the new state, and the next read agrees.
        Assert.False((await _api.SetQueueLoggedInAsync(server.BaseUrl, bob, false)).Value!.LoggedIn);
        Assert.False((await _api.GetQueueStateAsync(server.BaseUrl, bob)).Value!.LoggedIn);
    }
}
