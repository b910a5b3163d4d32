using Welranex.Mobile.Services;

namespace Welranex.Tests.Server;

public class ChatServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task A_message_sent_on_the_hub_reaches_the_peer_and_the_history()
    {
        var alice = (await server.EnrolAsync("alice", "alice-pass")).ApiToken!;
        var carol = (await server.EnrolAsync("carol", "carol-pass")).ApiToken!;
        var api = new ChatApiClient();
        // Alice opens the direct conversation with Carol (203).
        var dm = (await api.EnsureDmAsync(server.BaseUrl, alice, "203")).Value!.ConversationId;

        await using var aliceLive = new ChatLiveConnection();
        await using var carolLive = new ChatLiveConnection();
        Assert.True(await aliceLive.ConnectAsync(server.BaseUrl, alice));
        Assert.True(await carolLive.ConnectAsync(server.BaseUrl, carol));
        // Subscribe before joining and sending, so the post cannot arrive unobserved.
        var arrived = new TaskCompletionSource<ChatLiveMessage>();
        carolLive.MessagePosted += m => arrived.TrySetResult(m);
        // Carol joins before Alice sends, so the post reaches her live.
        await carolLive.JoinConversationAsync(dm);

        await aliceLive.SendMessageAsync(dm, "lunch?");
        var message = await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The sender shows as Alice's extension 201.
        Assert.Equal((dm, "201", "lunch?"), (message.ConversationId, message.FromExtension, message.Body));

        var history = (await api.GetMessagesAsync(server.BaseUrl, carol, dm)).Value!;
        Assert.Contains(history, m => m.Body == "lunch?" && m.FromExtension == "201");
        // Carol has not read the message, so her list shows the conversation as unread.
        Assert.Contains((await api.GetConversationsAsync(server.BaseUrl, carol)).Value!, c => c.Id == dm && c.UnreadCount > 0);
    }
}
