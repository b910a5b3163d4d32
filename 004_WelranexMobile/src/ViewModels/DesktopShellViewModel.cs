/*
 * Drives the desktop shell's rail, own presence, queue toggle, SIP pill, call strip and BLF key
 * grid from several shared services. The constructor subscribes to the call-state cache, chat
 * store, UI state, tunnel session and reconnect supervisor, and most of those handlers hop to the
 * main thread before touching bound properties. LoadAsync runs one refresh, and StartRefresh
 * repeats it on the main thread every 25 seconds until StopRefresh is called. A refresh loads
 * identity once, then re-reads whether live feeds exist, the badge counts and the BLF keys.
 * Presence and queue writes show the new value first and put the old one back when the PBX write
 * returns null.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// State for the windowed desktop shell: the highlighted section, the rail
/// badges, the user's own identity and presence, queue login, the SIP status
/// line, the call-state strip and the BLF key panel.
///
/// Own presence stays purely local while no live feeds are available (stock
/// PBX). Once live feeds are available, picking a preset is pushed to the PBX
/// and the pick is reverted if that write fails.
/// </summary>
public sealed class DesktopShellViewModel : ViewModelBase
{
    /// <summary>
    /// Delay before each refresh tick in StartRefresh. The wait comes before the refresh, so the
    /// first tick lands 25 seconds after start; LoadAsync covers the initial load.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(25);

    private readonly IPbxData _data;
    private readonly DesktopUiState _ui;
    private readonly TunnelSession _session;
    private readonly TunnelReconnectSupervisor _supervisor;
    private readonly Services.ConfigStore _store;
    private readonly ChatStore _chat;
    private readonly CallStateCache _calls;
    private int _missedCount;
    private int _unheardCount;
    private CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Re-entrancy guard for HandleBlfKeyAsync. It is set on entry and cleared in its finally, so
    /// clicks that arrive while an earlier click is still awaiting are dropped.
    /// </summary>
    private bool _blfActionBusy;
    /// <summary>
    /// Set before the identity load, not after it succeeds, so a missing or failing stored config
    /// is not retried on later ticks.
    /// </summary>
    private bool _identityLoaded;
    /// <summary>
    /// Last BLF key list fetched, compared with SequenceEqual so rows are rebuilt only when it
    /// changes. It starts empty, so the first non-empty fetch always rebuilds.
    /// </summary>
    private IReadOnlyList<BlfKeyItem> _blfKeys = Array.Empty<BlfKeyItem>();
    private string _activeSection = "dialer";

    public DesktopShellViewModel(
        IPbxData data,
        DesktopUiState ui,
        TunnelSession session,
        TunnelReconnectSupervisor supervisor,
        Services.ConfigStore store,
        ChatStore chat,
        CallStateCache calls)
    {
        _data = data;
        _ui = ui;
        _session = session;
        _supervisor = supervisor;
        _store = store;
        _chat = chat;
        _calls = calls;
        // Repaint the BLF rows as soon as a new call-state snapshot lands,
        // hopping to the main thread before touching the rows.
        _calls.Changed += () => MainThread.BeginInvokeOnMainThread(RebuildBlfRows);
        // Shell chat icon: mirror ChatStore's unread total on the main thread.
        _chat.UnreadChanged += () => MainThread.BeginInvokeOnMainThread(
            () => ChatUnreadCount = _chat.UnreadTotal);
        // BlfDisplayMode triggers a rebuild rather than a notification, because each row's text
        // and font are fixed when the row is built.
        _ui.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DesktopUiState.ShowBlfPanel))
            {
                OnPropertyChanged(nameof(ShowBlfPanel));
                OnPropertyChanged(nameof(ShowBlfStrip));
            }
            else if (e.PropertyName == nameof(DesktopUiState.BlfDisplayMode))
            {
                RebuildBlfRows();
            }
            else if (e.PropertyName == nameof(DesktopUiState.OwnPresenceKey))
            {
                OnPropertyChanged(nameof(PresenceKey));
                OnPropertyChanged(nameof(PresenceDotColor));
            }
            else if (e.PropertyName == nameof(DesktopUiState.StatusNote))
            {
                OnPropertyChanged(nameof(PresenceNote));
            }
        };
        // Rail SIP pill reads the shared TunnelSession + supervisor state.
        _session.StatusChanged += _ =>
            MainThread.BeginInvokeOnMainThread(RefreshSipStatus);
        _supervisor.Changed += () =>
            MainThread.BeginInvokeOnMainThread(RefreshSipStatus);
        // Seeds the pill once, since no status event may fire until the connection state next
        // changes.
        RefreshSipStatus();
        // Call-state strip follows the session's call state.
        _session.CallStateChanged += (_, __) =>
            MainThread.BeginInvokeOnMainThread(UpdateCallStrip);
        // Routes to the in-call page, escaping the remote number into the query. For example, "+44
        // 1" becomes "incall?number=%2B44%201". An empty or null number opens plain "incall".
        OpenCallCommand = new Command(async () =>
        {
            var remote = _session.RemotePartyNumber;
            var route = remote is { Length: > 0 }
                ? $"incall?number={Uri.EscapeDataString(remote)}"
                : "incall";
            await Shell.Current.GoToAsync(route);
        });
        CallStripHangupCommand = new Command(async () => await _session.HangupAsync());
    }

    public ObservableCollection<BlfKeyRow> BlfKeys { get; } = new ObservableCollection<BlfKeyRow>();

    /// <summary>Mirrors the shared BLF panel toggle.</summary>
    public bool ShowBlfPanel => _ui.ShowBlfPanel;

    /// <summary>The key strip's visibility — shown only while the panel is
    /// on and there are rows to show.</summary>
    public bool ShowBlfStrip => ShowBlfPanel && BlfKeys.Count > 0;

    /// <summary>
    /// Setter only. It raises all eight section flags, but only when the value actually changes,
    /// because Set returns false for the same section.
    /// </summary>
    public string ActiveSection
    {
        set
        {
            if (Set(ref _activeSection, value))
            {
                OnPropertyChanged(nameof(DialerActive));
                OnPropertyChanged(nameof(ContactsActive));
                OnPropertyChanged(nameof(DirectoryActive));
                OnPropertyChanged(nameof(HistoryActive));
                OnPropertyChanged(nameof(ChatActive));
                OnPropertyChanged(nameof(VoicemailActive));
                OnPropertyChanged(nameof(SettingsActive));
                OnPropertyChanged(nameof(MoreActive));
            }
        }
    }

    public bool DialerActive => _activeSection == "dialer";
    public bool ContactsActive => _activeSection == "contacts";
    public bool DirectoryActive => _activeSection == "directory";
    public bool ChatActive => _activeSection == "chat";
    public bool HistoryActive => _activeSection == "history";
    public bool VoicemailActive => _activeSection == "voicemail";
    public bool SettingsActive => _activeSection == "settings";
    /// <summary>
    /// The More tab covers two sections, so it lights for either "meet" or "recordings".
    /// </summary>
    public bool MoreActive => _activeSection is "meet" or "recordings";

    // ── Manager panel / phone pairing ────────────────────────────────────
    // Both hand off to the store's system paths.
    private Command? _openManagerPanel;
    public Command OpenManagerPanelCommand => _openManagerPanel ??= new Command(async () =>
        await _store.OpenSystemPathAsync("/panel"));

    private Command? _pairPhone;
    public Command PairPhoneCommand => _pairPhone ??= new Command(async () =>
        await _store.OpenSystemPathAsync("/app/authorize"));
    /// <summary>
    /// Private setters back the rail badges. Each one raises its Has and Badge properties only on a
    /// real change.
    /// </summary>
    private int MissedCount { set { if (Set(ref _missedCount, value)) { OnPropertyChanged(nameof(HasMissed)); OnPropertyChanged(nameof(MissedBadge)); } } }
    private int UnheardCount { set { if (Set(ref _unheardCount, value)) { OnPropertyChanged(nameof(HasUnheard)); OnPropertyChanged(nameof(UnheardBadge)); } } }
    private int _chatUnreadCount;
    private int ChatUnreadCount { set { if (Set(ref _chatUnreadCount, value)) { OnPropertyChanged(nameof(HasChatUnread)); OnPropertyChanged(nameof(ChatBadge)); } } }

    public bool HasMissed => _missedCount > 0;
    public bool HasUnheard => _unheardCount > 0;
    public bool HasChatUnread => _chatUnreadCount > 0;
    /// <summary>
    /// Counts above 99 are capped: 100 shows "99+", while 99 shows "99".
    /// </summary>
    public string MissedBadge => _missedCount > 99 ? "99+" : _missedCount.ToString();
    public string UnheardBadge => _unheardCount > 99 ? "99+" : _unheardCount.ToString();
    public string ChatBadge => _chatUnreadCount > 99 ? "99+" : _chatUnreadCount.ToString();

    public string DisplayName { get; private set => Set(ref field, value); } = string.Empty;
    public string Initials { get; private set => Set(ref field, value); } = string.Empty;
    /// <summary>
    /// Has no change notification of its own, so LoadIdentityAsync raises it by hand after
    /// assigning it.
    /// </summary>
    public Color AvatarColor { get; private set; } = Colors.Transparent;
    private bool _hasIdentity;
    public bool HasIdentity
    {
        get => _hasIdentity;
        private set { if (Set(ref _hasIdentity, value)) OnPropertyChanged(nameof(HasNoIdentity)); }
    }
    public bool HasNoIdentity => !_hasIdentity;
    public string Extension { get; private set => Set(ref field, value); } = string.Empty;

    // ── Own presence (rail You line) ─────────────────────────────────────
    /// <summary>The selected presence preset key, bound to the presence
    /// swatches.</summary>
    public string PresenceKey => _ui.OwnPresenceKey;

    /// <summary>The free-text half of "My presence".</summary>
    public string PresenceNote { get => _ui.StatusNote; set => _ui.StatusNote = value; }

    /// <summary>
    /// Starts true, so presence stays local until the first refresh reports live feeds.
    /// </summary>
    public bool IsPresenceLocal { get; private set => Set(ref field, value); } = true;

    /// <summary>
    /// Maps a swatch key to the PBX profile name that is sent. Any key not listed, including
    /// "available", falls through to "Available".
    /// </summary>
    private static string PresenceProfile(string key) => key switch
    {
        "away" => "Away",
        "dnd" => "Out of office",
        "lunch" => "Custom 1",
        "trip" => "Custom 2",
        _ => "Available",
    };

    private Command? _setPresence;
    public Command SetPresenceCommand => _setPresence ??= new Command<string>(async key => await SetPresenceAsync(key));

    /// <summary>
    /// Ignores a null or empty key and a re-pick of the current key. Setting OwnPresenceKey raises
    /// the UI state change, which the constructor relays to PresenceKey and PresenceDotColor.
    /// </summary>
    private async Task SetPresenceAsync(string? key)
    {
        if (key is not { Length: > 0 } || key == _ui.OwnPresenceKey) return;
        var previous = _ui.OwnPresenceKey;
        _ui.OwnPresenceKey = key;                       // optimistic
        if (IsPresenceLocal) return;                    // local-only on stock PBX
        // An empty note is sent as null rather than as an empty string.
        var note = _ui.StatusNote is { Length: > 0 } n ? n : null;
        // Success means a non-null result. A null result restores the key that was showing before
        // the pick.
        var ok = (await _data.SetPresenceAsync(PresenceProfile(key), note)) is not null;
        if (!ok) _ui.OwnPresenceKey = previous;         // revert the optimistic pick
    }

    // ── Queue login ─────────────────────────────────────────────────────
    // Hidden unless the account is a member of at least one queue.

    private bool _hasQueues;
    public bool HasQueues
    {
        get => _hasQueues;
        private set => Set(ref _hasQueues, value);
    }

    private string _queueNamesText = string.Empty;
    public string QueueNamesText
    {
        get => _queueNamesText;
        private set => Set(ref _queueNamesText, value);
    }

    private bool _queueLoggedIn;
    private bool _applyingQueueState;
    public bool QueueLoggedIn
    {
        get => _queueLoggedIn;
        set
        {
            // Set returns false when the value is unchanged, so no write is made.
            // _applyingQueueState stops values that came from the PBX from being written back to
            // it.
            if (!Set(ref _queueLoggedIn, value) || _applyingQueueState) return;
            _ = WriteQueueStateAsync(value);
        }
    }

    /// <summary>Refreshes queue names and the logged-in state.</summary>
    public async Task RefreshQueueStateAsync()
    {
        var state = await _data.GetQueueStateAsync();
        // The null-conditional comparison yields false when the state or its queue list is null,
        // so the toggle is hidden in that case.
        HasQueues = state?.Queues?.Count > 0;
        // When the fetch returns null, the names and the login state keep their previous values.
        if (state is not null) ApplyQueueState(state);
    }

    private async Task WriteQueueStateAsync(bool loggedIn)
    {
        // A null result flips the toggle back. Because Set only passes changed values, !loggedIn
        // is exactly the value the toggle held before the user flipped it.
        var confirmed = await _data.SetQueueLoggedInAsync(loggedIn);
        if (confirmed is not null) ApplyQueueState(confirmed);
        else ApplyQueueLoggedIn(!loggedIn);
    }

    private void ApplyQueueState(PbxQueueState state)
    {
        QueueNamesText = state.DisplayNames;
        ApplyQueueLoggedIn(state.LoggedIn);
    }

    private void ApplyQueueLoggedIn(bool loggedIn)
    {
        // Brackets the setter so that the assignment updates the binding without starting another
        // PBX write.
        _applyingQueueState = true;
        QueueLoggedIn = loggedIn;
        _applyingQueueState = false;
    }

    /// <summary>Pushes the free-text note together with the current presence
    /// profile, unless presence is local.</summary>
    public async Task CommitPresenceNoteAsync()
    {
        // The write result is discarded, so a failed note update leaves the local note as typed,
        // with no revert.
        if (IsPresenceLocal) return;
        var note = _ui.StatusNote is { Length: > 0 } n ? n : null;
        _ = await _data.SetPresenceAsync(PresenceProfile(_ui.OwnPresenceKey), note);
    }

    /// <summary>
    /// Shows the muted token unless the session is both connected and registered. It is re-raised
    /// when the own key changes and at the end of each refresh.
    /// </summary>
    public Color PresenceDotColor =>
        OperatorColors.Get(_session.IsConnected && _session.IsRegistered
            ? PresenceToken(_ui.OwnPresenceKey) : "OpMutedSoft");

    /// <summary>
    /// Uses the same key set as PresenceProfile. Unknown keys map to the success colour, matching
    /// the "Available" fallback.
    /// </summary>
    internal static string PresenceToken(string key) => key switch
    {
        "away" => "OpWarning",
        "dnd" => "OpErrorInk",
        "lunch" => "OpPurple",
        "trip" => "OpTeal",
        _ => "OpSuccessInk",
    };

    // ── Shell SIP line (rail) ─────────────────────────────────────────────
    public bool IsSipReady { get; private set => Set(ref field, value); }
    public string SipStatusShort { get => _sipStatusShort; private set => Set(ref _sipStatusShort, value); }
    private string _sipStatusShort = "OFFLINE";

    /// <summary>
    /// The checks run in order. Connected and registered gives READY; connected but not registered
    /// gives CONNECTING…; not connected with a retry scheduled gives RECONNECTING…; anything else
    /// is OFFLINE. Registered but disconnected is therefore never READY.
    /// </summary>
    private void RefreshSipStatus()
    {
        IsSipReady = _session.IsConnected && _session.IsRegistered;
        SipStatusShort = IsSipReady
            ? "READY"
            : _session.IsConnected
                ? "CONNECTING…"
                : _supervisor.IsRetryScheduled
                    ? "RECONNECTING…"
                    : "OFFLINE";
    }

    // ── Call-state strip ─────────────────────────────────────────────────
    public bool IsCallStripVisible { get; private set => Set(ref field, value); }
    public string CallStripName { get; private set => Set(ref field, value); } = string.Empty;
    public string CallStripTimer { get; private set => Set(ref field, value); } = string.Empty;
    private CancellationTokenSource? _callStripCts;
    public Command OpenCallCommand { get; }
    public Command CallStripHangupCommand { get; }

    /// <summary>
    /// The name falls back from the remote party name, to the formatted remote number, to "Active
    /// call". It is only rewritten while a call is live, but the strip is hidden otherwise.
    /// </summary>
    private void UpdateCallStrip()
    {
        var live = _session.HasActiveCall;
        if (live)
        {
            CallStripName = _session.RemotePartyName
                ?? (_session.RemotePartyNumber is { Length: > 0 } n
                    ? Format.Number(n)
                    : "Active call");
            StartCallStripTimer();
        }
        else
        {
            StopCallStripTimer();
        }
        IsCallStripVisible = live;
    }

    /// <summary>
    /// Only one ticker runs at a time, so repeated call-state events during a call don't stack
    /// loops.
    /// </summary>
    private void StartCallStripTimer()
    {
        if (_callStripCts is not null)
        {
            return;
        }
        var cts = new CancellationTokenSource();
        _callStripCts = cts;
        // The loop runs on the main thread and updates the label every 500 ms. It shows "…" until
        // the session reports when the call was answered.
        _ = MainThread.InvokeOnMainThreadAsync(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                CallStripTimer = _session.CallAnsweredAt is { } answered
                    ? Format.CallTimer(DateTimeOffset.Now - answered)
                    : "…";
                try { await Task.Delay(500, cts.Token); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>
    /// The field is cleared before cancelling, so a later StartCallStripTimer can begin a fresh
    /// ticker. Cancel ends the loop's pending delay through OperationCanceledException.
    /// </summary>
    private void StopCallStripTimer()
    {
        var cts = _callStripCts;
        _callStripCts = null;
        if (cts is null)
        {
            return;
        }
        cts.Cancel();
        cts.Dispose();
        CallStripTimer = string.Empty;
    }

    /// <summary>
    /// One immediate refresh, separate from the periodic loop.
    /// </summary>
    public Task LoadAsync() => RefreshAsync();

    /// <summary>Re-runs the refresh every 25 seconds until stopped.</summary>
    public void StartRefresh()
    {
        if (_refreshCts is not null)
        {
            return;
        }
        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        // The loop runs on the thread pool and marshals each refresh to the main thread.
        // Exceptions other than cancellation are swallowed so that one failed refresh doesn't end
        // the loop.
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(RefreshEvery, cts.Token);
                    await MainThread.InvokeOnMainThreadAsync(RefreshAsync);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // next tick retries
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Cancels the pending delay. A refresh already running on the main thread is not interrupted,
    /// because RefreshAsync takes no token.
    /// </summary>
    public void StopRefresh()
    {
        var cts = _refreshCts;
        _refreshCts = null;
        if (cts is null)
        {
            return;
        }
        cts.Cancel();
        cts.Dispose();
    }

    /// <summary>Click a BLF key. With no call up it dials the key's number,
    /// through the desk phone when that is the chosen dial device and live
    /// feeds are available, otherwise through the registered session. With a
    /// call up and no consult call yet, it starts an attended transfer or,
    /// unless <see cref="DesktopUiState.BlfTransferMethod"/> is Attended,
    /// blind-transfers at once.</summary>
    public async Task HandleBlfKeyAsync(BlfKeyRow row)
    {
        if (_blfActionBusy)
        {
            return;
        }
        _blfActionBusy = true;
        try
        {
            if (_session.HasActiveCall)
            {
                if (_session.HasConsultCall)
                {
                    // While a consult call already exists, a key press is
                    // inert.
                    return;
                }
                // For an attended transfer, the in-call page is opened before the consult starts
                // on the key's number.
                if (_ui.BlfTransferMethod == BlfTransferMethod.Attended)
                {
                    await EnsureInCallStageAsync();
                    _session.StartConsultAsync(row.Number);
                }
                else
                {
                    await _session.BlindTransferAsync(row.Number);
                }
                return;
            }
            // Desk-phone dialling needs live feeds; IsPresenceLocal is the inverse of the last
            // live-feeds check. Otherwise the click falls through to the softphone path.
            if (_ui.DialDevice == DialDevice.DeskPhone && !IsPresenceLocal)
            {
                await _data.CtiDialAsync(row.Number);
                return;
            }
            // With no registered session the click does nothing. When registered, the app
            // navigates to the in-call page first and then places the call.
            if (_session.IsConnected && _session.IsRegistered)
            {
                await Shell.Current.GoToAsync($"incall?number={Uri.EscapeDataString(row.Number)}");
                _session.CallAsync(row.Number);
            }
        }
        finally
        {
            _blfActionBusy = false;
        }
    }

    /// <summary>Navigates to the in-call page unless it is already
    /// showing.</summary>
    private async Task EnsureInCallStageAsync()
    {
        // Without a current shell there is nowhere to navigate, so the method returns.
        if (Shell.Current is not { } shell)
        {
            return;
        }
        // A case-insensitive substring test on the current location decides whether the in-call
        // page is already up. When it is, the route is null and no navigation happens.
        var route = shell.CurrentState.Location.OriginalString.Contains("incall", StringComparison.OrdinalIgnoreCase)
            ? null
            : (_session.RemotePartyNumber is { Length: > 0 } n
                ? $"incall?number={Uri.EscapeDataString(n)}"
                : "incall");
        if (route is null)
        {
            return;
        }
        await shell.GoToAsync(route);
    }

    private async Task RefreshAsync()
    {
        // The identity branch runs once. The call strip is re-evaluated right after it, so an
        // already-live call shows without waiting for a call-state event.
        if (!_identityLoaded)
        {
            _identityLoaded = true;
            await LoadIdentityAsync();
            // Re-evaluate the strip once identity has loaded.
            UpdateCallStrip();
        }
        // Re-checked on every refresh, so presence can switch between local and PBX-backed from
        // one tick to the next.
        var hasLiveFeeds = await _data.HasLiveFeedsAsync();
        IsPresenceLocal = !hasLiveFeeds;
        var history = await _data.GetCallHistoryAsync();
        var voicemails = await _data.GetVoicemailsAsync();
        var keys = await _data.GetBlfKeysAsync();
        // The missed badge counts history entries flagged Missed, and the voicemail badge counts
        // entries not yet heard.
        MissedCount = history.Count(c => c.Missed);
        UnheardCount = voicemails.Count(v => !v.Heard);
        // Keep ChatStore's unread total fresh for the shell chat icon.
        await _chat.EnsureLiveAsync();
        ChatUnreadCount = _chat.UnreadTotal;
        // Element-wise comparison with the last list. Call-state changes repaint separately
        // through the cache's Changed event, so unchanged keys need no rebuild here.
        if (!keys.SequenceEqual(_blfKeys))
        {
            _blfKeys = keys;
            RebuildBlfRows();
        }
        // Re-raised on every tick so the dot follows session connectivity even when the key is
        // unchanged.
        OnPropertyChanged(nameof(PresenceDotColor));
    }

    private async Task LoadIdentityAsync()
    {
        StoredConfig? stored = null;
        // Any exception is treated as "no stored config". Identity then stays blank and
        // HasIdentity stays false.
        try { stored = await _store.LoadAsync(); }
        catch { /* unregistered — nothing to show yet */ }
        if (stored is null) return;

        var cfg = stored.Config;
        // A blank display name falls back to the extension. For example, " " with extension "201"
        // shows "201", and the initials are derived from "201".
        DisplayName = string.IsNullOrWhiteSpace(cfg.DisplayName) ? cfg.Extension : cfg.DisplayName;
        Extension = cfg.Extension;
        Initials = Format.Initials(DisplayName);
        AvatarColor = OperatorColors.Avatar(cfg.Extension);
        OnPropertyChanged(nameof(AvatarColor));
        HasIdentity = true;
    }

    private void RebuildBlfRows()
    {
        // Remembers whether rows existed before the clear, so ShowBlfStrip is raised only when
        // emptiness flips. Going from 0 to 3 rows raises it; going from 3 to 4 does not.
        var hadRows = BlfKeys.Count > 0;
        var initialsMode = _ui.BlfDisplayMode == BlfDisplayMode.Initials;
        BlfKeys.Clear();
        foreach (var k in _blfKeys)
        {
            var (dot, status) = BlfStatus(k);
            // Speed-dial keys take their dot/status from the call-state cache.
            var ringing = false;
            if (k.Kind == BlfKeyKind.SpeedDial)
            {
                // Only speed-dial keys consult the cache. "ringing" keeps the presence dot but
                // sets the ringing flag, "oncall" and "held" replace both dot and status, and any
                // other state keeps the presence-derived values.
                switch (_calls.GetState(k.Number))
                {
                    case "ringing":
                        ringing = true;
                        status = "Ringing";
                        break;
                    case "oncall":
                        dot = OperatorColors.Get("OpErrorInk");
                        status = "On a call";
                        break;
                    case "held":
                        dot = OperatorColors.Get("OpWarning");
                        status = "On hold";
                        break;
                }
            }
            // Parking keys always keep their full label in initials mode.
            var showLabel = k.Kind == BlfKeyKind.Parking || !initialsMode;
            // The row gets the number, the display text, the dot, a font chosen by mode, a detail
            // string such as "Label · formatted number · Available", and the ringing flag.
            BlfKeys.Add(new BlfKeyRow(
                k.Number,
                showLabel ? k.Label : k.Initials,
                dot,
                initialsMode ? "GeistMono" : "PoppinsMedium",
                $"{k.Label} · {Format.Number(k.Number)} · {status}",
                ringing));
        }
        if (hadRows != BlfKeys.Count > 0) OnPropertyChanged(nameof(ShowBlfStrip));
    }

    /// <summary>
    /// Parking keys ignore presence entirely. Any presence value outside the four listed gets the
    /// muted dot, labelled "Speed dial" for speed-dial keys and "Unregistered" for the rest.
    /// </summary>
    private static (Color Dot, string Status) BlfStatus(BlfKeyItem k)
    {
        if (k.Kind == BlfKeyKind.Parking)
            return (OperatorColors.Get("OpTeal"), "Parking");
        return k.Presence switch
        {
            Presence.Available => (OperatorColors.Get("OpSuccessInk"), "Available"),
            Presence.Talking => (OperatorColors.Get("OpErrorInk"), "On a call"),
            Presence.DND => (OperatorColors.Get("OpPurple"), "DND"),
            Presence.Away => (OperatorColors.Get("OpWarning"), "Away"),
            _ => (OperatorColors.Get("OpMutedSoft"), k.Kind == BlfKeyKind.SpeedDial ? "Speed dial" : "Unregistered"),
        };
    }
}
