// Part of the stand-in phone system server (stubs/PbxServer): chat and SMS state, shared by the
// chat REST endpoints and the /hubs/chat hub; live events fan out through the hub.
using Microsoft.AspNetCore.SignalR;
using Welranex.Mobile.Services;

namespace PbxServer;

public sealed class ChatConversation
{
    public long Id { get; init; }
    /// <summary>"Direct" or "Channel".</summary>
    public string Type { get; init; } = "Channel";
    public string Name { get; init; } = "";
    public string OwnerExtension { get; init; } = "";
    /// <summary>Members and when they joined.</summary>
    public Dictionary<string, DateTime> JoinedAt { get; } = [];
    /// <summary>Each member's last read message id.</summary>
    public Dictionary<string, long> LastRead { get; } = [];
    public List<ChatMessage> Messages { get; } = [];
}

public sealed class ChatMessage
{
    public long Id { get; init; }
    public long ConversationId { get; init; }
    public string FromExtension { get; init; } = "";
    public string? FromDisplayName { get; init; }
    public string Body { get; init; } = "";
    public DateTime SentAt { get; init; }
    public ChatAttachment? Attachment { get; init; }
    public string? SmsStatus { get; set; }
}

public sealed class ChatAttachment
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string ContentType { get; init; } = "application/octet-stream";
    public byte[] Bytes { get; init; } = [];
    public string UploaderExtension { get; init; } = "";
}

public sealed class SmsThread
{
    public long Id { get; init; }
    public string OwnerExtension { get; init; } = "";
    public string ExternalNumber { get; init; } = "";
    public string DidNumber { get; init; } = "";
    public string? DisplayName { get; set; }
    public int Unread { get; set; }
    public List<ChatMessage> Messages { get; } = [];
}

public sealed partial class PbxState
{
    private long _nextConversationId, _nextMessageId, _nextSmsId;
    private int _nextAttachmentId;
    private readonly Dictionary<string, HashSet<string>> _connections = [];

    public List<ChatConversation> Conversations { get; } = [];
    public Dictionary<int, ChatAttachment> Attachments { get; } = [];
    public List<SmsThread> SmsThreads { get; } = [];

    public static string Group(long conversationId) => "conv:" + conversationId;

    // ---------------------------------------------------------------- hub connections

    /// <summary>True when this is the extension's first live connection.</summary>
    internal bool AddConnection(string extension, string connectionId)
    {
        lock (Sync)
        {
            if (!_connections.TryGetValue(extension, out var set)) _connections[extension] = set = [];
            set.Add(connectionId);
            return set.Count == 1;
        }
    }

    /// <summary>True when that was the extension's last live connection.</summary>
    internal bool RemoveConnection(string extension, string connectionId)
    {
        lock (Sync)
        {
            if (!_connections.TryGetValue(extension, out var set) || !set.Remove(connectionId)) return false;
            if (set.Count > 0) return false;
            _connections.Remove(extension);
            return true;
        }
    }

    public bool IsOnline(string extension)
    {
        lock (Sync) return _connections.ContainsKey(extension);
    }

    internal List<long> ConversationIdsOf(string extension)
    {
        lock (Sync) return Conversations.Where(c => c.JoinedAt.ContainsKey(extension)).Select(c => c.Id).ToList();
    }

    private async Task AddToGroupAsync(long conversationId, IEnumerable<string> extensions)
    {
        if (Hub is null) return;
        var ids = new List<string>();
        lock (Sync)
            foreach (var ext in extensions)
                if (_connections.TryGetValue(ext, out var set)) ids.AddRange(set);
        foreach (var id in ids) await Hub.Groups.AddToGroupAsync(id, Group(conversationId));
    }

    private Task ToGroupAsync(long conversationId, string method, params object?[] args)
        => Hub?.Clients.Group(Group(conversationId)).SendCoreAsync(method, args) ?? Task.CompletedTask;

    private Task ToUsersAsync(IEnumerable<string> extensions, string method, params object?[] args)
        => Hub?.Clients.Users(extensions.ToList()).SendCoreAsync(method, args) ?? Task.CompletedTask;

    // ---------------------------------------------------------------- conversations and messages

    /// <summary>The conversation, if <paramref name="user"/> is in it (call under <see cref="Sync"/>).</summary>
    private ChatConversation MemberOf(PbxUser user, long conversationId)
    {
        var c = Conversations.FirstOrDefault(x => x.Id == conversationId) ?? throw new ApiError(404, "No such conversation.");
        return c.JoinedAt.ContainsKey(user.Extension) ? c : throw new ApiError(403, "Not a member of this conversation.");
    }

