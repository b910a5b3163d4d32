using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Welranex.Mobile.Services;

/// <summary>
/// Chat hub: owns the conversation list + unread badge, proxies the
/// server chat/voicemail REST surface, bridges the live SignalR connection
/// into events the UI subscribes to, and reuses the user's existing server
/// credentials — the same pattern as <see cref="RealPbxData"/>: no token, no
/// server URL in the code, everything comes from the device config already
/// provisioned for the Activity feed.
/// </summary>
public sealed class ChatStore
{
    /// <summary>
    /// How long the config-derived credentials are trusted before one
    /// <c>SecureStorage</c> reload. A QR can change an account's server URL
    /// and API token, so this is time-bounded (worst-case delay until a
    /// rotation is picked up), not open-ended. 0 = recheck on every call.
    /// </summary>
    private static readonly TimeSpan CredsTtl = TimeSpan.FromSeconds(20);

    private readonly ConfigStore _store;
    private readonly RealPbxData _real;
    private readonly ChatApiClient _api;
    private readonly ChatLiveConnection _live;
    private readonly CallStateCache _calls;
    private readonly Services.ChatClient _client;
    /// <summary>
    /// Guards _config, _configBaseUrl and _configAt.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private StoredConfig? _config;
    private string? _configBaseUrl;
    private DateTimeOffset _configAt;

    /// <summary>
    /// Replaced wholesale on a successful resync. Between resyncs, live events edit it in place.
    /// </summary>
    private List<ChatConversationEntry> _conversations = new();
    private List<SmsConversationEntry> _sms = new();
    private bool _smsAvailable;
    /// <summary>
    /// Set by the first successful chat fetch and never reset.
    /// </summary>
    private bool _listLoaded;
    /// <summary>Single-flight guard for the SignalR connect (the user's own
    /// Chat landing and the activity poll's cold path can overlap).</summary>
    private bool _connecting;

    public ChatStore(ConfigStore store, RealPbxData real, ChatApiClient api, ChatLiveConnection live, CallStateCache calls)
    {
        _store = store;
        _real = real;
        _api = api;
        _live = live;
        _calls = calls;
        // Sends and mark-read go through this client, which shares the same REST client and live
        // connection.
        _client = new Services.ChatClient(api, live);

        // Live events keep the local conversation list coherent without
        // waiting for a full resync: a new message hops that conversation to
        // the top, peer read-receipts just stop the local badge (ticks for
        // our own messages derive from absolute remote ids at render time).
        _live.MessagePosted += OnLiveMessage;
        _live.ReadReceipt += OnLiveReadReceipt;
        // Roster add/leave (incl. our own removal): the narrowest correct
        // action is a resync of the (small) list — the next GetConversationsAsync
        // 404s for us in the removed case, which drops the conversation.
        _live.ConversationChanged += conversationId => _ = ResyncAsync();
        _live.PresenceChanged += (ext, online) => PresenceChanged?.Invoke(ext, online);
        _live.SmsMessagePosted += OnSmsLiveMessage;
        _live.SmsStatusChanged += e => SmsStatusChanged?.Invoke(e);
        _live.SmsConversationChanged += OnSmsLiveConversationChanged;
        // Always-on: call-state frames drive the activity screen's
        // Current surface, and a reconnect resyncs both lists so transitions
        // missed while detached are caught up. The server holds no call
        // state, so no snapshot is replayed — the activity screen re-baselines
        // via VerifyCallStatesAsync on (re)connect.
        _live.CallStateChanged += _calls.Apply;
        // Both run fire-and-forget, and neither waits for the other.
        _live.Reconnected += () => { _ = ResyncAsync(); _ = ResyncCallStatesAsync(); };
        // Dropping the cache on close keeps stale calls off the activity screen while detached.
        _live.Closed += _calls.Clear;
        // A foreground key rotation 401s whatever the websocket is holding —
        // drop it so the next ForegroundAsync rebuilds with the new token.
        _real.AccessRevoked += () => _ = _live.DisconnectAsync();
    }

