// Part of the stand-in phone system server (stubs/PbxServer): the chat and SMS REST surface under
// /api/app/chat/ that ChatApiClient calls, plus attachment upload, the live-call baseline and the
// carrier's inbound SMS route.
using Welranex.Mobile.Services;

namespace PbxServer;

public sealed record ChatAttachmentUploaded(int Id, string Name, long Size);

public static class ChatEndpoints
{
    public static void MapChat(this RouteGroupBuilder api)
    {
        var chat = api.MapGroup("/chat");
        chat.MapGet("/status", () => new ChatStatusResult { ChatEnabled = true });
        chat.MapGet("/conversations", (HttpContext c, PbxState s) => s.ConversationsFor(s.Me(c)));
        chat.MapGet("/conversations/{id:long}/messages", (long id, int? take, int? skip, HttpContext c, PbxState s)
            => s.MessagesFor(s.Me(c), id, take ?? 100, skip ?? 0));
        chat.MapPost("/conversations/{id:long}/messages", (long id, ChatPostRequest req, HttpContext c, PbxState s)
            => s.PostChatMessageAsync(s.Me(c), id, req.Body, req.AttachmentId));
        chat.MapPost("/conversations/{id:long}/read", async (long id, HttpContext c, PbxState s) =>
        {
            await s.MarkChatReadAsync(s.Me(c), id);
            return Results.NoContent();
        });
        chat.MapPost("/dm", async (ChatDmRequest req, HttpContext c, PbxState s)
            => new ChatDmResult { ConversationId = await s.EnsureDmAsync(s.Me(c), req.Extension) });
        chat.MapGet("/channels", (HttpContext c, PbxState s) => s.JoinableChannels(s.Me(c)));
        chat.MapPost("/channels/{id:long}/join", async (long id, HttpContext c, PbxState s) =>
        {
            await s.JoinChannelAsync(s.Me(c), id);
            return Results.NoContent();
        });

        // Raw body upload: POST /api/app/chat/attachments?name=photo.jpg with the file's Content-Type.
        chat.MapPost("/attachments", async (string? name, HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            using var buffer = new MemoryStream();
            await c.Request.Body.CopyToAsync(buffer);
            if (buffer.Length == 0) throw new ApiError(400, "Empty attachment.");
            if (buffer.Length > 10 << 20) throw new ApiError(413, "Attachment too large.");
            var a = s.AddAttachment(me, name ?? "", c.Request.ContentType, buffer.ToArray());
            return new ChatAttachmentUploaded(a.Id, a.Name, a.Bytes.LongLength);
        });
        chat.MapGet("/attachments/{id:int}", (int id, HttpContext c, PbxState s) =>
        {
            var a = s.GetAttachment(s.Me(c), id);
            return Results.File(a.Bytes, a.ContentType, a.Name);
        });

        chat.MapGet("/presence/calls", (PbxState s) => s.LiveCallBaseline());

        chat.MapGet("/sms/available", (HttpContext c, PbxState s) => new SmsAvailableResult { Available = s.Seed.SmsEnabled });
        chat.MapGet("/sms/conversations", (HttpContext c, PbxState s) => s.SmsConversationsFor(s.Me(c)));
        chat.MapGet("/sms/conversations/{id:long}/messages", (long id, int? take, int? skip, HttpContext c, PbxState s)
            => s.SmsMessagesFor(s.Me(c), id, take ?? 100, skip ?? 0));
        chat.MapPost("/sms/conversations/{id:long}/messages", (long id, SmsPostRequest req, HttpContext c, PbxState s)
            => s.PostSmsAsync(s.Me(c), id, req.Body));
        chat.MapPost("/sms/conversations/{id:long}/read", (long id, HttpContext c, PbxState s) =>
        {
            s.MarkSmsRead(s.Me(c), id);
            return Results.NoContent();
        });
    }

    /// <summary>
    /// The carrier's inbound delivery, unauthenticated as a carrier calls it (the server listens on
    /// 127.0.0.1 only): POST /carrier/sms with form fields from, to (a user's SMS number or
    /// extension) and body. A sender in the phonebook gets its name.
    /// </summary>
    public static void MapSmsCarrier(this WebApplication app)
        => app.MapPost("/carrier/sms", async (HttpContext c, PbxState s) =>
        {
            var form = await c.Request.ReadFormAsync();
            string from = form["from"].ToString(), to = form["to"].ToString();
            var user = s.Users.FirstOrDefault(u => u.SmsNumber == to || u.Extension == to) ?? throw new ApiError(404, "No such SMS number.");
            var thread = await s.ReceiveSmsAsync(user.Extension, from, form["body"].ToString(), s.Phonebook.FirstOrDefault(p => p.Number == from)?.DisplayName);
            return new { ConversationId = thread.Id };
        });
}
