using System.Collections.ObjectModel;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;

namespace Welranex.Mobile.ViewModels;

/// <summary>One row of the dial screen’s match list.</summary>
/// <param name="Number">Dialable number.</param>
/// <param name="DisplayName">Caller name.</param>
/// <param name="NumberText">Display-formatted number.</param>
/// <param name="IsMatch">True for directory matches (avatar + presence); false for history rows (indicator dot).</param>
/// <param name="Initials">Avatar initials (matches only).</param>
/// <param name="AvatarColor">Avatar background — derived from <paramref name="Number"/> (matches only).</param>
/// <param name="PresenceColor">Presence dot — derived from the contact’s broad presence state (matches only).</param>
/// <param name="IsInbound">History row: last call was inbound.</param>
/// <param name="IsOutbound">History row: last call was outbound.</param>
/// <param name="IsMissed">History row: last call was missed.</param>
public sealed record DialerSuggestion(
    string Number,
    string DisplayName,
    string NumberText,
    bool IsMatch,
    string Initials,
    Color AvatarColor,
    Color PresenceColor,
    bool IsInbound,
    bool IsOutbound,
    bool IsMissed);

/// <summary>
/// One dial surface for every destination: numbers, SIP URIs, letters, and dial codes all type and
/// dial from here. The destination picker (<see cref="DialDevice"/>) decides where the call goes — the device
/// or the desk phone. → <see cref="InCallViewModel"/> (device) / <see cref="IPbxData.CtiDialAsync"/> (desk);
/// "anywhere, anyhow": the path the PBX normally hands to ChanX is accepted directly.
/// </summary>
public sealed class DialerViewModel : ViewModelBase
{
    private readonly TunnelSession _session;
    private readonly IPbxData _data;
    private readonly DesktopUiState _ui;
    private readonly ICallAudio _audio;

    /// <summary>
    /// Clear the entered number only when the tab was left <b>after a call</b> (set by <see cref="DialAsync"/>,
    /// read by <see cref="OnShown"/>) — otherwise the keypad keeps its contents so a history tap that
    /// switched to the dial tab on the way is seen, and a half-typed number survives a round trip.
    /// </summary>
    private bool _clearOnReturn;

    public DialerViewModel(TunnelSession session, IPbxData data, DesktopUiState ui, ICallAudio audio)
    {
        _session = session;
        _data = data;
        _ui = ui;
        _audio = audio;
        // Typing clears any earlier hint, so a stale error does not stay on screen over a new
        // number.
        AppendCommand = new Command<string>(d => { Number += d; Hint = string.Empty; });
        BackspaceCommand = new Command(() =>
        { if (Number.Length > 0) Number = Number[..^1]; }, () => Number.Length > 0);
        CallCommand = new Command(async () => await DialAsync(Number), () => Number.Length > 0);
        _openInCallCommand = new Command(async () =>
            await Shell.Current.GoToAsync($"incall?number={Uri.EscapeDataString(Number.Length > 0 ? Number : "101")}"));
        // The status handler hands the refresh to the main thread, so bound properties are always
        // set there.
        _session.StatusChanged += _ => MainThread.BeginInvokeOnMainThread(RefreshSipState);
        RefreshSipState();
    }

    /// <summary>Places the call when a suggestion row is tapped.</summary>
    public async Task DialSuggestionAsync(DialerSuggestion s) => await DialAsync(s.Number);