    /// <summary>This account's PBX extension number (y000000), drives
    /// "mine vs theirs" decisions (ticks, etc.). Empty if no config.</summary>
    public string MyExtension { get; private set; } = "";

    /// <summary>
    /// The unified conversation list: channels + the caller's DMs + non-DM
    /// conversations the caller joined (server-sorted: last activity, nulls
    /// after the caller's own joinedAt).
    /// </summary>
    public IReadOnlyList<ChatConversationEntry> Conversations => _conversations;

    /// <summary>
    /// Cell SMS inbox: the extension's inbox numbers, each picking the
    /// conversation that owns its most recent SMS, server-sorted — the same
    /// primitive the PBX's own SmsInbox.razor uses. A different list from
    /// <see cref="Conversations"/> with its own row model and segregated
    /// unread accounting (see the design doc's "SMS is its own list").
    /// </summary>
    public IReadOnlyList<SmsConversationEntry> SmsConversations => _sms;

    /// <summary>
    /// False if the server's master chat config switch is off (admins may
    /// still reply via the admin console). Per-server: a just-switched
    /// server's value replaces the last one once that server's own
    /// <c>GetChatStatusAsync</c> resolves.
    /// </summary>
    public bool ChatEnabled { get; private set; } = true;

    /// <summary>
    /// Total unread count across the caller's visible conversations — the
    /// "inbox" half of the floating-island badge (call activity is the other
    /// half).
    /// </summary>
    public int UnreadTotal { get; private set; }
    public event Action? ConversationsChanged;
    public event Action? UnreadChanged;
    public event Action<ChatLiveMessage>? MessagePosted;
    public event Action<long, string>? ReadReceipt;
    public event Action<string, bool>? PresenceChanged;
    public event Action<SmsLiveMessage>? SmsMessagePosted;
    public event Action<SmsLiveStatus>? SmsStatusChanged;
    public event Action<SmsLiveConversationChange>? SmsConversationChanged;

    /// <summary>
    /// Whether the currently-selected server has the chat/SMS feature
    /// enabled (the Chat tab's toggle). Derived from the same config the data
    /// calls use — the same pattern <see cref="RealPbxData.HasLiveFeedsAsync"/>
    /// uses, so the tab's visibility tracks the server picker automatically.
    /// </summary>
    public async Task<bool> HasChatAsync()
        => await GetCredentialsAsync() is not null;

    /// <summary>
    /// Always-on connect: idempotent — no-ops while connected. On a connect it also
    /// resyncs the conversation list, which covers conversations created *for*
    /// this account while it sat in the background. Called from the activity
    /// poll's cold path and on foreground resume; a failed attempt is simply
    /// retried by the next caller (no retry scheduler anymore — the cold path
    /// is mandatory, not optional, since it is now the only way to supply the
    /// presence heartbeat with a serverUrl hint).
    /// </summary>
    public async Task EnsureLiveAsync()
    {
        // While access is revoked nothing reconnects. A second caller arriving mid-connect, the
        // credentials load included, returns at once rather than stacking another ConnectAsync.
        if (_real.IsAccessRevoked || _connecting)
        {
            return;
        }
        _connecting = true;
        var creds = await GetCredentialsAsync();
        if (creds is null)
        {
            _connecting = false;
            return;
        }
        try
        {
            var wasConnected = _live.IsConnected;
            var ok = await _live.ConnectAsync(creds.BaseUrl, creds.ApiToken);
            // Resync when the connect succeeded and the socket was down before, or when no list
            // has loaded yet. A failed connect still fills an empty list over REST. An
            // already-connected socket with a loaded list skips the resync.
            if (ok
                ? !wasConnected || !_listLoaded
                : !_listLoaded)
            {
                await ResyncAsync();
            }
            // Just came up: catch up on active/ringing calls missed while
            // detached (the server holds no state to replay).
            if (ok && !wasConnected)
            {
                await ResyncCallStatesAsync();
            }
        }
        catch (Exception)
        {
            // best-effort — the activity feed must never be held up by chat
        }
        finally
        {
            // Reset in finally, so a thrown connect can't leave every later call stuck as a no-op.
            _connecting = false;
        }
    }