    public void RequireMember(PbxUser user, long conversationId)
    {
        lock (Sync) MemberOf(user, conversationId);
    }

    public List<ChatConversationEntry> ConversationsFor(PbxUser me)
    {
        lock (Sync)
            return Conversations.Where(c => c.JoinedAt.ContainsKey(me.Extension))
                .OrderByDescending(c => c.Messages.Count > 0 ? c.Messages[^1].SentAt : c.JoinedAt[me.Extension])
                .Select(c =>
                {
                    var peer = c.Type == "Direct" ? FindExtension(c.JoinedAt.Keys.FirstOrDefault(m => m != me.Extension) ?? "") : null;
                    var last = c.Messages.LastOrDefault();
                    var read = c.LastRead.GetValueOrDefault(me.Extension);
                    return new ChatConversationEntry
                    {
                        Id = c.Id, Type = c.Type, Title = peer?.DisplayName ?? c.Name, PeerExtension = peer?.Extension,
                        PeerEmail = peer?.Email, LastMessagePreview = last is null ? "" : Preview(last), LastMessageAt = last?.SentAt,
                        UnreadCount = c.Messages.Count(m => m.Id > read && m.FromExtension != me.Extension),
                        MemberCount = c.JoinedAt.Count, IsOwner = c.OwnerExtension == me.Extension,
                    };
                }).ToList();
    }

    private static string Preview(ChatMessage m)
    {
        var text = m.Body.Length > 0 ? m.Body : m.Attachment is not null ? "Attachment" : "";
        return text.Length > 120 ? text[..120] : text;
    }

    private static ChatMessageEntry ToEntry(ChatMessage m, bool isRead) => new()
    {
        Id = m.Id, ConversationId = m.ConversationId, FromExtension = m.FromExtension, FromDisplayName = m.FromDisplayName,
        Body = m.Body, SentAt = m.SentAt, IsRead = isRead, AttachmentId = m.Attachment?.Id, AttachmentName = m.Attachment?.Name,
        AttachmentSize = m.Attachment?.Bytes.LongLength, SmsStatus = m.SmsStatus,
    };

    /// <summary>A page counted back from the newest message, oldest first. Own messages read as read once another member has read them.</summary>
    public List<ChatMessageEntry> MessagesFor(PbxUser me, long conversationId, int take, int skip)
    {
        lock (Sync)
        {
            var c = MemberOf(me, conversationId);
            var mine = c.LastRead.GetValueOrDefault(me.Extension);
            var others = c.LastRead.Where(kv => kv.Key != me.Extension).Select(kv => kv.Value).DefaultIfEmpty(0).Max();
            return Enumerable.Reverse(c.Messages).Skip(Math.Max(skip, 0)).Take(Math.Clamp(take, 0, 500)).Reverse()
                .Select(m => ToEntry(m, m.FromExtension == me.Extension ? others >= m.Id : mine >= m.Id)).ToList();
        }
    }

    /// <summary>Stores a message and fans MessagePosted out to the conversation's live members.</summary>
    public async Task<ChatMessageEntry> PostChatMessageAsync(PbxUser from, long conversationId, string? body, int? attachmentId)
    {
        ChatLiveMessage live;
        ChatMessageEntry entry;
        lock (Sync)
        {
            var c = MemberOf(from, conversationId);
            body ??= "";
            ChatAttachment? attachment = null;
            if (attachmentId is int aid && !Attachments.TryGetValue(aid, out attachment)) throw new ApiError(404, "No such attachment.");
            if (body.Trim().Length == 0 && attachment is null) throw new ApiError(400, "Empty message.");
            var m = new ChatMessage
            {
                Id = ++_nextMessageId, ConversationId = c.Id, FromExtension = from.Extension, FromDisplayName = from.DisplayName,
                Body = body, SentAt = DateTime.UtcNow, Attachment = attachment,
            };
            c.Messages.Add(m);
            c.LastRead[from.Extension] = m.Id;
            entry = ToEntry(m, false);
            live = new ChatLiveMessage
            {
                ConversationId = c.Id, MessageId = m.Id, FromExtension = m.FromExtension, FromDisplayName = m.FromDisplayName,
                Body = m.Body, AttachmentId = attachment?.Id, SentAt = m.SentAt, MemberExtensions = c.JoinedAt.Keys.ToList(),
            };
        }
        await ToGroupAsync(conversationId, "MessagePosted", live);
        return entry;
    }

