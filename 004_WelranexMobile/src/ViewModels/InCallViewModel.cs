using System.Threading.Tasks;
using Welranex.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// The live call screen: stage time, mute, keypad, speaker, hold, add-call/transfer, recording and hang-up.
/// Call control lives on the shared <see cref="TunnelSession"/>.
/// </summary>
public sealed partial class InCallViewModel : ViewModelBase
{
    private readonly TunnelSession _session;
    private readonly IPbxData _data;
    /// <summary>The handlers, kept so <see cref="Detach"/> can unsubscribe them from the shared session.</summary>
    private readonly System.Action<CallState, string> _onCallState;
    private readonly System.Action<ConsultState, string> _onConsultState;
    private readonly System.Action _onRouteChanged;

    private string _number = string.Empty;
    private string _resolvedName; // display name from caller ID or the PBX directory (contacts/phonebook by number)
    private bool _speakerBusy;
    private bool _hangupBusy;

    // one transfer/consult/merge at a time
    private bool _transferBusy;
    // the stage clock text
    private string _timerText = "00:00";
    private bool _isMuted;
    private bool _isOnHold;
    private bool _stageAnswered;            // the party answered — flips CALLING to CONNECTED
    private bool _isKeypadOpen;
    private bool _isTransferOpen;
    private bool _isConsultOpen;
    private bool _consultAnswered;
    private string _dtmfDisplay = string.Empty;
    private string _transferTarget = string.Empty;
    private bool _isRecording;
    private string _transferError = string.Empty;
    private string _consultNumber = string.Empty;
    private string _consultStatusText = string.Empty;
    private string _lastConsultError = string.Empty;
    private bool _isConference;       // the current call is a conference
    private bool _leaving;              // in-call overlay teardown has begun
    private bool _detached;             // no longer reacting to session or route events
    private bool _recordBusy;           // one record toggle at a time
    private readonly IAudioRoute _route;