    /// <summary>
    /// Refreshes the conversation list, the master config flag, and this
    /// account's extension. Safe to call at any time; no-ops without config.
    /// </summary>
    public async Task ResyncAsync()
    {
        var creds = await GetCredentialsAsync();
        if (creds is null)
        {
            return;
        }
        if (_real.IsAccessRevoked)
        {
            return;
        }

        var list = await _api.GetConversationsAsync(creds.BaseUrl, creds.ApiToken);
        if (list.Ok)
        {
            // Only a successful fetch replaces the list. Other failures keep the previous list and
            // carry on to the status and SMS checks.
            _conversations = list.Value!;
            _listLoaded = true;
        }
        else if (list.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
            // Unauthorized stops the whole resync, and no change events fire.
            return;
        }

        var status = await _api.GetChatStatusAsync(creds.BaseUrl, creds.ApiToken);
        if (status.Ok)
        {
            ChatEnabled = status.Value!.ChatEnabled;
        }
        else if (status.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
            return;
        }

        // SMS mirrors chat's enablement model (see this class's own lifecycle
        // notes): a Forbidden check just means the route doesn't exist on an
        // older app version — stop polling for it entirely from then on, the
        // same "older server → just chat" choice the desktop's ResyncSms makes.
        var smsAvailable = await _api.GetSmsAvailableAsync(creds.BaseUrl, creds.ApiToken);
        if (smsAvailable.Ok)
        {
            _smsAvailable = smsAvailable.Value!.Available;
        }
        else if (smsAvailable.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
            return;
        }
        else if (smsAvailable.Status == FeedStatus.Forbidden)
        {
            // Only Forbidden switches SMS off. Other failures keep the last known availability.
            _smsAvailable = false;
        }

        if (_smsAvailable)
        {
            var smsList = await _api.GetSmsConversationsAsync(creds.BaseUrl, creds.ApiToken);
            if (smsList.Ok)
            {
                _sms = smsList.Value!;
            }
            else if (smsList.Status == FeedStatus.Unauthorized)
            {
                _real.NoteUnauthorized(creds.ApiToken);
                return;
            }
        }
        else
        {
            // Emptied while unavailable, so a previous server's SMS threads don't linger in the
            // list or the badge.
            _sms = new List<SmsConversationEntry>();
        }

        // Change events fire only when the chat list itself refreshed. A pass whose chat fetch
        // failed raises nothing, even if the SMS list changed.
        if (list.Ok)
        {
            ConversationsChanged?.Invoke();
            RecomputeUnread();
        }
    }