    /// <summary>Marks the conversation read up to its newest message and sends ReadReceipt to its members.</summary>
    public async Task MarkChatReadAsync(PbxUser me, long conversationId)
    {
        lock (Sync)
        {
            var c = MemberOf(me, conversationId);
            if (c.Messages.Count > 0) c.LastRead[me.Extension] = c.Messages[^1].Id;
        }
        await ToGroupAsync(conversationId, "ReadReceipt", conversationId, me.Extension);
    }

    /// <summary>Finds or creates the direct conversation between <paramref name="me"/> and <paramref name="extension"/>.</summary>
    public async Task<long> EnsureDmAsync(PbxUser me, string extension)
    {
        var peer = FindExtension(extension?.Trim() ?? "") ?? throw new ApiError(404, "No such extension.");
        if (peer == me) throw new ApiError(400, "Cannot start a conversation with yourself.");
        ChatConversation c;
        lock (Sync)
        {
            var existing = Conversations.FirstOrDefault(x => x.Type == "Direct" && x.JoinedAt.ContainsKey(me.Extension) && x.JoinedAt.ContainsKey(peer.Extension));
            if (existing is not null) return existing.Id;
            c = new ChatConversation { Id = ++_nextConversationId, Type = "Direct", OwnerExtension = me.Extension };
            c.JoinedAt[me.Extension] = c.JoinedAt[peer.Extension] = DateTime.UtcNow;
            Conversations.Add(c);
        }
        string[] members = [me.Extension, peer.Extension];
        await AddToGroupAsync(c.Id, members);
        await ToUsersAsync(members, "ConversationChanged", new ChatLiveConversationChange { ConversationId = c.Id });
        return c.Id;
    }

    /// <summary>Channels <paramref name="me"/> is not in yet.</summary>
    public List<ChatChannelEntry> JoinableChannels(PbxUser me)
    {
        lock (Sync)
            return Conversations.Where(c => c.Type == "Channel" && !c.JoinedAt.ContainsKey(me.Extension))
                .Select(c => new ChatChannelEntry(c.Id, c.Name, c.JoinedAt.Count)).ToList();
    }

    public async Task JoinChannelAsync(PbxUser me, long channelId)
    {
        List<string> members;
        lock (Sync)
        {
            var c = Conversations.FirstOrDefault(x => x.Id == channelId && x.Type == "Channel") ?? throw new ApiError(404, "No such channel.");
            if (!c.JoinedAt.TryAdd(me.Extension, DateTime.UtcNow)) return;
            members = c.JoinedAt.Keys.ToList();
        }
        await AddToGroupAsync(channelId, [me.Extension]);
        await ToUsersAsync(members, "ConversationChanged", new ChatLiveConversationChange { ConversationId = channelId });
    }

    public ChatAttachment AddAttachment(PbxUser uploader, string name, string? contentType, byte[] bytes)
    {
        lock (Sync)
        {
            var a = new ChatAttachment
            {
                Id = ++_nextAttachmentId, Name = string.IsNullOrWhiteSpace(name) ? "attachment" : name,
                ContentType = string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType,
                Bytes = bytes, UploaderExtension = uploader.Extension,
            };
            Attachments[a.Id] = a;
            return a;
        }
    }

    /// <summary>The attachment, if <paramref name="me"/> uploaded it or is in a conversation where it was posted.</summary>
    public ChatAttachment GetAttachment(PbxUser me, int id)
    {
        lock (Sync)
        {
            if (!Attachments.TryGetValue(id, out var a)) throw new ApiError(404, "No such attachment.");
            var visible = a.UploaderExtension == me.Extension || Conversations.Any(c =>
                c.JoinedAt.ContainsKey(me.Extension) && c.Messages.Any(m => m.Attachment == a));
            return visible ? a : throw new ApiError(404, "No such attachment.");
        }
    }

    public List<PresenceCallEntry> LiveCallBaseline()
    {
        lock (Sync) return LiveCalls.Values.ToList();
    }

    // ---------------------------------------------------------------- SMS (only when the seed turns it on)

