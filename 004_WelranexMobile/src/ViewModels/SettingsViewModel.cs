/*
 * Backs the settings page by exposing each preference as a bindable property that reads and writes
 * through to the shared desktop UI state, theme, start-on-sign-in, headset and hotkey services,
 * raising change notifications so dependent values re-read. Attach subscribes to session,
 * supervisor, access-revocation, hotkey, headset and push events and starts a one-minute ticker;
 * Detach removes the same delegates and stops the ticker, so the two calls are meant to be paired.
 * Event callbacks are posted to the main thread before they touch bound properties. Account, audio
 * device and deskphone capability data load asynchronously when the page is shown, and commands
 * handle reconnecting, signing out, checking for and installing updates, and copying a string to
 * the clipboard.
 */
using Welranex.Mobile.Services;
using SIPSorceryMedia.SoundFlow;

namespace Welranex.Mobile.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    private readonly DesktopUiState _desktopUi;
    private readonly TunnelSession _session;
    private readonly TunnelReconnectSupervisor _supervisor;
    private readonly ConfigStore _store;
    private readonly RealPbxData _pbxData;
    private readonly ThemeService _theme;
    private readonly IGlobalHotkeys _hotkeys;
    private readonly IHeadsetControls _headset;
    private readonly ISystemTray _tray;
    private readonly IStartOnSignIn _startOnSignIn;
    private readonly IAppUpdates _updates;
    /// <summary>
    /// Event handlers are created once in the constructor and kept in fields, because Detach can
    /// only unsubscribe the exact delegate instances that Attach subscribed.
    /// </summary>
    private readonly Action<string> _onStatus;
    private readonly Action _onRefreshStatus;
    private readonly Action _onRegistrations;
    private readonly Action _onHeadsetStatus;
    /// <summary>
    /// Text shown next to the update button; it starts empty when updates are supported and as a
    /// fixed note when they are not.
    /// </summary>
    private string _updateStatus;
    private bool _updateReady;
    /// <summary>
    /// Non-null only after a check found an update, which switches the next UpdateCommand tap from
    /// checking to installing.
    /// </summary>
    private Version? _availableUpdate;
    /// <summary>
    /// Blocks overlapping update taps; it is cleared in UpdateAsync's finally block on every path.
    /// </summary>
    private bool _updateBusy;
    private readonly PushRegistrations _push;
    /// <summary>
    /// Read by the CanExecute of ReconnectCommand and SignOutCommand, so both are disabled while
    /// either operation runs.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Makes Attach and Detach idempotent, so repeated calls neither double-subscribe nor
    /// unsubscribe twice.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Moment registration was first seen in the current registered stretch; RefreshStatus nulls it
    /// as soon as the session is revoked, disconnected or unregistered.
    /// </summary>
    private DateTimeOffset? _registeredSince;
    private CancellationTokenSource? _tickerCts;
    private string _accountLine = "—";
    private string _connectionStatus = "Not connected";
    private string _profileName = "—";
    private string _profileExtension = string.Empty;
    private string _profileInitials = "?";
    private Color _profileAvatarColor = Colors.Transparent;
    private bool _hasProfile;
    private string _settingsSearch = string.Empty;
    private bool _hasStaleConfig;
    private bool _canUseDeskphone;
    /// <summary>
    /// Set before the device enumeration is awaited, so devices are enumerated at most once per
    /// instance, even if that attempt fails.
    /// </summary>
    private bool _devicesLoaded;
    /// <summary>
    /// The single hotkey row currently capturing a key press; at most one row records at a time.
    /// </summary>
    private HotkeyRowViewModel? _recordingRow;

    /// <summary>
    /// These strings are passed back through Enum.TryParse in ThemeModeSetting, so they take effect
    /// only if they match ThemeMode member names.
    /// </summary>
    public IReadOnlyList<string> ThemeModes { get; } = new[] { "System", "Light", "Dark" };
    public IReadOnlyList<string> BlfDisplayModes { get; } = new[] { "Initials", "Label" };
    /// <summary>
    /// Compared literally in DialDeviceSetting, so these texts must stay identical to the strings
    /// used there.
    /// </summary>
    public IReadOnlyList<string> DialDevices { get; } = new[] { "This app", "Desk phone" };
    /// <summary>
    /// Parsed with Enum.TryParse in BlfTransferMethod, so each entry must match a BlfTransferMethod
    /// member name.
    /// </summary>
    public IReadOnlyList<string> BlfTransferMethods { get; } = new[] { "Blind", "Attended" };

    // Seeded so the pickers are never empty before the async device load lands.
    private IReadOnlyList<string> _outputDevices = new[] { SystemDefaultDevice };
    private IReadOnlyList<string> _inputDevices = new[] { SystemDefaultDevice };
    public IReadOnlyList<string> CrmActions { get; } = new[] { "Open URL" };
    /// <summary>
    /// Compared literally in CrmTriggerSetting; "On answer" maps to Answered and anything else to
    /// Ringing.
    /// </summary>
    public IReadOnlyList<string> CrmTriggers { get; } = new[] { "On ringing", "On answer" };

    public SettingsViewModel(DesktopUiState desktopUi, TunnelSession session, TunnelReconnectSupervisor supervisor, ConfigStore store, RealPbxData pbxData, ThemeService theme, IGlobalHotkeys hotkeys, IHeadsetControls headset, ISystemTray tray, IStartOnSignIn startOnSignIn, IAppUpdates updates, PushRegistrations push)
    {
        _push = push;
        _desktopUi = desktopUi;
        _session = session;
        _supervisor = supervisor;
        _store = store;
        _pbxData = pbxData;
        _theme = theme;
        _hotkeys = hotkeys;
        _headset = headset;
        _tray = tray;
        _startOnSignIn = startOnSignIn;
        _updates = updates;
        // On unsupported platforms the status shows a fixed note and UpdateAsync returns
        // immediately.
        _updateStatus = updates.IsSupported ? "" : "Comes with the installer";
        UpdateCommand = new Command(async () => await UpdateAsync());
        // The headset service may raise its event from a background thread, so both notifications
        // are posted to the main thread.
        _onHeadsetStatus = () => MainThread.BeginInvokeOnMainThread(() =>
        {
            OnPropertyChanged(nameof(HeadsetStatus));
            OnPropertyChanged(nameof(HeadsetStatusVisible));
        });
        // Labels are matched by position to Enum.GetValues<HotkeyAction>(), which yields members
        // in value order, so the array needs one entry per member in that order; an enum with more
        // members than labels would throw here.
        string[] hotkeyLabels = { "Answer call", "Hang up", "Open dialer", "Mute", "Hold / resume", "Blind transfer", "Copy number", "To voicemail", "Answer / hang up" };
        var rows = new List<HotkeyRowViewModel>();
        // Only the first row gets isFirst set to true.
        rows.AddRange(Enum.GetValues<HotkeyAction>().Select((a, i) => new HotkeyRowViewModel(this, a, hotkeyLabels[i], isFirst: i == 0)));
        HotkeyRows = rows;
        _onRegistrations = () => MainThread.BeginInvokeOnMainThread(() =>
        {
            foreach (var row in HotkeyRows)
                row.Refresh();
        });
        // The status string passed by the session is ignored; RefreshStatus re-reads the session,
        // supervisor and revocation state itself.
        _onStatus = _ => MainThread.BeginInvokeOnMainThread(RefreshStatus);
        _onRefreshStatus = () => MainThread.BeginInvokeOnMainThread(RefreshStatus);
        // CanExecute is re-queried whenever the Busy setter runs.
        ReconnectCommand = new Command(async () => await ReconnectAsync(), () => !_busy);
        SignOutCommand = new Command(async () => await SignOutAsync(), () => !_busy);
        PairPhoneCommand = new Command(async () => await _store.OpenSystemPathAsync("/app/authorize"));
        // Null or empty input is ignored, so nothing is written to the clipboard.
        CopyVariableCommand = new Command<string>(async s =>
        {
            if (!string.IsNullOrEmpty(s))
                await Clipboard.Default.SetTextAsync(s);
        });
    }

    public Command ReconnectCommand { get; }
    public Command SignOutCommand { get; }
    public Command PairPhoneCommand { get; }

    public Command<string> CopyVariableCommand { get; }

    private const string SystemDefaultDevice = "System default";

    /// <summary>
    /// Empty and null names both show as the system default here, while SpeakerDevice only maps
    /// null.
    /// </summary>
    public string AudioDeviceSummary => string.IsNullOrEmpty(_desktopUi.SpeakerDeviceName) ? SystemDefaultDevice : _desktopUi.SpeakerDeviceName;

    public string AppName => AppInfo.Current.Name;

    /// <summary>Marketing version with the build number, for the About section.</summary>
    public string AppVersion => $"v{AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})";

    public string AppShortVersion => AppInfo.Current.VersionString;

    public Command UpdateCommand { get; }

    public bool UpdatesSupported => _updates.IsSupported;

    public string UpdateStatus
    {
        get => _updateStatus;
        private set => Set(ref _updateStatus, value);
    }

    public bool UpdateReady
    {
        get => _updateReady;
        private set => Set(ref _updateReady, value);
    }

    /// <summary>First tap checks and offers; second tap, once something is on offer, installs.</summary>
    private async Task UpdateAsync()
    {
        // Returns without changing the status when updates are unsupported or another tap is still
        // running.
        if (!_updates.IsSupported || _updateBusy)
            return;
        _updateBusy = true;
        try
        {
            if (_availableUpdate is { } found)
            {
                // Installing restarts the app, so it is refused during an active or incoming call;
                // _availableUpdate is kept, so the next tap tries the install again.
                if (_session.HasActiveCall || _session.HasIncomingCall)
                {
                    UpdateStatus = "Finish the call first — updating restarts Welranex";
                    return;
                }
                UpdateReady = false;
                UpdateStatus = $"Installing {found}… Welranex will restart";
                // InstallAsync's returned text replaces the "Installing" message; if it throws,
                // _availableUpdate stays set and the catch shows the server message.
                UpdateStatus = await _updates.InstallAsync();
                _availableUpdate = null;
                return;
            }
            UpdateReady = false;
            UpdateStatus = "Checking…";
            // Check path: UpdateReady and the status follow the result, for example "Install
            // 2.1.0" when a version comes back or "Up to date" when it returns null.
            _availableUpdate = await _updates.CheckAsync();
            UpdateReady = _availableUpdate is not null;
            UpdateStatus = _availableUpdate is { } v ? $"Install {v}" : "Up to date";
        }
        catch (Exception)
        {
            // Every exception, from checking or installing, ends with this one message.
            UpdateStatus = "Couldn't reach the update server";
        }
        finally
        {
            _updateBusy = false;
        }
    }

    public string SystemUrl => _store.BaseUrl ?? "—";

    /// <summary>
    /// An absolute URL yields only its host, without scheme, port or path; a string that doesn't
    /// parse falls back to the raw value and null falls back to "—".
    /// </summary>
    public string HostText
    {
        get
        {
            var raw = _store.BaseUrl;
            return raw is not null && Uri.TryCreate(raw, UriKind.Absolute, out var u)
                ? u.Host
                : _store.BaseUrl ?? "—";
        }
    }

    public string AccountLine
    {
        get => _accountLine;
        private set => Set(ref _accountLine, value);
    }

    public string ConnectionStatus
    {
        get => _connectionStatus;
        private set => Set(ref _connectionStatus, value);
    }

    /// <summary>False until push exists on this platform.</summary>
    public bool PushSupported => false;

    public string PushStatus => _push.StatusText;

    /// <summary>
    /// The push service may raise Changed from any thread, so the notification is posted to the
    /// main thread.
    /// </summary>
    private void OnPushChanged() =>
        MainThread.BeginInvokeOnMainThread(() => OnPropertyChanged(nameof(PushStatus)));

    /// <summary>Forces a fresh registration so a just-allowed notification permission surfaces immediately.</summary>
    public async Task RefreshPushAsync()
    {
        // force makes EnsureAsync register again even if it already did, then the status text is
        // re-read.
        await _push.EnsureAsync(force: true);
        OnPropertyChanged(nameof(PushStatus));
    }

    /// <summary>
    /// Setter only: each write updates _busy and re-evaluates CanExecute on both commands.
    /// </summary>
    private bool Busy
    {
        set
        {
            _busy = value;
            ReconnectCommand.ChangeCanExecute();
            SignOutCommand.ChangeCanExecute();
        }
    }

    public void Attach()
    {
        if (_attached) return;
        _attached = true;
        _session.StatusChanged += _onStatus;
        _supervisor.Changed += _onRefreshStatus;
        _pbxData.AccessRevoked += _onRefreshStatus;
        _hotkeys.RegistrationsChanged += _onRegistrations;
        _headset.StatusChanged += _onHeadsetStatus;
        _push.Changed += OnPushChanged;
        // Raised once on attach so the page picks up push status that changed while detached.
        OnPropertyChanged(nameof(PushStatus));
        RefreshStatus();
        // Account loading is started without awaiting, so Attach returns before the profile fields
        // are filled.
        _ = LoadAccountAsync();
        StartTicker();
    }

    public void Detach()
    {
        if (!_attached) return;
        _attached = false;
        _session.StatusChanged -= _onStatus;
        _supervisor.Changed -= _onRefreshStatus;
        _pbxData.AccessRevoked -= _onRefreshStatus;
        _hotkeys.RegistrationsChanged -= _onRegistrations;
        _headset.StatusChanged -= _onHeadsetStatus;
        _push.Changed -= OnPushChanged;
        // Cancelling recording here keeps the hotkey service from staying in recording mode after
        // the page is left.
        CancelHotkeyRecording();
        StopTicker();
    }

    private void RefreshStatus()
    {
        // Precedence is revocation, then disconnection with the supervisor's pending-retry text if
        // any, then registered versus still registering.
        ConnectionStatus = _pbxData.IsAccessRevoked
            ? "Access revoked by the system — sign in again."
            : !_session.IsConnected
                ? _supervisor.PendingRetryText ?? "Not connected"
                : _session.IsRegistered
                    ? "Connected · registered"
                    : "Connected · registering…";

        // ??= keeps the first timestamp across repeated refreshes while registered, so the minute
        // count keeps growing; any other state resets it and the count restarts on the next
        // registration.
        if (!_pbxData.IsAccessRevoked && _session.IsConnected && _session.IsRegistered)
            _registeredSince ??= DateTimeOffset.Now;
        else
            _registeredSince = null;
        // These three properties are computed, so they only update when raised explicitly here.
        OnPropertyChanged(nameof(ConnectionLine));
        OnPropertyChanged(nameof(ConnectionDotColor));
        OnPropertyChanged(nameof(ProfilePresenceColor));
    }

    public string ConnectionLine
    {
        get
        {
            if (_pbxData.IsAccessRevoked)
                return "Access revoked by the system — sign in again.";
            if (_registeredSince is not { } since)
                return ConnectionStatus;
            // Elapsed minutes are truncated: 59 seconds gives "registered just now" and 90 seconds
            // gives "registered 1 min".
            var minutes = (int)(DateTimeOffset.Now - since).TotalMinutes;
            return minutes >= 1
                ? $"{HostText} · registered {minutes} min"
                : $"{HostText} · registered just now";
        }
    }

    /// <summary>
    /// The color key is OpErrorInk when revoked or disconnected, OpSuccessInk when registered and
    /// OpWarning while connected but still registering.
    /// </summary>
    public Color ConnectionDotColor => OperatorColors.Get(
        _pbxData.IsAccessRevoked || !_session.IsConnected
            ? "OpErrorInk"
            : _session.IsRegistered ? "OpSuccessInk" : "OpWarning");

    private void StartTicker()
    {
        // Only one ticker loop runs; a second Attach without a Detach leaves the existing loop in
        // place.
        if (_tickerCts is not null)
            return;
        var cts = new CancellationTokenSource();
        _tickerCts = cts;
        // The loop runs on the main thread but yields during each delay; it captures its own token
        // source, so a later StartTicker with a new source doesn't keep this loop alive.
        _ = MainThread.InvokeOnMainThreadAsync(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                // Cancelling the delay throws OperationCanceledException, which ends the loop
                // without raising another notification.
                try { await Task.Delay(TimeSpan.FromSeconds(60), cts.Token); }
                catch (OperationCanceledException) { break; }
                OnPropertyChanged(nameof(ConnectionLine));
            }
        });
    }

    private void StopTicker()
    {
        // The field is cleared before cancelling so a following StartTicker can create a fresh
        // source.
        var cts = _tickerCts;
        _tickerCts = null;
        if (cts is null)
            return;
        cts.Cancel();
        cts.Dispose();
    }

    public string ProfileName
    {
        get => _profileName;
        private set => Set(ref _profileName, value);
    }

    public string ProfileExtension
    {
        get => _profileExtension;
        private set => Set(ref _profileExtension, value);
    }

    public string ProfileInitials
    {
        get => _profileInitials;
        private set => Set(ref _profileInitials, value);
    }

    public Color ProfileAvatarColor
    {
        get => _profileAvatarColor;
        private set => Set(ref _profileAvatarColor, value);
    }

    public bool HasProfile
    {
        get => _hasProfile;
        private set
        {
            // Set returns true only on a real change, so HasNoProfile is raised only then.
            if (Set(ref _hasProfile, value))
                OnPropertyChanged(nameof(HasNoProfile));
        }
    }

    public bool HasNoProfile => !_hasProfile;

    /// <summary>
    /// Only connection and registration decide this color: OpSuccessInk when both hold, OpMutedSoft
    /// otherwise.
    /// </summary>
    public Color ProfilePresenceColor => OperatorColors.Get(
        _session.IsConnected && _session.IsRegistered ? "OpSuccessInk" : "OpMutedSoft");

    /// <summary>True when the saved config has no API token, so the rich lists are unavailable and
    /// signing in again is the fix.</summary>
    public bool HasStaleConfig
    {
        get => _hasStaleConfig;
        private set => Set(ref _hasStaleConfig, value);
    }

    private async Task LoadAccountAsync()
    {
        var entry = await _store.LoadAsync();
        var cfg = entry?.Config;
        // A missing entry or config shows "—"; with no display name and extension 204 it shows
        // "Extension 204", and with "Front Desk" it shows "Front Desk · ext 204".
        AccountLine = cfg is null
            ? "—"
            : string.IsNullOrWhiteSpace(cfg.DisplayName)
                ? $"Extension {cfg.Extension}"
                : $"{cfg.DisplayName} · ext {cfg.Extension}";
        // A config saved without an API token is flagged, and the hint is appended to whatever
        // AccountLine was just built.
        HasStaleConfig = cfg is not null && string.IsNullOrEmpty(cfg.ApiToken);
        if (HasStaleConfig)
            AccountLine += " · sign in again for live lists";
        // Profile fields are set only when a config exists; a null config leaves any earlier
        // values in place.
        if (cfg is not null)
        {
            ProfileName = string.IsNullOrWhiteSpace(cfg.DisplayName) ? cfg.Extension : cfg.DisplayName;
            ProfileExtension = cfg.Extension;
            // Initials and avatar color come from the same name and extension shown, so they stay
            // consistent with the labels.
            ProfileInitials = Format.Initials(ProfileName);
            ProfileAvatarColor = OperatorColors.Avatar(cfg.Extension);
            HasProfile = true;
        }

        // The base URL is re-read after loading, so the computed URL, host and presence properties
        // are raised here.
        OnPropertyChanged(nameof(SystemUrl));
        OnPropertyChanged(nameof(HostText));
        OnPropertyChanged(nameof(ProfilePresenceColor));
    }

    /// <summary>Loads desktop-only state when the page is shown.</summary>
    public async Task LoadDesktopAsync()
    {
        // Status is refreshed first, then account and device lists are awaited in turn, and
        // deskphone capability is queried last.
        RefreshStatus();
        await LoadAccountAsync();
        await LoadAudioDevicesAsync();
        // Deskphone dialing is offered only when the PBX data reports live feeds.
        CanUseDeskphone = await _pbxData.HasLiveFeedsAsync();
    }

    /// <summary>Drops the data connection and picks it up again on the spot.</summary>
    private async Task ReconnectAsync()
    {
        // Busy disables both Reconnect and SignOut until the finally block runs.
        Busy = true;
        var failed = false;
        try
        {
            var error = await _supervisor.ReconnectNowAsync();
            // A non-null return means the supervisor could not reconnect and its message is shown
            // in place of the normal status.
            if (error is not null)
            {
                // Show the supervisor's message as the status.
                ConnectionStatus = error;
                failed = true;
            }
        }
        catch (Exception ex)
        {
            ConnectionStatus = $"Reconnect failed: {ex.Message}";
            failed = true;
        }
        finally
        {
            Busy = false;
            // RefreshStatus runs only on success, because it would overwrite the error message
            // just set.
            if (!failed)
                RefreshStatus();
        }
    }

    private async Task SignOutAsync()
    {
        // The confirmation dialog needs a current page; without one sign-out does nothing.
        var page = Shell.Current?.CurrentPage;
        if (page is null)
            return;
        var confirm = await page.DisplayAlertAsync(
            "Sign out",
            "Disconnect this device from the system? You'll need to sign in again to use it.",
            "Sign out", "Cancel");
        if (!confirm)
            return;

        Busy = true;
        try
        {
            // Unsubscribing first means events raised while push, supervisor and session shut down
            // no longer reach this view model.
            Detach();
            await _push.DisableAsync();
            await _supervisor.StopAsync();
            await _session.DisposeAsync();
            // Stored configuration is cleared last and the app then switches to its first-run
            // flow; if any step throws, later steps are skipped and only Busy is reset.
            await _store.ClearAsync();
            ((App)Application.Current!).ShowFirstRun();
        }
        finally
        {
            Busy = false;
        }
    }

    public string SettingsSearch
    {
        get => _settingsSearch;
        set
        {
            // Row visibility notifications are raised only when the search text really changed.
            if (!Set(ref _settingsSearch, value))
                return;
            OnPropertyChanged(nameof(ShowGeneralRow));
            OnPropertyChanged(nameof(ShowAudioRow));
            OnPropertyChanged(nameof(ShowBehaviorRow));
            OnPropertyChanged(nameof(ShowHotkeysRow));
            OnPropertyChanged(nameof(ShowIntegrationRow));
            OnPropertyChanged(nameof(ShowAboutRow));
            OnPropertyChanged(nameof(ShowPagesCard));
        }
    }

    /// <summary>
    /// Blank search matches every row; otherwise the trimmed text is a case-insensitive substring
    /// test, so "MIC" matches "microphone" and "ght" matches "light".
    /// </summary>
    private bool Hit(string haystack) =>
        string.IsNullOrWhiteSpace(_settingsSearch)
        || haystack.Contains(_settingsSearch.Trim(), StringComparison.OrdinalIgnoreCase);

    public bool ShowGeneralRow => Hit("general theme language appearance blf panel key face transfer dialing dialling deskphone dark light");
    public bool ShowAudioRow => Hit("audio ringer volume speaker microphone headset devices ring echo");
    public bool ShowBehaviorRow => Hit("behavior startup tray focus incoming calls minimise");
    public bool ShowHotkeysRow => Hit("hotkeys shortcuts keyboard global answer hang up mute hold");
    public bool ShowIntegrationRow => Hit("integration crm tapi url trigger driver dial");
    public bool ShowAboutRow => Hit("about version license licence updates system");
    /// <summary>
    /// The About row is not part of this card, so the card hides even when only About matches.
    /// </summary>
    public bool ShowPagesCard => ShowGeneralRow || ShowAudioRow || ShowBehaviorRow || ShowHotkeysRow || ShowIntegrationRow;

    public string ThemeModeSetting
    {
        get => _theme.Mode.ToString();
        set
        {
            // Values that don't parse to a ThemeMode, or that equal the current mode, change
            // nothing.
            if (!Enum.TryParse<ThemeMode>(value, out var mode) || mode == _theme.Mode)
                return;
            _theme.SetMode(mode);
            OnPropertyChanged(nameof(ThemeModeSetting));
        }
    }

    public bool IsDesktop => DeviceInfo.Current.Idiom == DeviceIdiom.Desktop;

    public bool ShowBlfPanel
    {
        get => _desktopUi.ShowBlfPanel;
        set
        {
            if (_desktopUi.ShowBlfPanel == value)
                return;
            _desktopUi.ShowBlfPanel = value;
            OnPropertyChanged(nameof(ShowBlfPanel));
        }
    }

    public string BlfDisplayMode
    {
        get => _desktopUi.BlfDisplayMode.ToString();
        set
        {
            if (!Enum.TryParse<BlfDisplayMode>(value, out var mode) || _desktopUi.BlfDisplayMode == mode)
                return;
            _desktopUi.BlfDisplayMode = mode;
            OnPropertyChanged(nameof(BlfDisplayMode));
        }
    }

    public string DialDeviceSetting
    {
        // Any DialDevice other than DeskPhone is shown as "This app".
        get => _desktopUi.DialDevice == DialDevice.DeskPhone ? "Desk phone" : "This app";
        set
        {
            // Any value other than "Desk phone" maps to App.
            var device = value == "Desk phone" ? DialDevice.DeskPhone : DialDevice.App;
            if (_desktopUi.DialDevice == device)
                return;
            _desktopUi.DialDevice = device;
            OnPropertyChanged(nameof(DialDeviceSetting));
        }
    }

    public bool CanUseDeskphone
    {
        get => _canUseDeskphone;
        private set => Set(ref _canUseDeskphone, value);
    }

    public string BlfTransferMethod
    {
        get => _desktopUi.BlfTransferMethod.ToString();
        set
        {
            if (!Enum.TryParse<BlfTransferMethod>(value, out var method) || _desktopUi.BlfTransferMethod == method)
                return;
            _desktopUi.BlfTransferMethod = method;
            OnPropertyChanged(nameof(BlfTransferMethod));
        }
    }

    public IReadOnlyList<string> OutputDevices
    {
        get => _outputDevices;
        private set => Set(ref _outputDevices, value);
    }

    public IReadOnlyList<string> InputDevices
    {
        get => _inputDevices;
        private set => Set(ref _inputDevices, value);
    }

    public string RingOnDevice
    {
        // Null in the stored state means the system default; choosing "System default" stores null
        // rather than the label.
        get => _desktopUi.RingerDeviceName ?? SystemDefaultDevice;
        set
        {
            var name = value == SystemDefaultDevice ? null : value;
            if (_desktopUi.RingerDeviceName == name)
                return;
            _desktopUi.RingerDeviceName = name;
            OnPropertyChanged(nameof(RingOnDevice));
        }
    }

    public string SpeakerDevice
    {
        get => _desktopUi.SpeakerDeviceName ?? SystemDefaultDevice;
        set
        {
            var name = value == SystemDefaultDevice ? null : value;
            if (_desktopUi.SpeakerDeviceName == name)
                return;
            _desktopUi.SpeakerDeviceName = name;
            OnPropertyChanged(nameof(SpeakerDevice));
        }
    }

    public string MicrophoneDevice
    {
        get => _desktopUi.MicrophoneDeviceName ?? SystemDefaultDevice;
        set
        {
            var name = value == SystemDefaultDevice ? null : value;
            if (_desktopUi.MicrophoneDeviceName == name)
                return;
            _desktopUi.MicrophoneDeviceName = name;
            OnPropertyChanged(nameof(MicrophoneDevice));
        }
    }

    public double RingerVolume
    {
        get => _desktopUi.RingerVolume;
        set
        {
            // Changes smaller than 0.5 are ignored: moving from 70 to 70.3 stores nothing, while
            // 70 to 71 stores and raises both properties.
            if (Math.Abs(_desktopUi.RingerVolume - value) < 0.5)
                return;
            _desktopUi.RingerVolume = value;
            OnPropertyChanged(nameof(RingerVolume));
            OnPropertyChanged(nameof(RingerVolumeText));
        }
    }

    /// <summary>
    /// The text rounds the stored value, so 70.6 shows as "71%".
    /// </summary>
    public string RingerVolumeText => $"{(int)Math.Round(_desktopUi.RingerVolume)}%";

    private async Task LoadAudioDevicesAsync()
    {
        // Runs once per instance and only on desktop; a failed attempt is swallowed by the empty
        // catch, leaving the seeded "System default" lists.
        if (_devicesLoaded || !IsDesktop)
            return;
        _devicesLoaded = true;
        try
        {
            // Device enumeration runs on a thread-pool thread; the lists are assigned after the
            // await returns.
            var (playback, capture) = await Task.Run(() =>
            {
                var engine = SoundFlowHelper.Engine;
                engine.UpdateAudioDevicesInfo();
                // Null and empty device names are dropped and duplicates removed before the lists
                // are built.
                return (
                    engine.PlaybackDevices.Select(d => d.Name).OfType<string>().Where(n => n.Length > 0).Distinct().ToList(),
                    engine.CaptureDevices.Select(d => d.Name).OfType<string>().Where(n => n.Length > 0).Distinct().ToList()
                );
            });
            OutputDevices = BuildDeviceList(playback, _desktopUi.RingerDeviceName, _desktopUi.SpeakerDeviceName);
            InputDevices = BuildDeviceList(capture, _desktopUi.MicrophoneDeviceName);
            // Selections are raised after the lists are replaced so the pickers re-select the
            // stored device in the new list.
            OnPropertyChanged(nameof(RingOnDevice));
            OnPropertyChanged(nameof(SpeakerDevice));
            OnPropertyChanged(nameof(MicrophoneDevice));
        }
        catch (Exception)
        {
        }
    }

    public bool HeadsetSupported => _headset.IsSupported;

    public bool HidControlsEnabled
    {
        get => _desktopUi.HidControlsEnabled;
        set
        {
            if (_desktopUi.HidControlsEnabled == value)
                return;
            _desktopUi.HidControlsEnabled = value;
            OnPropertyChanged(nameof(HidControlsEnabled));
        }
    }

    public string HeadsetStatus => _headset.StatusText ?? string.Empty;

    /// <summary>
    /// An empty or null headset status hides the status line.
    /// </summary>
    public bool HeadsetStatusVisible => HeadsetStatus.Length > 0;

    public bool EchoCancellationEnabled
    {
        get => _desktopUi.EchoCancellationEnabled;
        set
        {
            if (_desktopUi.EchoCancellationEnabled == value)
                return;
            _desktopUi.EchoCancellationEnabled = value;
            OnPropertyChanged(nameof(EchoCancellationEnabled));
        }
    }

    public IReadOnlyList<HotkeyRowViewModel> HotkeyRows { get; }

    public bool HotkeysSupported => _hotkeys.IsSupported;

    public bool HotkeysEnabled
    {
        get => _desktopUi.HotkeysEnabled;
        set
        {
            if (_desktopUi.HotkeysEnabled == value)
                return;
            // Turning hotkeys off ends any capture in progress before the flag is stored.
            if (!value)
                CancelHotkeyRecording();
            _desktopUi.HotkeysEnabled = value;
            OnPropertyChanged(nameof(HotkeysEnabled));
            // Opacity and lock state derive from HotkeysEnabled, so they are raised alongside it.
            OnPropertyChanged(nameof(HotkeyListOpacity));
            OnPropertyChanged(nameof(HotkeysLocked));
        }
    }

    public double HotkeyListOpacity => HotkeysEnabled ? 1.0 : 0.45;

    public bool HotkeysLocked => !HotkeysEnabled;

    public bool IsRecordingHotkey => _recordingRow is not null;

    internal HotkeyGesture? GetHotkeyGesture(HotkeyAction action) => _desktopUi.GetHotkey(action);

    internal bool IsHotkeyConflicted(HotkeyAction action) => _hotkeys.IsInUseByOtherApp(action);

    internal void ToggleHotkeyRecording(HotkeyRowViewModel row)
    {
        // Recording needs hotkeys enabled and supported; otherwise the tap is ignored.
        if (!HotkeysEnabled || !_hotkeys.IsSupported)
            return;
        // Tapping the row that is already recording stops it; tapping another row moves recording
        // there.
        if (_recordingRow == row)
        {
            CancelHotkeyRecording();
            return;
        }

        CancelHotkeyRecording();
        _recordingRow = row;
        row.IsRecording = true;
        _hotkeys.SetRecording(true);
    }

    public void CancelHotkeyRecording()
    {
        if (_recordingRow is not { } row)
            return;
        _recordingRow = null;
        row.IsRecording = false;
        _hotkeys.SetRecording(false);
    }

    public void CompleteHotkeyRecording(HotkeyModifiers modifiers, uint key, string keyName)
    {
        // Without a recording row the key press is dropped; otherwise the gesture is stored,
        // recording is switched off and the row redraws.
        if (_recordingRow is not { } row)
            return;
        _recordingRow = null;
        row.IsRecording = false;
        _desktopUi.SetHotkey(row.Action, new HotkeyGesture(modifiers, key, keyName));
        _hotkeys.SetRecording(false);
        row.Refresh();
    }

    internal void ClearHotkey(HotkeyRowViewModel row)
    {
        // A row being cleared while it records stops recording first, then its gesture is set to
        // null.
        if (_recordingRow == row)
            CancelHotkeyRecording();
        _desktopUi.SetHotkey(row.Action, null);
        row.Refresh();
    }

    public bool StartOnSignInSupported => _startOnSignIn.IsSupported;

    public bool TraySupported => _tray.IsSupported;

    public bool StartOnSignIn
    {
        get => _startOnSignIn.IsEnabled;
        set
        {
            // After the service is asked to change, all three start-on-sign-in properties are
            // re-read from it rather than trusting the requested value.
            if (_startOnSignIn.IsEnabled == value)
                return;
            _startOnSignIn.SetEnabled(value);
            RaiseStartOnSignInChanged();
        }
    }

    public string? StartOnSignInNote => _startOnSignIn.DisabledReason;

    public bool StartOnSignInNoteVisible => StartOnSignInNote is not null;

    private void RaiseStartOnSignInChanged()
    {
        OnPropertyChanged(nameof(StartOnSignIn));
        OnPropertyChanged(nameof(StartOnSignInNote));
        OnPropertyChanged(nameof(StartOnSignInNoteVisible));
    }

    public bool StartMinimizedToTray
    {
        get => _desktopUi.StartMinimizedToTray;
        set
        {
            if (_desktopUi.StartMinimizedToTray == value)
                return;
            _desktopUi.StartMinimizedToTray = value;
            OnPropertyChanged(nameof(StartMinimizedToTray));
        }
    }

    public bool BringToFrontOnRing
    {
        get => _desktopUi.BringToFrontOnRing;
        set
        {
            if (_desktopUi.BringToFrontOnRing == value)
                return;
            _desktopUi.BringToFrontOnRing = value;
            OnPropertyChanged(nameof(BringToFrontOnRing));
        }
    }

    /// <summary>
    /// Re-reads start-on-sign-in state from the service, for when it changed outside this page.
    /// </summary>
    public void RefreshStartup()
    {
        RaiseStartOnSignInChanged();
    }

    public bool CrmEnabled
    {
        get => _desktopUi.CrmEnabled;
        set
        {
            if (_desktopUi.CrmEnabled == value)
                return;
            _desktopUi.CrmEnabled = value;
            OnPropertyChanged(nameof(CrmEnabled));
        }
    }

    public string CrmUrlTemplate
    {
        get => _desktopUi.CrmUrlTemplate;
        set
        {
            if (_desktopUi.CrmUrlTemplate == value)
                return;
            _desktopUi.CrmUrlTemplate = value;
            OnPropertyChanged(nameof(CrmUrlTemplate));
        }
    }

    public string CrmTriggerSetting
    {
        get => _desktopUi.CrmTrigger == CrmTrigger.Answered ? "On answer" : "On ringing";
        set
        {
            // "On answer" maps to Answered; any other text maps to Ringing.
            var t = value == "On answer" ? CrmTrigger.Answered : CrmTrigger.Ringing;
            if (_desktopUi.CrmTrigger == t)
                return;
            _desktopUi.CrmTrigger = t;
            OnPropertyChanged(nameof(CrmTriggerSetting));
        }
    }

    /// <summary>
    /// Builds "System default", then the enumerated names, then any stored name not already
    /// present, so a saved device missing from the enumeration stays selectable; playback
    /// ["Speakers","Headset"] with stored "USB Dock" and null gives ["System
    /// default","Speakers","Headset","USB Dock"].
    /// </summary>
    private static IReadOnlyList<string> BuildDeviceList(List<string> devices, params string?[] stored)
    {
        var list = new List<string> { SystemDefaultDevice };
        list.AddRange(devices);
        foreach (var s in stored)
        {
            if (!string.IsNullOrEmpty(s) && !list.Contains(s))
                list.Add(s);
        }
        return list;
    }

}
