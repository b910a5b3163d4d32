// Part of the stand-in phone system server (stubs/PbxServer): the /hubs/chat SignalR hub, signed in
// by the device's API token (bearer header, or ?access_token= on websockets).
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace PbxServer;

[Authorize]
public sealed class ChatHub(PbxState state) : Hub
{
    /// <summary>The caller's extension (the hub user id).</summary>
    private string Ext => Context.UserIdentifier ?? throw new HubException("Not signed in.");

    public override async Task OnConnectedAsync()
    {
        foreach (var id in state.ConversationIdsOf(Ext))
            await Groups.AddToGroupAsync(Context.ConnectionId, PbxState.Group(id));
        if (state.AddConnection(Ext, Context.ConnectionId))
            await Clients.All.SendAsync("PresenceChanged", Ext, true);
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (state.RemoveConnection(Ext, Context.ConnectionId))
            await Clients.All.SendAsync("PresenceChanged", Ext, false);
    }

    public Task SendMessage(long conversationId, string body, int? attachmentId)
        => Guard(() => state.PostChatMessageAsync(state.Me(Context.User!), conversationId, body, attachmentId));

    public Task MarkRead(long conversationId)
        => Guard(() => state.MarkChatReadAsync(state.Me(Context.User!), conversationId));

    public Task JoinConversation(long conversationId)
        => Guard(() =>
        {
            state.RequireMember(state.Me(Context.User!), conversationId);
            return Groups.AddToGroupAsync(Context.ConnectionId, PbxState.Group(conversationId));
        });

    private static async Task Guard(Func<Task> action)
    {
        try { await action(); }
        catch (ApiError e) { throw new HubException(e.Message); }
    }
}