    private SmsThread SmsThreadOf(PbxUser me, long id)
    {
        if (!Seed.SmsEnabled) throw new ApiError(403, "SMS is not enabled on this system.");
        return SmsThreads.FirstOrDefault(t => t.Id == id && t.OwnerExtension == me.Extension) ?? throw new ApiError(404, "No such SMS conversation.");
    }

    public List<SmsConversationEntry> SmsConversationsFor(PbxUser me)
    {
        if (!Seed.SmsEnabled) return [];
        lock (Sync)
            return SmsThreads.Where(t => t.OwnerExtension == me.Extension)
                .OrderByDescending(t => t.Messages.Count > 0 ? t.Messages[^1].SentAt : DateTime.MinValue)
                .Select(t => new SmsConversationEntry
                {
                    Id = t.Id, ExternalNumber = t.ExternalNumber, DidNumber = t.DidNumber, DisplayName = t.DisplayName ?? "",
                    LastMessagePreview = t.Messages.Count > 0 ? Preview(t.Messages[^1]) : null,
                    LastMessageAt = t.Messages.Count > 0 ? t.Messages[^1].SentAt : default, UnreadCount = t.Unread,
                }).ToList();
    }

    public List<ChatMessageEntry> SmsMessagesFor(PbxUser me, long id, int take, int skip)
    {
        if (!Seed.SmsEnabled) return [];
        lock (Sync)
            return Enumerable.Reverse(SmsThreadOf(me, id).Messages).Skip(Math.Max(skip, 0)).Take(Math.Clamp(take, 0, 500)).Reverse()
                .Select(m => ToEntry(m, true)).ToList();
    }

    /// <summary>Stores an outgoing SMS (there is no carrier here, so it lands as "sent").</summary>
    public async Task<ChatMessageEntry> PostSmsAsync(PbxUser me, long id, string? body)
    {
        ChatMessage m;
        lock (Sync)
        {
            var t = SmsThreadOf(me, id);
            if (string.IsNullOrWhiteSpace(body)) throw new ApiError(400, "Empty message.");
            m = new ChatMessage
            {
                Id = ++_nextMessageId, ConversationId = t.Id, FromExtension = me.Extension, FromDisplayName = me.DisplayName,
                Body = body, SentAt = DateTime.UtcNow, SmsStatus = "sent",
            };
            t.Messages.Add(m);
        }
        await ToUsersAsync([me.Extension], "SmsStatusChanged", new SmsLiveStatus { ConversationId = id, ChatMessageId = m.Id, Status = "sent" });
        return ToEntry(m, true);
    }

    public void MarkSmsRead(PbxUser me, long id)
    {
        lock (Sync) SmsThreadOf(me, id).Unread = 0;
    }

    /// <summary>An inbound SMS for <paramref name="extension"/>, as the carrier route delivers it.</summary>
    public async Task<SmsThread> ReceiveSmsAsync(string extension, string externalNumber, string body, string? displayName = null)
    {
        if (!Seed.SmsEnabled) throw new ApiError(403, "SMS is not enabled on this system.");
        var user = FindExtension(extension) ?? throw new ApiError(404, "No such extension.");
        SmsThread t;
        ChatMessage m;
        bool created = false;
        lock (Sync)
        {
            t = SmsThreads.FirstOrDefault(x => x.OwnerExtension == extension && x.ExternalNumber == externalNumber)!;
            if (t is null)
            {
                t = new SmsThread { Id = ++_nextSmsId, OwnerExtension = extension, ExternalNumber = externalNumber, DidNumber = user.SmsNumber ?? extension, DisplayName = displayName };
                SmsThreads.Add(t);
                created = true;
            }
            m = new ChatMessage { Id = ++_nextMessageId, ConversationId = t.Id, FromExtension = externalNumber, FromDisplayName = displayName, Body = body, SentAt = DateTime.UtcNow, SmsStatus = "received" };
            t.Messages.Add(m);
            t.Unread++;
        }
        if (created) await ToUsersAsync([extension], "SmsConversationChanged", new SmsLiveConversationChange { ConversationId = t.Id, Change = 0, ByExtension = "" });
        await ToUsersAsync([extension], "SmsMessagePosted", new SmsLiveMessage
        {
            ConversationId = t.Id, ExternalNumber = externalNumber, DidNumber = t.DidNumber, SenderDisplay = displayName ?? externalNumber,
            Preview = Preview(m), ChatMessageId = m.Id,
        });
        return t;
    }
}