    public InCallViewModel(TunnelSession session, IPbxData data, IAudioRoute route, ICallAudio audio)
    {
        _session = session;
        _data = data;
        _route = route;
        _onRouteChanged = () => MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!_detached)
            {
                OnPropertyChanged(nameof(IsSpeakerOn));
            }
        });
        _route.Changed += _onRouteChanged;

        // Session events can arrive off the UI thread, so every handler hops to the main thread
        // and then re-checks _detached, because Detach may have run between the raise and the
        // dispatch.
        _onCallState = (state, reason) => MainThread.BeginInvokeOnMainThread(async () =>
        {
            if (_detached)
            {
                return;
            }
            switch (state)
            {
                case CallState.Ringing:
                    TimerText = "Ringing…";
                    break;
                case CallState.Answered:
                    _stageAnswered = true;
                    SyncCallControls(); // a resumed call (consult closed) is live again
                    NotifyStageState();
                    StartTimerLoop();
                    break;
                case CallState.Ended:
                    IsRecording = false;
                    TimerText = reason ?? "Call ended";
                    // The end reason stays visible for 600 ms before the screen leaves. LeaveAsync
                    // is guarded by _leaving, so this path and a direct leave from HangupAsync can
                    // both reach it safely.
                    await Task.Delay(600);
                    await LeaveAsync();
                    break;
            }
        });
        _session.CallStateChanged += _onCallState;
        _onConsultState = (state, reason) => MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_detached)
            {
                return;
            }
            switch (state)
            {
                case ConsultState.Ringing:
                    _lastConsultError = string.Empty;
                    // Keeps the number the user typed when the session has no consult party number
                    // yet.
                    ConsultNumber = _session.ConsultPartyNumber ?? ConsultNumber;
                    ConsultAnswered = false;
                    ConsultStatusText = "Ringing…";
                    IsConsultOpen = true;
                    // Starting a consult can put the original call on hold on the session side, so
                    // mute and hold are re-read from the session instead of kept locally.
                    SyncCallControls();
                    break;
                case ConsultState.Answered:
                    ConsultAnswered = true;
                    ConsultStatusText = "Connected — announce the caller";
                    break;
                case ConsultState.Failed:
                    // This is only stored, not shown. StartConsultAsync reads it when
                    // StartConsultAsync returns false, so Failed has to arrive before that await
                    // completes for the specific reason to reach the prompt.
                    _lastConsultError = reason ?? "Consult failed";
                    break;
                case ConsultState.None:
                    // An answered consult took the target prompt over for good, so closing it
                    // resets the prompt as closing the prompt does. An unanswered one reopens it.
                    if (ConsultAnswered)
                    {
                        TransferTarget = string.Empty;
                        TransferError = string.Empty;
                        IsAddCallMode = false;
                    }
                    IsConsultOpen = false;
                    ConsultAnswered = false;
                    // the remote party changed (e.g. a merge turned the call into a conference): show it
                    var conference = _session.RemotePartyName == "Conference";
                    if (!string.IsNullOrEmpty(_session.RemotePartyNumber) && (_session.RemotePartyNumber != Number || conference != _isConference))
                    {
                        // _isConference must be set before Number, because the Number setter
                        // raises DisplayName and Initials, and both read _isConference. A merge
                        // keeps the number, so it is cleared first for the setter to run.
                        _isConference = conference;
                        _number = string.Empty;
                        Number = _session.RemotePartyNumber;
                    }
                    SyncCallControls();
                    break;
            }
        });
        _session.ConsultStateChanged += _onConsultState;

        // The screen can open on a call that is already running, so the backing fields are seeded
        // directly. This avoids raising change events and side effects, such as "On hold"
        // overwriting the timer, during construction.
        if (_session.HasActiveCall)
        {
            _isMuted = _session.IsMuted;
            _isOnHold = _session.IsOnHold;
            // When the call was already answered, the clock resumes from the session's answer time
            // rather than from zero.
            if (_session.CallAnsweredAt is { } answeredAt)
            {
                _stageAnswered = true;
                StartTimerLoop();
            }
            else
            {
                _timerText = "Ringing…"; // still connecting: the Answered event starts the clock
            }
        }

        if (_session.HasConsultCall)
        {
            _isConsultOpen = true;
            _consultNumber = _session.ConsultPartyNumber ?? string.Empty;
            // A consult that is already open is restored in the state it reached, so reopening the
            // screen doesn't show "Ringing…" for a party that already answered.
            _consultAnswered = _session.ConsultState == ConsultState.Answered;
            _consultStatusText = _consultAnswered
                ? "Connected — announce the caller"
                : "Ringing…";
        }

        // Mute takes the value the session reports after toggling, not the negated local flag, so
        // the icon can't drift from the real state.
        MuteCommand = new Command(() => IsMuted = _session.ToggleMute());
        KeypadCommand = new Command(() => IsKeypadOpen = !IsKeypadOpen);
        DtmfCommand = new Command<string>(async key =>
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            DtmfDisplay += key;
            // Only the first character of the key is played and sent. The whole key string is
            // echoed to the display.
            audio.PlayKeyTone(key[0]); // local key-press feedback
            await _session.SendDtmfAsync(key[0]);
        });
        SpeakerCommand = new Command(() => ToggleSpeakerAsync());
        HoldCommand = new Command(() => ToggleHoldAsync());
        AddCallCommand = new Command(() =>
        {
            // IsAddCallMode is set before opening. When IsTransferOpen changes to true it closes
            // the consult, and later closing it resets add-call mode.
            IsAddCallMode = true;
            IsTransferOpen = true;
        });
        TransferCommand = new Command(() =>
        {
            if (_session.HasActiveCall)
            {
                IsTransferOpen = !IsTransferOpen;
            }
        });
        TransferCancelCommand = new Command(() => IsTransferOpen = false);
        TransferConfirmCommand = new Command(() => ConfirmTransferAsync());
        AskFirstCommand = new Command(() => StartConsultAsync());
        CompleteTransferCommand = new Command(() => CompleteConsultAsync());
        MergeCommand = new Command(() => MergeConsultAsync());
        ConsultCancelCommand = new Command(() => CancelConsultAsync());
        RecordCommand = new Command(() => ToggleRecordingAsync());
        HangUpCommand = new Command(() => HangupAsync());
    }

    /// <summary>
    /// Re-reads the mute and hold state from the session, which can change them on its own
    /// (remote hold or mute), so the icons follow the call.
    /// </summary>
    public void SyncCallControls()
    {
        IsMuted = _session.IsMuted;
        IsOnHold = _session.IsOnHold;
    }

    /// <summary>Opens the transfer prompt, only while a call is active.</summary>
    public void OpenTransferPrompt()
    {
        if (_session.HasActiveCall)
        {
            IsTransferOpen = true;
        }
    }

    // ---- session wiring ----

    /// <summary>Stops reacting to TunnelSession/audio-route events, so a late call, consult or
    /// route event can't reach a closed screen whose subscriptions would otherwise outlive it.</summary>
    public void Detach()
    {
        if (_detached)
        {
            return;
        }
        _detached = true;
        _session.CallStateChanged -= _onCallState;
        _session.ConsultStateChanged -= _onConsultState;
        _route.Changed -= _onRouteChanged;
    }

    // ---- stage time ----

    private async void StartTimerLoop()
    {
        // runs until the screen detaches or the session has no answer time anymore
        while (!_detached && _session.CallAnsweredAt is { } start)
        {
            // while on hold the label shows "On hold" instead of the clock
            TimerText = _isOnHold ? "On hold" : Format.CallTimer(System.DateTimeOffset.Now - start);
            // Ticking every half second keeps the shown seconds within about 0.5 s of the real
            // elapsed time.
            await Task.Delay(500);
        }
    }

    // ---- displayed number ----

    public string Number
    {
        get => _number;
        set
        {
            // All the side effects run only when the number actually changes. Setting the same
            // number again does not start a second directory lookup.
            if (Set(ref _number, value))
            {
                // The caller-ID name is shown at once. The directory lookup that follows may
                // replace it when a contact or phonebook entry matches.
                _resolvedName = CallerIdName(value);
                OnPropertyChanged(nameof(NumberText));
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(Initials));
                OnPropertyChanged(nameof(HasInitials));
                OnPropertyChanged(nameof(HasNoInitials));
                // The returned task is not awaited. ResolveNameAsync catches all of its own
                // exceptions.
                ResolveNameAsync(value);
            }
        }
    }

    // formatted via the app-wide Format.Number
    public string NumberText => Format.Number(_number);

    /// Stage card/avatar name: the resolved name; number-only calls fall back to the formatted number.
    public string DisplayName
    {
        get
        {
            if (_isConference)
            {
                return "Conference call";
            }
            // Fallback order: the resolved name, then the formatted number, then "Unknown" when
            // there is no number at all.
            return _resolvedName ?? (_number.Length > 0 ? Format.Number(_number) : "Unknown");
        }
    }

    /// Two-letter avatar text; empty (not "?") for number-only calls.
    public string Initials
    {
        get
        {
            if (_isConference || string.IsNullOrWhiteSpace(_resolvedName))
            {
                return "";
            }
            var parts = _resolvedName.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // For example, "Ada Mae Byron" gives "AB" (first and last word), and "Ada" gives "A".
            return parts.Length >= 2
                ? $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant()
                : _resolvedName[..1].ToUpperInvariant();
        }
    }

    public bool HasInitials => Initials.Length > 0;
    public bool HasNoInitials => !HasInitials;

    /// Caller-ID name from the call's own remote-party label, used only when the remote number
    /// matches and the label is not just the number itself; conference and unknown labels are ignored.
    private string CallerIdName(string number)
    {
        var name = _session.RemotePartyName?.Trim();
        if (string.IsNullOrEmpty(name) || name == "Conference" || name == "Unknown")
        {
            return null;
        }
        // A label that only repeats the number in another form, with the same digits, is not
        // treated as a name. For example, "+1 555 0100" for number 15550100.
        if (DigitsKey(_session.RemotePartyNumber) != DigitsKey(number) || DigitsKey(name) == DigitsKey(number))
        {
            return null;
        }
        return name;
    }

    /// <summary>The digits alone, so "+1 555 0100" and "15550100" match.</summary>
    private static string DigitsKey(string? text) => new((text ?? "").Where(char.IsDigit).ToArray());

    private async Task ResolveNameAsync(string number)
    {
        try
        {
            var key = DigitsKey(number);
            if (key.Length == 0)
            {
                return;
            }
            string name = null;
            // Contacts are searched before the phonebook, and the first digit match wins.
            foreach (var contact in await _data.GetContactsAsync())
            {
                if (DigitsKey(contact.Number) == key)
                {
                    name = contact.DisplayName;
                    break;
                }
            }
            if (name is null)
            {
                foreach (var entry in await _data.GetPhonebookAsync())
                {
                    if (DigitsKey(entry.Number) == key)
                    {
                        name = entry.DisplayName;
                        break;
                    }
                }
            }
            if (name is null)
            {
                return;
            }
            // drop a late lookup for a number that is no longer displayed
            if (number != _number)
            {
                return;
            }
            _resolvedName = name;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged(nameof(DisplayName));
                OnPropertyChanged(nameof(Initials));
                OnPropertyChanged(nameof(HasInitials));
                OnPropertyChanged(nameof(HasNoInitials));
            });
        }
        catch
        {
            // lookup is cosmetic; the number stays
        }
    }

    // ---- state → UI ----

    public string TimerText { get => _timerText; private set => Set(ref _timerText, value); }

    public bool IsSpeakerOn => _route.SpeakerOn;

    // mute/hold state picks the control fill and glyph tint from the operator palette
    public bool IsMuted
    {
        get => _isMuted;
        private set
        {
            // The glyph colour is raised even when the value is unchanged. Set returns false in
            // that case, but the palette colour may still need refreshing.
            if (Set(ref _isMuted, value))
            {
                OnPropertyChanged(nameof(MuteBackground));
            }
            OnPropertyChanged(nameof(MuteGlyphColor));
        }
    }

    public Color MuteBackground => _isMuted ? Colors.White : OperatorColors.Get("OpChromeAlt");
    public Color MuteGlyphColor => _isMuted ? OperatorColors.Get("OpChrome") : OperatorColors.Get("OpSurface");

    public bool IsOnHold
    {
        get => _isOnHold;
        private set
        {
            if (Set(ref _isOnHold, value))
            {
                OnPropertyChanged(nameof(HoldBackground));
                OnPropertyChanged(nameof(HoldGlyphColor));
                NotifyStageState();
                // The timer loop also writes "On hold", but it only runs after answer. This covers
                // a call put on hold before it is answered. After unhold, "On hold" stays until
                // the loop or the Answered event rewrites the text.
                if (value)
                {
                    TimerText = "On hold"; // can flip while the clock is still connecting (Ringing…)
                }
            }
        }
    }

    public Color HoldBackground => _isOnHold ? Colors.White : OperatorColors.Get("OpChromeAlt");
    public Color HoldGlyphColor => _isOnHold ? OperatorColors.Get("OpChrome") : OperatorColors.Get("OpSurface");

    // stage status: TRANSFERRING while the consult is open,
    // else CALLING → CONNECTED (answer) → ON HOLD
    public string StageStateText =>
        _isConsultOpen ? "TRANSFERRING" : _isOnHold ? "ON HOLD" : _stageAnswered ? "CONNECTED" : "CALLING";
    public Color StageDotColor => OperatorColors.Get(_stageAnswered && !_isOnHold ? "OpSuccessInk" : "OpWarning");
    public Color TimerColor => OperatorColors.Get(_isOnHold ? "OpWarning" : "OpAccentInk");

    private void NotifyStageState()
    {
        OnPropertyChanged(nameof(StageStateText));
        OnPropertyChanged(nameof(StageDotColor));
        OnPropertyChanged(nameof(TimerColor));
    }

    public bool IsKeypadOpen
    {
        get => _isKeypadOpen;
        private set
        {
            if (Set(ref _isKeypadOpen, value))
            {
                OnPropertyChanged(nameof(IsKeypadClosed));
                // one panel at a time
                if (value)
                {
                    IsTransferOpen = false;
                }
                if (!value)
                {
                    DtmfDisplay = string.Empty; // cleared on every keypad close
                }
            }
        }
    }

    /// Transfer/Add-call keys hide while call controls are replaced by any panel.
    public bool IsKeypadClosed => !_isKeypadOpen && !_isTransferOpen && !_isConsultOpen;

    public bool IsTransferOpen
    {
        get => _isTransferOpen;
        private set
        {
            if (Set(ref _isTransferOpen, value))
            {
                OnPropertyChanged(nameof(IsKeypadClosed));
                if (value)
                {
                    IsKeypadOpen = false;
                    IsConsultOpen = false;
                }
                // closing resets the target prompt unless a consult took over
                else if (!_isConsultOpen)
                {
                    TransferTarget = string.Empty;
                    TransferError = string.Empty;
                    IsAddCallMode = false;
                }
            }
        }
    }

    public bool IsConsultOpen
    {
        get => _isConsultOpen;
        private set
        {
            if (Set(ref _isConsultOpen, value))
            {
                OnPropertyChanged(nameof(IsKeypadClosed));
                if (value)
                {
                    IsKeypadOpen = false;
                    IsTransferOpen = false;
                }
                NotifyStageState();
            }
        }
    }

    public string ConsultNumber
    {
        get => _consultNumber;
        private set { if (Set(ref _consultNumber, value)) { OnPropertyChanged(nameof(ConsultNumberText)); } }
    }

    public string ConsultNumberText => Format.Number(_consultNumber);

    public string ConsultStatusText { get => _consultStatusText; private set => Set(ref _consultStatusText, value); }

    public bool ConsultAnswered { get => _consultAnswered; private set => Set(ref _consultAnswered, value); }

    // ---- transfer prompt ----

    public string TransferTarget { get => _transferTarget; set => Set(ref _transferTarget, value); }

    public string TransferError
    {
        get => _transferError;
        private set { if (Set(ref _transferError, value)) { OnPropertyChanged(nameof(HasTransferError)); } }
    }

    public bool HasTransferError => _transferError.Length > 0;

    // ---- dtmf echo ----

    public string DtmfDisplay { get => _dtmfDisplay; private set => Set(ref _dtmfDisplay, value); }

    public bool IsRecording { get => _isRecording; private set => Set(ref _isRecording, value); }

    /// Two-mode target widget: "Add call" → ask first; "Transfer" → blind transfer.
    public Command AddCallCommand { get; }

    private bool _isAddCallMode;

    /// True while the target widget was opened from the keypad ADD CALL key.
    public bool IsAddCallMode
    {
        get => _isAddCallMode;
        private set { if (Set(ref _isAddCallMode, value)) { OnPropertyChanged(nameof(TargetPromptTitle)); } }
    }

    public string TargetPromptTitle => IsAddCallMode ? "Add a call" : "Transfer to";

    // ---- commands ----

    public Command MuteCommand { get; }
    public Command RecordCommand { get; }
    public Command KeypadCommand { get; }
    public Command<string> DtmfCommand { get; }
    public Command SpeakerCommand { get; }
    public Command HoldCommand { get; }
    public Command TransferCommand { get; }
    public Command TransferConfirmCommand { get; }
    public Command TransferCancelCommand { get; }
    public Command AskFirstCommand { get; }
    public Command CompleteTransferCommand { get; }
    public Command MergeCommand { get; }
    public Command ConsultCancelCommand { get; }
    public Command HangUpCommand { get; }

    /// Leaves the in-call screen only once, whichever of hang-up or the Ended event lands first.
    private async Task LeaveAsync()
    {
        if (_leaving)
        {
            return;
        }
        _leaving = true;
        Detach();
        await CallStages.LeaveAsync();
    }

    private async void HangupAsync()
    {
        // ignore a second tap while the first hang-up is still running
        if (_hangupBusy)
        {
            return;
        }
        _hangupBusy = true;
        try
        {
            // with a live call, hang up off the UI thread and let the Ended event leave the screen;
            // without one, leave directly
            if (_session.HasActiveCall)
            {
                TimerText = "Ending call…";
                await Task.Run(() => _session.HangupAsync());
            }
            else
            {
                await LeaveAsync();
            }
        }
        finally
        {
            _hangupBusy = false;
        }
    }

    private async void ToggleSpeakerAsync()
    {
        if (!_route.IsSupported || _speakerBusy)
        {
            return;
        }
        _speakerBusy = true;
        // The new value is computed once before switching. The final icon refresh reads the
        // route's real state, whether the switch succeeded or threw.
        var speakerOn = !_route.SpeakerOn;
        try
        {
            // switching the audio route can block — keep it off the UI thread and
            // only refresh the icon once the route settled
            await Task.Run(() => _route.SpeakerOn = speakerOn);
        }
        catch (System.Exception)
        {
            // the icon refresh below shows the actual route
        }
        finally
        {
            _speakerBusy = false;
            // skip once the screen detached
            if (!_detached)
            {
                OnPropertyChanged(nameof(IsSpeakerOn));
            }
        }
    }

    private async void ConfirmTransferAsync()
    {
        // In add-call mode, confirm means ask first. The target then goes through
        // StartConsultAsync instead of a blind transfer.
        if (IsAddCallMode)
        {
            AskFirstCommand.Execute(null);
            return;
        }

        var target = TransferTarget.Trim();
        // _transferBusy is shared by blind transfer, consult start, completion and merge, so only
        // one of them runs at a time.
        if (target.Length == 0 || _transferBusy)
        {
            return;
        }

        _transferBusy = true;
        TransferError = string.Empty;
        try
        {
            if (!await _session.BlindTransferAsync(target))
            {
                TransferError = "Transfer failed — still connected";
            }
        }
        finally { _transferBusy = false; }
    }

    /// Keypad HOLD: the hold state follows the session's answer rather than a prediction.
    private async void ToggleHoldAsync()
    {
        // Hold is blocked during a consult, because the consult flow manages hold on the session
        // itself.
        if (_session.HasActiveCall && !IsConsultOpen)
        {
            IsOnHold = await _session.ToggleHoldAsync();
        }
    }

    private async void CompleteConsultAsync()
    {
        if (!ConsultAnswered || _transferBusy)
        {
            return; // no transfer to a party that never picked up
        }

        _transferBusy = true;
        try
        {
            if (!await _session.CompleteAttendedTransferAsync())
            {
                ConsultStatusText = "Transfer failed — still connected";
            }
        }
        finally { _transferBusy = false; }
    }

    private async void MergeConsultAsync()
    {
        if (!ConsultAnswered || _transferBusy)
        {
            return;
        }

        _transferBusy = true;
        try
        {
            // tell the session a merge is coming, and cancel that if the merge fails
            _session.ExpectMerge();
            ConsultStatusText = "Merging…";
            if (!await _data.MergeCallsAsync())
            {
                _session.CancelMerge();
                ConsultStatusText = "Couldn't merge — still connected";
            }
        }
        finally { _transferBusy = false; }
    }

    private async void StartConsultAsync()
    {
        var target = TransferTarget.Trim();
        if (target.Length == 0 || _transferBusy)
        {
            return;
        }

        _transferBusy = true;
        TransferError = string.Empty;
        try
        {
            if (!await _session.StartConsultAsync(target))
            {
                // The prompt is reopened on failure. A Ringing consult event may already have closed it
                // by opening the consult panel.
                IsTransferOpen = true;
                TransferError = _lastConsultError.Length > 0
                    ? _lastConsultError
                    : "Consult failed — still connected";
                SyncCallControls();
            }
        }
        finally { _transferBusy = false; }
    }

    private async void CancelConsultAsync()
    {
        await _session.CancelConsultAsync();
    }

    private async void ToggleRecordingAsync()
    {
        if (!_session.HasActiveCall || _recordBusy)
        {
            return;
        }
        _recordBusy = true;
        try
        {
            // A null result means the recording state is unknown, so the current flag is left
            // unchanged.
            if (await _data.SetCallRecordingAsync(!IsRecording) is { } recording)
            {
                IsRecording = recording;
            }
        }
        finally { _recordBusy = false; }
    }
}
