/*
 * Drives the chat screen: it merges team chat and SMS conversations into one searchable list, and
 * switches one sub-pane between that list, an open thread, a contact picker and a channel browser.
 * Attach subscribes to live events from ChatStore, and each handler runs its work on the main
 * thread. Opening a thread loads a 50-message page into _entries and paints ChatBubble records
 * into Messages. Later pages, sent echoes and pushed messages are added through the same
 * dedup-by-id path. Read marking, composer gating and image downloads all depend on the shared
 * _openId and _openIsSms pair, which identifies the open thread.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// Bindable state for the chat tab. All collections are cleared and refilled rather than diffed, so
/// UI bindings see a full reset on each refresh.
/// </summary>
public sealed class ChatViewModel : ViewModelBase
{
    private readonly ChatStore _chat;
    private readonly IPbxData _data;
    /// <summary>
    /// Extension-to-presence map, seeded from the contact directory in LoadAsync and patched by hub
    /// presence pushes; MapRow reads it for DM presence rings.
    /// </summary>
    private readonly Dictionary<string, Presence> _presenceByExt = new();

    // Sub-pane that replaces the list: "list" | "thread" | "picker" | "channels".
    private string _pane = "list";

    /// <summary>
    /// Only wires commands and empty collections; nothing is loaded until LoadAsync, and no live
    /// events arrive until Attach is called.
    /// </summary>
    public ChatViewModel(ChatStore chat, IPbxData data)
    {
        _chat = chat;
        _data = data;
        Conversations = new();
        Messages = new();
        PickerRows = new();
        Channels = new();
        // New chat is ignored until LoadAsync has found that chat is available.
        NewChatCommand = new Command(() => { if (_hasChat) OpenPicker(); });
        BackCommand = new Command(CloseSubPane);
        SendCommand = new Command(async () => await SendAsync());
        LoadEarlierCommand = new Command(async () => await LoadEarlierAsync());
        OpenChannelsCommand = new Command(async () => await OpenChannelsAsync());
    }

    public ObservableCollection<ChatRow> Conversations { get; }
    public ObservableCollection<ChatBubble> Messages { get; }
    public ObservableCollection<ChatPickerRow> PickerRows { get; }
    public ObservableCollection<ChatChannelRow> Channels { get; }

    // MARK: Attachment cache
    // Attachment id -> downloaded bytes, so re-rendering never re-downloads.
    private readonly Dictionary<int, ChatAttachmentData> _attachmentCache = new();

    // MARK: List

    private IReadOnlyList<ContactItem> _directory = Array.Empty<ContactItem>();

    /// <summary>
    /// Idempotent through _attached, so repeated Attach calls never double-subscribe handlers;
    /// Detach must be called to stop live updates reaching this instance.
    /// </summary>
    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        _chat.ConversationsChanged += OnConversationsChanged;
        _chat.MessagePosted += OnMessagePosted;
        _chat.ReadReceipt += OnReadReceipt;
        _chat.PresenceChanged += OnHubPresenceChanged;
        _chat.SmsMessagePosted += OnSmsMessagePosted;
        _chat.SmsStatusChanged += OnSmsStatusChanged;
        _chat.SmsConversationChanged += OnSmsConversationChanged;
    }

    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _chat.ConversationsChanged -= OnConversationsChanged;
        _chat.MessagePosted -= OnMessagePosted;
        _chat.ReadReceipt -= OnReadReceipt;
        _chat.PresenceChanged -= OnHubPresenceChanged;
        _chat.SmsMessagePosted -= OnSmsMessagePosted;
        _chat.SmsStatusChanged -= OnSmsStatusChanged;
        _chat.SmsConversationChanged -= OnSmsConversationChanged;
    }

    /// <summary>
    /// Guards Attach and Detach so each store event is added and removed exactly once.
    /// </summary>
    private bool _attached;

    /// <summary>
    /// Messages in the open thread are auto-marked read only while the Chat
    /// tab is showing and the app window is active; each transition into that
    /// state flushes the open thread's unread count.
    /// </summary>
    public void SetViewVisible(bool visible)
    {
        // Hidden-to-visible and visible-to-visible both flush, so a redundant call just re-checks
        // the open thread's unread count.
        _viewVisible = visible;
        if (visible) FlushOpenThreadUnread();
    }

    public void SetWindowActive(bool active)
    {
        _windowActive = active;
        if (active) FlushOpenThreadUnread();
    }

    /// <summary>
    /// Starts false, so nothing is auto-marked read until the view reports itself visible, for
    /// example through LoadAsync with showing true.
    /// </summary>
    private bool _viewVisible;
    /// <summary>
    /// Starts true because the window is assumed focused until told otherwise.
    /// </summary>
    private bool _windowActive = true;

    public Command NewChatCommand { get; }

    private string _search = string.Empty;
    public string Search
    {
        get => _search;
        set
        {
            // The list refilters only when Set reports an actual change, so assigning the same
            // text does no work.
            if (Set(ref _search, value)) ApplyList();
        }
    }

    private int _filterIndex;
    public int FilterIndex
    {
        get => _filterIndex;
        set
        {
            // Index 1 means unread only; every other value shows all conversations.
            if (Set(ref _filterIndex, value)) ApplyList();
        }
    }

    private bool _hasChat;
    public bool HasChat
    {
        get => _hasChat;
        private set => Set(ref _hasChat, value);
    }

    private bool _isEmpty;
    public bool IsEmpty
    {
        get => _isEmpty;
        private set => Set(ref _isEmpty, value);
    }

    private bool _isNoMatch;
    public bool IsNoMatch
    {
        get => _isNoMatch;
        private set => Set(ref _isNoMatch, value);
    }

    // MARK: Panes

    public bool IsListPane => _pane == "list";

    public bool IsThreadPane => _pane == "thread";

    public bool IsPickerPane => _pane == "picker";

    public bool IsChannelsPane => _pane == "channels";

    /// <summary>
    /// Raises all four pane flags together, because each change turns one flag on and another off.
    /// </summary>
    private void SetPane(string pane)
    {
        if (_pane == pane) return;
        _pane = pane;
        OnPropertyChanged(nameof(IsListPane));
        OnPropertyChanged(nameof(IsThreadPane));
        OnPropertyChanged(nameof(IsPickerPane));
        OnPropertyChanged(nameof(IsChannelsPane));
    }

    public Command BackCommand { get; }

    /// <summary>
    /// Leaving a thread clears the open id, so live handlers and read marking stop targeting it.
    /// Leaving the picker or the channel browser changes only the pane.
    /// </summary>
    private void CloseSubPane()
    {
        if (IsThreadPane)
        {
            _openId = 0;
            _openIsSms = false;
        }

        SetPane("list");
    }

    // MARK: Thread

    private long _openId;
    /// <summary>
    /// Together with _openId, where 0 means no thread is open, this identifies the open thread;
    /// both are needed because a chat and an SMS conversation may share an id.
    /// </summary>
    private bool _openIsSms;
    /// <summary>
    /// Starts true so that a fresh state never blocks replying; OpenConversationAsync overwrites it
    /// from the row.
    /// </summary>
    private bool _openSmsReplyable = true;

    /// <summary>An SMS thread that can't be replied to shows a static notice
    /// instead of the composer.</summary>
    private bool _showReplyGate;

    public bool ShowReplyGate
    {
        get => _showReplyGate;
        private set => Set(ref _showReplyGate, value);
    }

    // Chat plan off + this is not an SMS thread -> show a static notice instead
    // of the composer rather than letting the user compose a message the PBX
    // would reject.
    private bool _showChatOffGate;

    public bool ShowChatOffGate
    {
        get => _showChatOffGate;
        private set => Set(ref _showChatOffGate, value);
    }

    /// <summary>
    /// Derives the three composer flags from the open thread: an SMS thread that is not replyable
    /// shows the reply notice, a chat thread with chat disabled shows the chat-off notice, and
    /// otherwise the composer shows. For example, SMS with Replyable false gives ShowReplyGate
    /// true, ShowChatOffGate false and ComposerVisible false.
    /// </summary>
    private void ApplyComposerGate()
    {
        if (_openId == 0) return;    // No conversation open: leave the gate as-is.
        ShowReplyGate = _openIsSms && !_openSmsReplyable;
        ShowChatOffGate = !_openIsSms && !_chat.ChatEnabled;
        ComposerVisible = _openIsSms ? _openSmsReplyable : _chat.ChatEnabled;
    }
    /// <summary>Inbound-unassigned note above the feed.</summary>
    private bool _showClaimNote;

    public bool ShowClaimNote
    {
        get => _showClaimNote;
        private set => Set(ref _showClaimNote, value);
    }

    private string _threadTitle = string.Empty;
    public string ThreadTitle
    {
        get => _threadTitle;
        private set => Set(ref _threadTitle, value);
    }

    private string _composerText = string.Empty;
    public string ComposerText
    {
        get => _composerText;
        set => Set(ref _composerText, value);
    }

    private string _threadHint = string.Empty;
    public string ThreadHint
    {
        get => _threadHint;
        private set
        {
            // HasThreadHint is computed, so it is raised manually whenever the hint text really
            // changes.
            if (Set(ref _threadHint, value)) OnPropertyChanged(nameof(HasThreadHint));
        }
    }

    public bool HasThreadHint => _threadHint.Length > 0;

    private bool _composerVisible = true;
    public bool ComposerVisible
    {
        get => _composerVisible;
        private set => Set(ref _composerVisible, value);
    }

    private bool _showLoadEarlier;
    public bool ShowLoadEarlier
    {
        get => _showLoadEarlier;
        private set => Set(ref _showLoadEarlier, value);
    }

    public Command SendCommand { get; }
    public Command LoadEarlierCommand { get; }

    /// <summary>
    /// Number of messages held for the open thread, used as the server offset for the next older
    /// page; it also counts appended live and sent messages.
    /// </summary>
    private int _loadedCount;

    /// <summary>
    /// With showing false, the data refreshes without marking the view visible, so no unread flush
    /// happens.
    /// </summary>
    public async Task LoadAsync(bool showing = true)
    {
        HasChat = await _chat.HasChatAsync();
        if (showing) SetViewVisible(true);
        // Without chat, the list is emptied and forced back to the list pane, and the directory
        // and presence are not loaded.
        if (!HasChat)
        {
            Conversations.Clear();
            IsEmpty = true;
            IsNoMatch = false;
            SetPane("list");
            return;
        }

        // Live connection is ensured before the directory and list are read.
        await _chat.EnsureLiveAsync();
        _directory = await _data.GetContactsAsync();
        _presenceByExt.Clear();
        // Keyed by contact number; if two contacts share a number, the later one's presence wins.
        foreach (var contact in _directory) _presenceByExt[contact.Number] = contact.Presence;
        ApplyList();
    }

    /// <summary>
    /// Sets all thread state synchronously before the first await, so the pane switches at once and
    /// a second tap on another row replaces _openId before this load returns.
    /// </summary>
    public async Task OpenConversationAsync(ChatRow row)
    {
        _openId = row.Id;
        _openIsSms = row.IsSms;
        _openSmsReplyable = row.SmsReplyable;
        ApplyComposerGate();
        ShowClaimNote = row.IsSms && row.SmsUnassigned;
        ThreadTitle = row.Title;
        ThreadHint = string.Empty;
        Messages.Clear();
        ShowLoadEarlier = false;
        SetPane("thread");

        // Requests the newest 50 messages; a full page suggests that older ones exist.
        var history = row.IsSms
            ? await _chat.GetSmsMessagesAsync(row.Id, 50)
            : await _chat.GetMessagesAsync(row.Id, 50);
        // The user may have opened another thread mid-await. Compare the
        // conversation id and the thread type, since a chat and an SMS
        // conversation can share the same id.
        if (_openId != row.Id || _openIsSms != row.IsSms) return;
        if (history == null)
        {
            ShowHint("Couldn't load messages.");
            return;
        }

        // Page size is the starting offset for paging, so a first page of 50 makes the next
        // request start at 50.
        _loadedCount = history.Count;
        // Replaces rather than merges, because this is a fresh open and the previous thread's
        // entries must not leak in.
        _entries.Clear();
        _entries.AddRange(history);
        RebuildBubbles();
        // Exactly 50 shows the button, while 49 or fewer means the thread is fully loaded. A
        // thread of exactly 50 shows it once, and the next request then returns an empty page that
        // hides it.
        ShowLoadEarlier = history.Count == 50;

        // Join the conversation's live group so pushed messages reach this thread.
        if (!row.IsSms) _ = _chat.JoinLiveGroupAsync(row.Id);
        // Read is marked only for rows that showed unread, so opening a read thread makes no
        // server call.
        if (row.HasUnread)
            await (row.IsSms ? _chat.MarkSmsReadAsync(row.Id) : _chat.MarkReadAsync(row.Id));
    }

    private bool _loadingEarlier;

    /// <summary>
    /// Fetches the next older page at offset _loadedCount and prepends it. For example, with 50
    /// loaded, a reply of 30 older messages raises the count to 80 and hides the button because 30
    /// is under 50.
    /// </summary>
    private async Task LoadEarlierAsync()
    {
        // _loadingEarlier blocks a second fetch of the same offset while one is in flight, such as
        // a double tap.
        if (_openId == 0 || _loadingEarlier) return;
        // Captured before the await so the result can be matched against whatever thread is open
        // afterwards.
        var id = _openId;
        var sms = _openIsSms;
        _loadingEarlier = true;
        var older = sms
            ? await _chat.GetSmsMessagesAsync(id, 50, _loadedCount)
            : await _chat.GetMessagesAsync(id, 50, _loadedCount);
        _loadingEarlier = false;
        // If the user switched threads during the await, the page belongs to the old thread and is
        // dropped; an empty page also ends paging. A chat and an SMS thread can share an id.
        if (_openId != id || _openIsSms != sms || older == null || older.Count == 0)
        {
            ShowLoadEarlier = false;
            return;
        }

        _loadedCount += older.Count;
        // Messages that arrived live can shift server offsets, so ids already held are skipped
        // instead of being shown twice.
        var known = _entries.Select(m => m.Id).ToHashSet();
        _entries.InsertRange(0, older.Where(m => !known.Contains(m.Id)));
        // Prepending shifts every later bubble's day and sender grouping, so the whole bubble list
        // is rebuilt rather than inserted into.
        RebuildBubbles();
        ShowLoadEarlier = older.Count == 50;
    }

    private bool _sending;

    /// <summary>
    /// _sending blocks re-entry while a send is in flight, and the finally block always clears it,
    /// even when the send fails or returns early.
    /// </summary>
    private async Task SendAsync()
    {
        if (_sending || _openId == 0) return;
        var body = ComposerText.Trim();
        // Whitespace-only text is dropped without clearing the composer.
        if (body.Length == 0) return;
        // ComposerVisible already hides Send while the thread's gate is
        // down; re-check at send time too.
        if (_openIsSms && !_openSmsReplyable) return;
        if (!_openIsSms && !_chat.ChatEnabled) return;

        _sending = true;
        try
        {
            // Cleared before the network call so the user can start typing again; on failure the
            // original body is put back.
            ComposerText = string.Empty;
            // Server reply carries the persisted message — paint it straight
            // away instead of waiting on the next refresh tick.
            ChatSendOutcome outcome;
            if (_openIsSms)
            {
                outcome = await _chat.SendSmsAsync(_openId, body);
            }
            else
            {
                outcome = await _chat.SendAsync(_openId, body);
            }

            if (!outcome.Sent)
            {
                ComposerText = body;
                ShowHint(outcome.Error ?? "Couldn't send. Check your connection.");
                return;
            }

            // Once an SMS reply has been sent, the unassigned-inbound note above the feed is
            // hidden.
            if (_openIsSms) ShowClaimNote = false;

            var echoed = outcome.Message;
            // AppendEntry ignores ids already present, so if a live push delivers the same message
            // first, the echo adds nothing.
            if (echoed != null) AppendEntry(echoed);
        }
        finally
        {
            _sending = false;
        }
    }

    /// <summary>Attachments that aren't rendered as images open only in the
    /// web client.</summary>
    public void OnAttachmentTapped(ChatBubble bubble)
    {
        // Image bubbles with a loaded image do nothing here; a pending or failed image load also
        // reaches this hint because Image is still null.
        if (bubble.Image == null) ShowHint("Attachments open in the web client.");
    }

    /// <summary>Per-message copy action.</summary>
    public async Task CopyMessageAsync(ChatBubble bubble)
    {
        // Attachment-only messages have no body, so there is nothing to copy.
        if (!bubble.HasBody) return;
        try
        {
            // Clipboard failures are caught and reported through the thread hint instead of
            // propagating.
            await Clipboard.Default.SetTextAsync(bubble.Body);
            ShowHint("Message copied.");
        }
        catch (Exception)
        {
            ShowHint("Couldn't copy the message.");
        }
    }

    // MARK: Picker

    private string _pickerSearch = string.Empty;
    public string PickerSearch
    {
        get => _pickerSearch;
        set
        {
            if (Set(ref _pickerSearch, value)) ApplyPicker();
        }
    }

    private void OpenPicker()
    {
        // If the search is already empty Set raises nothing, so ApplyPicker is also called
        // directly to make sure the rows reflect the current directory.
        PickerSearch = string.Empty;
        ApplyPicker();
        SetPane("picker");
    }

    /// <summary>
    /// Tap a contact: reuse an existing DM (EnsureDmAsync returns the existing
    /// conversation instead of creating a duplicate), then open it.
    /// </summary>
    public async Task StartDmAsync(ChatPickerRow row)
    {
        // Null means the DM could not be ensured, and the picker stays open.
        var id = await _chat.EnsureDmAsync(row.Extension);
        if (id == null) return;  // fail quiet.
        // Refreshes the list first so a newly created DM appears behind the thread.
        ApplyList();
        // Built as a non-SMS, replyable, unread-free row, so the thread opens without a mark-read
        // call and the DM presence color comes from the picker row.
        await OpenConversationAsync(new ChatRow(id.Value, row.DisplayName, row.Initials, row.AvatarColor,
            true, row.PresenceColor, string.Empty, string.Empty, false, string.Empty, "Poppins", row.Extension, false,
            true, false));
    }

    // MARK: Channels

    private IReadOnlyList<ChatChannelEntry> _channels = Array.Empty<ChatChannelEntry>();

    public Command OpenChannelsCommand { get; }

    private bool _noJoinableChannels;
    public bool NoJoinableChannels
    {
        get => _noJoinableChannels;
        private set => Set(ref _noJoinableChannels, value);
    }

    /// <summary>
    /// Switches the pane before awaiting, so the channel view appears at once and fills when the
    /// fetch returns; a null result is treated as no channels.
    /// </summary>
    private async Task OpenChannelsAsync()
    {
        SetPane("channels");
        _channels = await _chat.GetChannelsAsync() ?? Array.Empty<ChatChannelEntry>();
        Channels.Clear();
        foreach (var channel in _channels)
        {
            // Member text is pluralized, for example 1 gives "1 member" and 3 gives "3 members".
            Channels.Add(new ChatChannelRow(channel.Id, channel.Name,
                channel.MemberCount == 1 ? "1 member" : $"{channel.MemberCount} members"));
        }

        NoJoinableChannels = Channels.Count == 0;
    }

    public async Task JoinChannelAsync(ChatChannelRow row)
    {
        // A false result leaves the user on the channel list.
        if (!await _chat.JoinChannelAsync(row.Id)) return;  // already a member or failed: fail quiet.
        ApplyList();
        // The synthetic row is a non-DM chat row with a transparent presence ring and no peer
        // extension.
        await OpenConversationAsync(new ChatRow(row.Id, row.Name, Format.Initials(row.Name),
            OperatorColors.Avatar(row.Name), false, Colors.Transparent, string.Empty, string.Empty, false,
            string.Empty, "Poppins", null, false, true, false));
    }

    // MARK: Live push

    /// <summary>Refresh the full list when memberships changed.</summary>
    private void OnConversationsChanged()
    {
        // Store events may fire off the UI thread, so collection updates are marshalled to the
        // main thread; the gate is re-applied because chat availability can change together with
        // memberships.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyList();
            ApplyComposerGate();
        });
    }

    private void OnMessagePosted(ChatLiveMessage e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Accepts only a chat message for the currently open chat thread while the thread pane
            // is showing; everything else is dropped here.
            if (_openIsSms || e.ConversationId != _openId || !IsThreadPane) return;
            AppendMessage(e);
            // Mark read now that the live message is on screen, but only while
            // the view is visible and the window focused.
            if (e.FromExtension != _chat.MyExtension && _viewVisible && _windowActive)
                _chat.MarkReadAsync(_openId);
        });
    }

    /// <summary>An SMS push reloads the latest page of the open thread and
    /// appends what is new.</summary>
    private void OnSmsMessagePosted(SmsLiveMessage e)
    {
        // The push itself is not appended; the newest page is refetched and AppendEntry skips ids
        // already held, so only unseen messages are added.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (!_openIsSms || e.ConversationId != _openId || !IsThreadPane) return;
            var id = _openId;
            var history = await _chat.GetSmsMessagesAsync(id);
            // Re-checked after the await because the user may have left or switched threads in the
            // meantime.
            if (history == null || !_openIsSms || _openId != id) return;
            foreach (var entry in history) AppendEntry(entry);
            if (_viewVisible && _windowActive) _chat.MarkSmsReadAsync(id);
        });
    }

    /// <summary>
    /// Updates the delivery status in both the entry list and the painted bubble; unknown message
    /// ids are ignored.
    /// </summary>
    private void OnSmsStatusChanged(SmsLiveStatus e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!_openIsSms || e.ConversationId != _openId) return;
            var index = _entries.FindIndex(m => m.Id == e.ChatMessageId);
            if (index < 0) return;

            // Entries and bubbles are records, so they are replaced with updated copies; replacing
            // an item in the ObservableCollection makes the bound row repaint.
            _entries[index] = _entries[index] with { SmsStatus = e.Status };
            for (var i = 0; i < Messages.Count; i++)
            {
                if (Messages[i].Id == e.ChatMessageId)
                    Messages[i] = Messages[i] with { SmsStatusText = e.Status };
            }

            // A carrier rejection reports "Failed" with the reason in Error.
            if (e.Status == "Failed" && e.Error?.Length > 0)
                ShowHint("Not delivered: " + e.Error);
        });
    }

    /// <summary>Another member changed the open SMS conversation: close the
    /// thread so reopening it reloads it. Ignored when this user made the
    /// change themselves.</summary>
    private void OnSmsConversationChanged(SmsLiveConversationChange e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!_openIsSms || e.ConversationId != _openId || !IsThreadPane) return;
            // Changes made by this user, compared case-insensitively by extension, keep the thread
            // open.
            if (string.Equals(e.ByExtension, _chat.MyExtension, StringComparison.OrdinalIgnoreCase)) return;
            CloseSubPane();
        });
    }

    private void OnReadReceipt(long conversationId, string readerExtension)
    {
    }

    /// <summary>PresenceChanged: patch the cached presence in place and
    /// refresh the list when a peer's presence changed.</summary>
    private void OnHubPresenceChanged(string extension, bool online)
    {
        // Only extensions present in the directory map are tracked. Going online turns Offline
        // into Available and keeps any other cached presence; going offline always gives Offline.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!_presenceByExt.TryGetValue(extension, out var presence)) return;
            var next = online
                ? (presence == Presence.Offline ? Presence.Available : presence)
                : Presence.Offline;
            // An unchanged presence skips the list rebuild.
            if (next == presence) return;
            _presenceByExt[extension] = next;
            ApplyList();
        });
    }

    /// <summary>Mark the open thread read if it's now actually on screen
    /// and focused — called on every transition that can flip that
    /// condition.</summary>
    private void FlushOpenThreadUnread()
    {
        // All four conditions must hold: thread pane, a thread open, view visible and window
        // active.
        if (!IsThreadPane || _openId == 0 || !_viewVisible || !_windowActive) return;
        var id = _openId;
        if (_openIsSms)
        {
            // A mark-read call is made only when the store still shows unread messages, so
            // repeated flushes are cheap.
            var conversation = _chat.SmsConversations.FirstOrDefault(c => c.Id == id);
            if (conversation is { UnreadCount: > 0 }) _chat.MarkSmsReadAsync(id);
        }
        else
        {
            var conversation = _chat.Conversations.FirstOrDefault(c => c.Id == id);
            if (conversation is { UnreadCount: > 0 }) _chat.MarkReadAsync(id);
        }
    }

    // MARK: Mapping

    private void ApplyList()
    {
        var directConversations = _chat.Conversations;
        var smsConversations = _chat.SmsConversations;
        // Search is case-insensitive and matches the title or peer extension for chat, or the
        // display name or number for SMS.
        var q = _search.Trim();
        // Archived conversations are dropped only from the direct list. Direct entries without a
        // last-message time sort as DateTime.MinValue, so they fall to the bottom of the merged
        // list, newest first.
        var rows = directConversations
            .Where(c => !c.Archived)
            // Filter index 1 = unread only.
            .Where(c => _filterIndex != 1 || c.UnreadCount > 0)
            .Where(c => q.Length == 0
                || c.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (c.PeerExtension?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
            .Select(c => (Row: MapRow(c), LastMessageAt: c.LastMessageAt ?? DateTime.MinValue))
            .Concat(
                smsConversations
                    // Filter index 1 = unread only.
                    .Where(c => _filterIndex != 1 || c.UnreadCount > 0)
                    .Where(c => q.Length == 0
                        || c.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || c.ExternalNumber.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .Select(c => (Row: MapSmsRow(c), c.LastMessageAt))
            )
            .OrderByDescending(x => x.LastMessageAt)
            .Select(x => x.Row)
            .ToList();

        Conversations.Clear();
        foreach (var row in rows) Conversations.Add(row);

        // Counts the unfiltered store lists, so IsNoMatch means conversations exist but the
        // search, the filter or archiving hides them all, while IsEmpty means there are none at
        // all.
        var any = directConversations.Count > 0 || smsConversations.Count > 0;
        IsEmpty = !HasChat || !any;
        IsNoMatch = any && rows.Count == 0;
    }

    /// <summary>
    /// Builds the list row for an SMS conversation. An unread count over 99 shows as "99+", for
    /// example 150 shows "99+" and 7 shows "7".
    /// </summary>
    private ChatRow MapSmsRow(SmsConversationEntry c)
    {
        // A label that's really the contact's number shows the # avatar instead
        // of initials.
        var title = c.DisplayName.Length > 0 ? c.DisplayName : c.ExternalNumber;
        // Also true when the display name happens to equal the number, which selects the # avatar
        // and a monospace font.
        var numberTitle = title == c.ExternalNumber;

        // Unread rows use the medium font regardless of title type. The avatar color is keyed on
        // the phone number, so it stays stable if the display name changes.
        return new ChatRow(c.Id, title,
            numberTitle ? "#" : Format.Initials(title),
            OperatorColors.Avatar(c.ExternalNumber), false, Colors.Transparent,
            c.LastMessagePreview, Format.Relative(AsLocal(c.LastMessageAt)),
            c.UnreadCount > 0, c.UnreadCount > 99 ? "99+" : c.UnreadCount.ToString(),
            c.UnreadCount > 0 ? "PoppinsMedium" : numberTitle ? "GeistMono" : "Poppins",
            null, true, c.Replyable, c.Unassigned);
    }

    /// <summary>
    /// DM avatars carry the peer's presence ring. A conversation without a
    /// title falls back to the peer's extension.
    /// </summary>
    private ChatRow MapRow(ChatConversationEntry c)
    {
        // A DM needs both the Direct type and a non-empty peer extension; otherwise no presence
        // ring is shown.
        var isDm = c.Type == "Direct" && c.PeerExtension?.Length > 0;
        // A peer missing from the directory map shows as Offline.
        var presence = isDm && _presenceByExt.TryGetValue(c.PeerExtension!, out var p) ? p : Presence.Offline;
        var title = c.Title.Length > 0 ? c.Title : (c.PeerExtension ?? "Conversation");
        return new ChatRow(c.Id, title, Format.Initials(title),
            OperatorColors.Avatar(c.PeerExtension ?? title),
            isDm, OperatorColors.Presence(presence),
            c.LastMessagePreview,
            c.LastMessageAt is { } at ? Format.Relative(AsLocal(at)) : string.Empty,
            c.UnreadCount > 0, c.UnreadCount > 99 ? "99+" : c.UnreadCount.ToString(),
            c.UnreadCount > 0 ? "PoppinsMedium" : "Poppins",
            c.PeerExtension, false, true, false);
    }

    /// <summary>
    /// Raw messages of the open thread in display order; Messages is always derived from this list.
    /// </summary>
    private readonly List<ChatMessageEntry> _entries = new();

    /// <summary>
    /// Day and sender of the last bubble built, used to decide when MakeBubble shows a day header
    /// or a sender label; RebuildBubbles resets both.
    /// </summary>
    private DateTime _lastBubbleDay = DateTime.MinValue;

    private string? _lastBubbleFrom;

    private void RebuildBubbles()
    {
        Messages.Clear();
        _lastBubbleDay = DateTime.MinValue;
        _lastBubbleFrom = null;
        foreach (var m in _entries) Messages.Add(MakeBubble(m));
        // Rebuilt bubbles start without images, so loads are started again and served from the
        // cache where possible.
        KickOffImageLoads();
    }

    private void AppendMessage(ChatLiveMessage e)
    {
        AppendEntry(new ChatMessageEntry
        {
            Id = e.MessageId,
            ConversationId = e.ConversationId,
            FromExtension = e.FromExtension,
            FromDisplayName = e.FromDisplayName,
            Body = e.Body,
            SentAt = e.SentAt,
            AttachmentId = e.AttachmentId,
        });
    }

    /// <summary>
    /// One place the entry list and the painted bubbles grow together, so the
    /// day and sender tracking used for sender labels stays in step with the
    /// Messages collection.
    /// </summary>
    private void AppendEntry(ChatMessageEntry entry)
    {
        // The id dedup is what lets sent echoes, live pushes and SMS refetches all feed this one
        // method without duplicates.
        if (_entries.Any(m => m.Id == entry.Id)) return;
        _entries.Add(entry);
        Messages.Add(MakeBubble(entry));
        // Keeps the paging offset in step with messages that did not come from a page fetch.
        _loadedCount++;
        KickOffImageLoads();
    }

    /// <summary>
    /// Must be called in display order, because it reads and updates the last day and sender state.
    /// </summary>
    private ChatBubble MakeBubble(ChatMessageEntry m)
    {
        var sent = AsLocal(m.SentAt);
        var mine = m.FromExtension == _chat.MyExtension;
        // Day is compared in local time, so a day header appears whenever the local date differs
        // from the previous bubble's.
        var newDay = sent.Date != _lastBubbleDay;
        // Sender labels only in group threads, never on the user's own messages.
        var isGroupThread = !_openIsSms && _chat.Conversations.FirstOrDefault(c => c.Id == _openId) is { MemberCount: > 2 };
        // Groups are threads with more than two members. For example, on one day, others' messages
        // from A, A, then B label the first A and the B but not the second A.
        var showSender = isGroupThread && !mine && (newDay || _lastBubbleFrom != m.FromExtension);
        _lastBubbleDay = sent.Date;
        _lastBubbleFrom = m.FromExtension;

        string? attachmentLine = null;
        if (m.AttachmentId.HasValue)
        {
            // No name gives "Attachment"; a name with a size gives something like "report.pdf ·
            // 1.5 KB"; a name without a size gives the name alone.
            attachmentLine = m.AttachmentName is not { Length: > 0 }
                ? "Attachment"
                : m.AttachmentSize is { } size
                    ? $"{m.AttachmentName} · {SizeText(size)}"
                    : m.AttachmentName;
        }

        // Times render in 24-hour form. SMS status text is shown only on the user's own messages,
        // with a null status shown as empty.
        return new ChatBubble(
            m.Id, mine, m.Body, m.Body.Length > 0, sent.ToString("HH:mm"),
            newDay, DayText(sent), showSender,
            m.FromDisplayName is { Length: > 0 } ? m.FromDisplayName! : m.FromExtension,
            OperatorColors.Get(mine ? "OpAccentSoft" : "OpSurface"),
            mine ? Microsoft.Maui.Controls.LayoutOptions.End : Microsoft.Maui.Controls.LayoutOptions.Start,
            attachmentLine != null, attachmentLine ?? string.Empty, m.AttachmentId,
            m.AttachmentId.HasValue && LooksLikeImage(m.AttachmentName), null,
            mine ? (m.SmsStatus ?? "") : "");
    }

    /// <summary>Download and render each image attachment once.</summary>
    private void KickOffImageLoads()
    {
        // Copied to a list because LoadImageAsync later replaces items in Messages.
        foreach (var bubble in Messages.Where(b => b.IsImageAttachment && b.Image == null).ToList())
        {
            // Loads are fire-and-forget; each one patches Messages on completion.
            _ = LoadImageAsync(bubble.AttachmentId!.Value);
        }
    }

    private async Task LoadImageAsync(int attachmentId)
    {
        // Bytes are cached by attachment id, so a rebuild of the bubbles reuses them instead of
        // downloading again; a failed fetch is not cached and is retried next time.
        if (!_attachmentCache.TryGetValue(attachmentId, out var data))
        {
            var fetched = await _chat.GetAttachmentAsync(attachmentId);
            if (fetched == null) return;
            _attachmentCache[attachmentId] = data = fetched;
        }

        // The file name only suggested an image; a non-image content type leaves the bubble
        // showing its text line.
        if (!data.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return;

        var bytes = data.Bytes;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            for (var i = 0; i < Messages.Count; i++)
            {
                if (Messages[i].AttachmentId == attachmentId && Messages[i].Image == null)
                {
                    // The stream factory opens a fresh MemoryStream over the cached bytes on each
                    // call, so the image can be read more than once.
                    Messages[i] = Messages[i] with { Image = ImageSource.FromStream(() => new MemoryStream(bytes)) };
                }
            }
        });
    }

    private void ApplyPicker()
    {
        var q = _pickerSearch.Trim();
        PickerRows.Clear();
        // Excludes the user's own extension, and matches the search case-insensitively on name or
        // number, sorted by display name ignoring case.
        var rows = _directory
            .Where(c => c.Number != _chat.MyExtension)
            .Where(c => q.Length == 0
                || c.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Number.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase);
        foreach (var contact in rows)
        {
            PickerRows.Add(new ChatPickerRow(contact.Number, contact.DisplayName,
                Format.Number(contact.Number), contact.Initials,
                OperatorColors.Avatar(contact.Number), OperatorColors.Presence(contact.Presence)));
        }
    }

    // MARK: Hints

    private int _hintSerial;

    /// <summary>
    /// Each hint takes a serial number, and its 3.5-second timer clears the text only if no newer
    /// hint has replaced it. For example, a second hint 2 seconds after the first keeps its own
    /// full 3.5 seconds.
    /// </summary>
    private void ShowHint(string text)
    {
        var serial = ++_hintSerial;
        ThreadHint = text;
        _ = MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Task.Delay(3500);
            if (_hintSerial == serial) ThreadHint = string.Empty;
        });
    }

    // MARK: Helpers

    private static DateTime AsLocal(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();

    /// <summary>
    /// Gives "Today", "Yesterday" or a short weekday, month and day for older dates.
    /// </summary>
    private static string DayText(DateTime local)
    {
        if (local.Date == DateTime.Today) return "Today";
        if (local.Date == DateTime.Today.AddDays(-1)) return "Yesterday";
        return local.ToString("ddd, MMM d");
    }

    /// <summary>
    /// Uses binary units with at most one decimal: 500 gives "500 B", 1536 gives "1.5 KB" and
    /// 3145728 gives "3 MB".
    /// </summary>
    private static string SizeText(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / 1024.0 / 1024.0:0.#} MB",
    };

    /// <summary>
    /// Decides by file extension only, ignoring case; a null or extensionless name is not treated
    /// as an image.
    /// </summary>
    private static bool LooksLikeImage(string? fileName)
    {
        var ext = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp";
    }
}