    /// <summary>
    /// Places a call to <paramref name="number"/> from the shared dial surface — the one place
    /// every destination goes: the device tunnel (→ <see cref="InCallViewModel"/>) or the desk phone, chosen
    /// by the destination picker. Shared by the keypad, suggestion rows and history rows. SIP URIs
    /// (user@host) dial verbatim either way — the PBX normally hands the device that exact path to ChanX.
    /// </summary>
    private async Task DialAsync(string number)
    {
        // An empty number is ignored, so a row with an empty number places no call.
        if (number.Length == 0) return;
        // Desk destination: the system rings the desk Yealink and the call is integrated
        // (BLF / hold / transfer light up) exactly like an inner call — instead of dialling on the device.
        if (_ui.DialDevice == DialDevice.DeskPhone && await _data.HasLiveFeedsAsync())
        {
            Hint = "Ringing your desk phone…";
            // The number is cleared only when the desk phone actually rang. _clearOnReturn is not
            // set on this path, because the tab is never left.
            if (!await _data.CtiDialAsync(number, SelectedCallerId))
                Hint = "Couldn't ring your desk phone";
            else Number = string.Empty;
            return;
        }
        if (!_session.IsConnected) { Hint = "Not connected — check Settings › Connection"; return; }
        // A connected but unregistered session gets its own hint, because the call can go through
        // once registration completes.
        if (!_session.IsRegistered) { Hint = "Registering… try again in a moment"; return; }
        Hint = string.Empty;
        // The page implements IQueryAttributable, so the number arrives as a query property (the bare
        // page-class route no longer reaches OnNavigatedTo with ShellNavigationState query parameters).
        await Shell.Current.GoToAsync($"incall?number={Uri.EscapeDataString(number)}");
        _session.CallAsync(number, selectedCallerId: SelectedCallerId); // fire-and-forget; events drive the page
        // The number stays visible for now; OnShown clears it the next time the dialer tab is
        // shown.
        _clearOnReturn = true;
    }

    /// <summary>Fills the entry without dialing — invalid history rows, where the user fixes the number.</summary>
    public void Prefill(string number)
    {
        // This cancels any pending post-call clear, so the prefilled number survives the OnShown
        // that follows the tab switch.
        _clearOnReturn = false;
        Number = number;
    }

    /// <summary>
    /// Called when the dialer tab is selected (Shell shown) — clears the entered number only after a
    /// call (so redial starts fresh).
    /// </summary>
    public void OnShown()
    {
        if (!_clearOnReturn) return;
        _clearOnReturn = false;
        Number = string.Empty;
    }


    /// <summary>The number being composed.</summary>
    public string Number
    {
        get => _number;
        set
        {
            // Per-key feedback for keypad input: the entry only ever grows by appending while the
            // value stays a prefix, so any longer change is one typed/pasted digit. Deletions and
            // pastes are silent (and the gating keeps the OnShown clear silent too).
            if (value.Length == _number.Length + 1 && value.StartsWith(_number, StringComparison.Ordinal))
                _audio.PlayKeyTone(value[^1]);
            // Set returns false for an unchanged value. Re-assigning the same number therefore
            // skips the command refresh and the suggestion rebuild.
            if (Set(ref _number, value))
            {
                BackspaceCommand.ChangeCanExecute();
                CallCommand.ChangeCanExecute();
                OnPropertyChanged(nameof(HasInput));
                OnPropertyChanged(nameof(HasNoInput));
                RebuildSuggestions();
            }
        }
    }

    public bool HasInput => _number.Length > 0;
    public bool HasNoInput => _number.Length == 0;

    public string Hint
    {
        get => _hint;
        set { if (Set(ref _hint, value)) OnPropertyChanged(nameof(HasHint)); }
    }

    /// <summary>True when there is a hint to show (Not connected / registering…).</summary>
    public bool HasHint => _hint.Length > 0;

    // ---- SIP status card ----
    public bool IsSipReady
    {
        get => _isSipReady;
        private set => Set(ref _isSipReady, value);
    }

    public string SipStatusShort
    {
        get => _sipStatusShort;
        private set => Set(ref _sipStatusShort, value);
    }

    private void RefreshSipState()
    {
        IsSipReady = _session.IsConnected && _session.IsRegistered;
        // READY needs both connected and registered. Connected but not yet registered shows
        // CONNECTING…, and anything else shows OFFLINE.
        SipStatusShort = IsSipReady ? "READY" : _session.IsConnected ? "CONNECTING…" : "OFFLINE";
        SipStatusColor = OperatorColors.Get(IsSipReady ? "OpSuccessInk"
            : _session.IsConnected ? "OpWarning"
            : "OpErrorInk");
    }

    /// <summary>Mono register-dot colour — green registered / amber connecting / red offline.</summary>
    public Color SipStatusColor
    {
        get => _sipStatusColor;
        private set => Set(ref _sipStatusColor, value);
    }

    // ---- bottom caller-ID bar ----