    /// <summary>
    /// Catches up on active/ringing calls: the server holds no call
    /// state, so a (re)connected receiver baselines from done-COM-derived
    /// presence (<c>/system/presence/calls</c>) and relies on the following
    /// call-state frames for the rest. Called on connect/reconnect and when
    /// the activity screen (re)appears; a failed call keeps the cache as-is.
    /// </summary>
    public async Task ResyncCallStatesAsync()
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return;
        }
        var presence = await _api.GetPresenceCallsAsync(creds.BaseUrl, creds.ApiToken);
        if (presence.Ok)
        {
            // Any other failure leaves the call cache as it was.
            _calls.Baseline(presence.Value!);
        }
        else if (presence.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
        else if (presence.Status == FeedStatus.Forbidden)
        {
            // No visibility server-side → no surface at all offline.
            _calls.Clear();
        }
    }

    /// <summary>Newest-first page of a conversation's persisted timeline.</summary>
    public async Task<IReadOnlyList<ChatMessageEntry>?> GetMessagesAsync(long conversationId, int take = 100, int skip = 0)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return null;
        }
        var result = await _api.GetMessagesAsync(creds.BaseUrl, creds.ApiToken, conversationId, take, skip);
        if (result.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
        // Every failure, Unauthorized included, comes back as null.
        return result.Ok ? result.Value : null;
    }

    /// <summary>
    /// Persist first, fan out after: the row is committed before the
    /// fan-out is best-effort, so a live-push failure still leaves the
    /// composer clean and the message in history.
    /// </summary>
    public async Task<ChatSendOutcome> SendAsync(long conversationId, string body, int? attachmentId = null)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            // A revoked token also reports NoConfig.
            return ChatSendOutcome.Fail(FeedStatus.NoConfig, null);
        }
        var outcome = await _client.SendMessageAsync(creds.BaseUrl, creds.ApiToken, conversationId, body, attachmentId);
        if (outcome.Sent)
        {
            // Own sends never add unread. The time is the local clock, and the next resync
            // replaces it with server values.
            TouchConversation(conversationId, body, DateTime.UtcNow, incrementUnread: false);
        }
        else if (outcome.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
        return outcome;
    }

    /// <summary>Marks everything read up to now. Clears the badge + local unread.</summary>
    public async Task MarkReadAsync(long conversationId)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return;
        }
        // Cleared locally before the server call. A failed call does not restore the count.
        SetUnread(conversationId, 0);
        var status = await _client.MarkReadAsync(creds.BaseUrl, creds.ApiToken, conversationId);
        if (status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
    }

    /// <summary>
    /// Finds or creates the caller's DM conversation with <paramref name="extension"/>
    /// and re-syncs the list — the caller drives "stays put or navigates"
    /// itself (both this UI thread's messaging panel and other apps' calls
    /// funnel through the same server-side primitive; this is only the
    /// destination-id half, not any navigation policy).
    /// </summary>
    public async Task<long?> EnsureDmAsync(string extension)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return null;
        }
        var dm = await _api.EnsureDmAsync(creds.BaseUrl, creds.ApiToken, extension);
        if (dm.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
            return null;
        }
        if (!dm.Ok)
        {
            return null;
        }
        var id = dm.Value!.ConversationId;
        // Joined before the resync, so live delivery for the new DM starts without waiting on the
        // list fetch.
        await JoinLiveGroupAsync(id);
        await ResyncAsync();
        return id;
    }

    /// <summary>
    /// Semi-private channels the caller is NOT a member of, for the Browse
    /// channels screen — callers themselves add informational channels
    /// automatically server-side, so this screen is mostly about joining
    /// semi-private ones (which stay absent from the conversation list until
    /// explicitly joined).
    /// </summary>
    public async Task<IReadOnlyList<ChatChannelEntry>?> GetChannelsAsync()
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return null;
        }
        var result = await _api.GetChannelsAsync(creds.BaseUrl, creds.ApiToken);
        if (result.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
        return result.Ok ? result.Value : null;
    }

    /// <summary>
    /// Joins a semi-private channel; on success joins its SignalR group (so
    /// live delivery starts immediately) and re-syncs the list so it appears.
    /// </summary>
    public async Task<bool> JoinChannelAsync(long channelId)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return false;
        }
        var result = await _api.JoinChannelAsync(creds.BaseUrl, creds.ApiToken, channelId);
        if (result.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
            return false;
        }
        if (!result.Ok)
        {
            return false;
        }
        await JoinLiveGroupAsync(channelId);
        await ResyncAsync();
        return true;
    }

    /// <summary>Joins a conversation's live group if connected; best-effort.</summary>
    public async Task JoinLiveGroupAsync(long conversationId)
    {
        try
        {
            if (_live.IsConnected)
            {
                await _live.JoinConversationAsync(conversationId);
            }
        }
        catch (Exception)
        {
            // best-effort
        }
    }

    public async Task<ChatAttachmentData?> GetAttachmentAsync(int attachmentId)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return null;
        }
        var result = await _api.GetAttachmentAsync(creds.BaseUrl, creds.ApiToken, attachmentId);
        if (result.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
        return result.Ok ? result.Value : null;
    }

    public async Task<IReadOnlyList<ChatMessageEntry>?> GetSmsMessagesAsync(long conversationId, int take = 100, int skip = 0)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return null;
        }
        var result = await _api.GetSmsMessagesAsync(creds.BaseUrl, creds.ApiToken, conversationId, take, skip);
        if (result.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
        return result.Ok ? result.Value : null;
    }

    /// <summary>
    /// Plain REST call, no practical-concurrency task here (the server-side
    /// carrier call alone already makes this the perceptibly-slow send, and a
    /// fire-and-forget worker hop would only delay the same REST round trip
    /// it was already paying for) — a plain optimistic ticked/acknowledged
    /// message = success.
    /// </summary>
    public async Task<ChatSendOutcome> SendSmsAsync(long conversationId, string body)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return ChatSendOutcome.Fail(FeedStatus.NoConfig, null);
        }
        var result = await _api.PostSmsMessageAsync(creds.BaseUrl, creds.ApiToken, conversationId, body);
        if (result.Ok)
        {
            // Local UTC time. A false return means the thread isn't listed, so no events fire.
            if (SmsChatMath.Touch(_sms, conversationId, body, DateTime.UtcNow, incrementUnread: false, updatePreview: true))
            {
                ConversationsChanged?.Invoke();
                RecomputeUnread();
            }
            return ChatSendOutcome.Rest(result.Value!);
        }
        if (result.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
        return ChatSendOutcome.Fail(result.Status, result.Error);
    }

    public async Task MarkSmsReadAsync(long conversationId)
    {
        var creds = await GetCredentialsAsync();
        if (creds is null || _real.IsAccessRevoked)
        {
            return;
        }
        // Optimistic, as with chat. The local count stays 0 even if the server call fails.
        if (SmsChatMath.SetUnread(_sms, conversationId, 0))
        {
            ConversationsChanged?.Invoke();
            RecomputeUnread();
        }
        var result = await _api.MarkSmsReadAsync(creds.BaseUrl, creds.ApiToken, conversationId);
        if (result.Status == FeedStatus.Unauthorized)
        {
            _real.NoteUnauthorized(creds.ApiToken);
        }
    }

    private void OnSmsLiveMessage(SmsLiveMessage e)
    {
        // An incoming SMS adds one to unread. A false return means the thread isn't listed yet.
        if (SmsChatMath.Touch(_sms, e.ConversationId, e.Preview, DateTime.UtcNow, incrementUnread: true, updatePreview: false))
        {
            ConversationsChanged?.Invoke();
            RecomputeUnread();
        }
        else
        {
            // A thread the local list doesn't know about yet — same defensive
            // resync the text-thread path already does.
            _ = ResyncAsync();
        }
        // Raised whether or not the thread was already in the list.
        SmsMessagePosted?.Invoke(e);
    }

    private void OnSmsLiveConversationChanged(SmsLiveConversationChange e)
    {
        _ = ResyncAsync();
        SmsConversationChanged?.Invoke(e);
    }

    private void OnLiveMessage(ChatLiveMessage e)
    {
        // Requires a known extension, so an empty sender never matches an empty MyExtension before
        // config loads.
        var isMe = e.FromExtension == MyExtension && MyExtension.Length > 0;
        if (_conversations.Any(c => c.Id == e.ConversationId))
        {
            // Preview is the body, else "Attachment" when only an attachment was sent, else empty.
            // Time is the server's SentAt.
            TouchConversation(e.ConversationId, e.Body.Length > 0 ? e.Body : e.AttachmentId.HasValue ? "Attachment" : "", e.SentAt, incrementUnread: !isMe);
        }
        else
        {
            // A thread the local list doesn't know about yet (new join, renamed
            // thread, etc.) — resync rather than guess.
            _ = ResyncAsync();
        }
        MessagePosted?.Invoke(e);
    }

    private void OnLiveReadReceipt(long conversationId, string readerExtension)
    {
        // Only our own read receipt, typically from another device, clears the local badge. Peer
        // receipts are just forwarded.
        if (readerExtension == MyExtension && MyExtension.Length > 0)
        {
            SetUnread(conversationId, 0);
        }
        ReadReceipt?.Invoke(conversationId, readerExtension);
    }

    private void TouchConversation(long conversationId, string previewBody, DateTime sentAtUtc, bool incrementUnread)
    {
        var idx = _conversations.FindIndex(c => c.Id == conversationId);
        if (idx < 0)
        {
            return;
        }
        var c = _conversations[idx];
        // Capped at 120 UTF-16 chars, e.g. a 300-char body keeps its first 120.
        var preview = previewBody.Length > 120 ? previewBody[..120] : previewBody;
        var updated = c with
        {
            LastMessagePreview = preview,
            LastMessageAt = sentAtUtc,
            UnreadCount = incrementUnread ? c.UnreadCount + 1 : c.UnreadCount,
            Archived = false, // receiving activity unarchives, matching the server
        };
        // Remove-then-insert moves the thread to index 0, keeping the list most-recent-first
        // between resyncs.
        _conversations.RemoveAt(idx);
        _conversations.Insert(0, updated);
        ConversationsChanged?.Invoke();
        RecomputeUnread();
    }

    private void SetUnread(long conversationId, int unread)
    {
        var idx = _conversations.FindIndex(c => c.Id == conversationId);
        // Unknown ids and unchanged counts return early, so no redundant change events fire.
        if (idx < 0 || _conversations[idx].UnreadCount == unread)
        {
            return;
        }
        _conversations[idx] = _conversations[idx] with { UnreadCount = unread };
        ConversationsChanged?.Invoke();
        RecomputeUnread();
    }

    private void RecomputeUnread()
    {
        // Both lists count toward the same overall badge number — each has
        // its own segregated display surface, but "how much is waiting"
        // is one total (the design's explicit requirement).
        var total = SmsChatMath.TotalUnread(_conversations, _sms);
        // UnreadChanged fires only when the combined total actually moves.
        if (total == UnreadTotal)
        {
            return;
        }
        UnreadTotal = total;
        UnreadChanged?.Invoke();
    }

    private async Task<Credentials?> GetCredentialsAsync()
    {
        // Checked before taking the gate, so unconfigured callers never wait on it.
        if (!_store.HasConfig)
        {
            return null;
        }
        // Serialises the reload so concurrent callers don't each read SecureStorage or write the
        // three cached fields at the same time.
        await _gate.WaitAsync();
        try
        {
            var baseUrl = _store.BaseUrl;
            // Re-hydrate from SecureStorage when the TTL lapses OR the active
            // server changed — a QR re-provision can swap both the URL and the
            // token, so a config cached for the previous server must never be
            // reused against this one.
            if (DateTimeOffset.UtcNow - _configAt >= CredsTtl || _configBaseUrl != baseUrl)
            {
                _config = await _store.LoadAsync();
                _configBaseUrl = baseUrl;
                _configAt = DateTimeOffset.UtcNow;
            }
        }
        catch
        {
            // A failed load reads as "no config". The finally still releases the gate.
            return null;
        }
        finally
        {
            _gate.Release();
        }
        var token = _config?.Config.ApiToken;
        if (_config is null || string.IsNullOrEmpty(token))
        {
            return null;
        }
        // Every credential fetch also refreshes MyExtension, so it follows the active account.
        MyExtension = _config.Config.Extension;
        // Uses the URL stored with the secret, not the live Preferences value, so the token is
        // only sent to the server it belongs to.
        return new Credentials(_config.BaseUrl, token);
    }

    private sealed record Credentials(string BaseUrl, string ApiToken);
}