    /// <summary>"ext · PBX host" — loaded once from the saved config.</summary>
    public string ExtSystemText
    {
        get => _extSystemText;
        private set => Set(ref _extSystemText, value);
    }

    /// <summary>Loads the extension/system line once, from the saved connection.</summary>
    /// <param name="config">Config store.</param>
    public async Task LoadIdentityAsync(ConfigStore config)
    {
        // A non-empty text marks the line as loaded. When no config is stored, the text stays
        // empty and the next call tries again.
        if (_extSystemText.Length > 0) return;
        var stored = await config.LoadAsync();
        if (stored is null) return;
        ExtSystemText = $"{stored.Config.Extension} · {ConfigStore.HostOf(stored.BaseUrl)}";
    }

    // ---- live number suggestions (directory matches, or recent calls) ----
    public ObservableCollection<DialerSuggestion> Suggestions { get; } = new();

    public string SuggestionHeader
    {
        get => _suggestionHeader;
        private set => Set(ref _suggestionHeader, value);
    }

    private string _number = string.Empty, _hint = string.Empty, _extSystemText = string.Empty;
    private bool _isSipReady;
    private string _sipStatusShort = "OFFLINE", _suggestionHeader = "RECENT";
    private Color _sipStatusColor = Colors.Transparent;
    /// <summary>
    /// Both lists stay empty until LoadSuggestionsAsync runs, so an earlier rebuild shows RECENT
    /// with no rows.
    /// </summary>
    private IReadOnlyList<ContactItem> _contacts = [];
    private IReadOnlyList<CallHistoryItem> _history = [];

    /// <summary>Loads the directory + history sources for the suggestion list (once per dialer activation).</summary>
    public async Task LoadSuggestionsAsync()
    {
        _contacts = await _data.GetContactsAsync();
        _history = await _data.GetCallHistoryAsync();
        RebuildSuggestions();
        // Caller-ID choice: the account's PBX numbers behind a picker, default = the
        // account's default. Off-PBX hosts return nothing — the picker keeps only the Default row and
        // the call keeps dialling the default, exactly as before.
        await LoadMyNumbersAsync();
    }

    /// <summary>Picker rows; <see cref="CallerIdIndex"/>0 is always the Default row.</summary>
    public ObservableCollection<string> CallerIdChoices { get; } = [];

    /// <summary>Selected row; feeds the originate as the per-call caller ID (empty = default).</summary>
    public int CallerIdIndex
    {
        get => _callerIdIndex;
        // Any index outside the value list, negative included, falls back to 0 (Default), so
        // SelectedCallerId never reads past the list. CallerIdChoices always has the same count as
        // _callerIdValues.
        set => Set(ref _callerIdIndex, value < 0 || value >= _callerIdValues.Count ? 0 : value);
    }

    /// <summary>True when the account has PBX numbers to choose between.</summary>
    public bool HasCallerIdChoice
    {
        get => _hasCallerIdChoice;
        private set => Set(ref _hasCallerIdChoice, value);
    }

    /// <summary>The bar line — the account's PBX number when known and there is no choice, else empty.</summary>
    public string MyNumberText
    {
        get => _myNumberText;
        private set { if (Set(ref _myNumberText, value)) OnPropertyChanged(nameof(HasMyNumberText)); }
    }

    /// <summary>True once a non-empty number is shown.</summary>
    public bool HasMyNumberText => _myNumberText.Length > 0;

    /// <summary>Caller-ID sent with the next originate; <see langword="null"/> = the account default.</summary>
    private string? SelectedCallerId =>
        _callerIdValues.ElementAtOrDefault(_callerIdIndex); // [0] is null (Default)

    /// <summary>The picker rows' values; index 0 is the account default (<see langword="null"/>).</summary>
    private List<string?> _callerIdValues = [null];
    private int _callerIdIndex;
    private bool _hasCallerIdChoice;
    private string _myNumberText = string.Empty;

    /// <summary>Probes the account's PBX numbers: seeds the picker rows + the bar line.</summary>
    private async Task LoadMyNumbersAsync()
    {
        var me = await _data.GetMyNumbersAsync();
        // The default is a row of its own; the picker can't offer the same number twice.
        var numbers = me?.CallerIds.Where(n => n != me.CallerId).ToList() ?? [];
        // Capture the selected value before replacing the list, because SelectedCallerId reads the
        // list. If that value is gone after the refresh, IndexOf gives -1 and Math.Max falls back
        // to 0 (Default). A null choice is found at index 0. Example: values [null, "A", "B"] with
        // "B" selected, then a refresh that returns only "B", gives [null, "B"] with index 1.
        var previous = SelectedCallerId;
        _callerIdValues = [null, .. numbers];
        CallerIdChoices.Clear();
        // A null or empty default number gives a plain "Default" row.
        CallerIdChoices.Add(me?.CallerId is { Length: > 0 } d ? $"Default · {Format.Number(d)}" : "Default");
        foreach (var n in numbers) CallerIdChoices.Add(Format.Number(n));
        CallerIdIndex = Math.Max(0, _callerIdValues.IndexOf(previous)); // keep the choice across refreshes
        // Set raises a change only when the index value differs. The rows were just rebuilt, so
        // the picker is told to re-read the selection even when the index stays the same.
        OnPropertyChanged(nameof(CallerIdIndex));
        HasCallerIdChoice = numbers.Count > 0;
        // The bar shows the number only when there is no picker and the default number is known
        // and non-empty.
        MyNumberText = HasCallerIdChoice || me?.CallerId is not { Length: > 0 } id
            ? string.Empty // a choice belongs in the chip, not the bar text
            : $"Your number {Format.Number(id)}";
    }

    /// <summary>The first two directory matches for the current input.</summary>
    public ObservableCollection<DialerSuggestion> TopMatches { get; } = new();

    /// <summary>
    /// Rebuilds the match list from the current input: a non-empty query shows directory matches (display
    /// name or space-stripped number) capped at six, the first two also as top matches; an empty query
    /// shows the last four calls under RECENT.
    /// </summary>
    private void RebuildSuggestions()
    {
        Suggestions.Clear();
        TopMatches.Clear();
        var q = _number.Trim();
        if (q.Length == 0)
        {
            SuggestionHeader = "RECENT";
            foreach (var c in _history.OrderByDescending(c => c.When).Take(4))
                Suggestions.Add(new DialerSuggestion(c.Number, c.DisplayName, Format.Number(c.Number), false,
                    string.Empty, Colors.Transparent, Colors.Transparent,
                    c.Direction == CallDirection.Inbound && !c.Missed, c.Direction == CallDirection.Outbound, c.Missed));
            return;
        }
        // Spaces are stripped from both the query and the contact number, so the spacing of either
        // side does not matter. Typing "12 34" matches a stored "1 234 5". The name match uses q
        // with its spaces kept.
        var digits = q.Replace(" ", string.Empty);
        var directoryMatches = _contacts
            .Where(c => c.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                        c.Number.Replace(" ", string.Empty).Contains(digits, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.LastName).ThenBy(c => c.FirstName).Take(6).ToList();
        SuggestionHeader = directoryMatches.Count > 0 ? "MATCHES" : "NO MATCHES";
        // TopMatches repeats the first two rows of Suggestions; both lists are rebuilt from the
        // same directoryMatches.
        foreach (var c in directoryMatches.Take(2))
            TopMatches.Add(new DialerSuggestion(c.Number, c.DisplayName, Format.Number(c.Number), true, c.Initials,
                OperatorColors.Avatar(c.Number), OperatorColors.Presence(c.Presence),
                false, false, false));
        foreach (var c in directoryMatches)
            Suggestions.Add(new DialerSuggestion(c.Number, c.DisplayName, Format.Number(c.Number), true, c.Initials,
                OperatorColors.Avatar(c.Number), OperatorColors.Presence(c.Presence),
                false, false, false));
    }

    /// <summary>Appends a keypad digit to <see cref="Number"/> and refreshes suggestions.</summary>
    public Command<string> AppendCommand { get; }

    /// <summary>Removes the last character when the number is non-empty.</summary>
    public Command BackspaceCommand { get; }

    /// <summary>Initiates the outbound call when the number is non-empty.</summary>
    public Command CallCommand { get; }

    private readonly Command _openInCallCommand;

}
