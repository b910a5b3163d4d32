using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Pages;

/// <summary>
/// The desktop window's single page: the rail of sections on the left, the active
/// section's desktop view in the middle with the call strip above it, and the BLF keys
/// on the right. The rail's badges, the You avatar, the call strip and the keys bind to
/// <see cref="DesktopShellViewModel"/>; each section view binds its own view model.
/// </summary>
public partial class DesktopHostPage : ContentPage
{
    private readonly DesktopShellViewModel _vm;
    private readonly DialerViewModel _dialer;
    private readonly ContactsViewModel _contacts;
    private readonly DirectoryViewModel _directory;
    private readonly HistoryViewModel _history;
    private readonly ChatViewModel _chat;
    private readonly VoicemailViewModel _voicemail;
    private readonly MeetViewModel _meet;
    private readonly RecordingsViewModel _recordings;
    private readonly SettingsViewModel _settings;
    private readonly HotkeyDispatcher _hotkeys;
    private readonly ConfigStore _store;

    /// <summary>
    /// Section views are built on first visit and kept, so each keeps its scroll and state;
    /// switching sections only flips their visibility.
    /// </summary>
    private readonly Dictionary<string, View> _sections = new();

    public DesktopHostPage(
        DesktopShellViewModel vm,
        DialerViewModel dialer,
        ContactsViewModel contacts,
        DirectoryViewModel directory,
        HistoryViewModel history,
        ChatViewModel chat,
        VoicemailViewModel voicemail,
        MeetViewModel meet,
        RecordingsViewModel recordings,
        SettingsViewModel settings,
        HotkeyDispatcher hotkeys,
        ConfigStore store)
    {
        _vm = vm;
        _dialer = dialer;
        _contacts = contacts;
        _directory = directory;
        _history = history;
        _chat = chat;
        _voicemail = voicemail;
        _meet = meet;
        _recordings = recordings;
        _settings = settings;
        _hotkeys = hotkeys;
        _store = store;

        InitializeComponent();
        BindingContext = vm;
        ShowSection("dialer");
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _hotkeys.OpenDialerRequested += OnOpenDialerRequested;
        _settings.Attach();
        _vm.StartRefresh();

        // Each load stands alone: a failed one leaves its part as it was.
        try { await _vm.LoadAsync(); } catch { }
        try { await _vm.RefreshQueueStateAsync(); } catch { }
        try { await _settings.LoadDesktopAsync(); } catch { }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _hotkeys.OpenDialerRequested -= OnOpenDialerRequested;
        _vm.StopRefresh();
        _settings.Detach();
    }

    /// <summary>The dialer hotkey can fire off the UI thread.</summary>
    private void OnOpenDialerRequested() =>
        MainThread.BeginInvokeOnMainThread(() => ShowSection("dialer"));

    private void OnRailActivated(object? sender, EventArgs e)
    {
        var key = (sender as Element)?.ClassId;
        if (key == "more")
        {
            // The "more" slot holds two sections, picked from its menu.
            PresenceOverlay.IsVisible = false;
            MoreOverlay.IsVisible = !MoreOverlay.IsVisible;
            return;
        }

        if (key is { Length: > 0 })
            ShowSection(key);
    }

    private void OnMoreItemClicked(object? sender, EventArgs e)
    {
        if ((sender as Element)?.ClassId is { Length: > 0 } key)
            ShowSection(key);
    }

    private void OnAvatarClicked(object? sender, EventArgs e)
    {
        MoreOverlay.IsVisible = false;
        PresenceOverlay.IsVisible = !PresenceOverlay.IsVisible;
    }

    private void OnOverlayTapped(object? sender, TappedEventArgs e) => ClosePopovers();

    private void OnSignOutTapped(object? sender, EventArgs e)
    {
        ClosePopovers();
        if (_settings.SignOutCommand.CanExecute(null))
            _settings.SignOutCommand.Execute(null);
    }

    private async void OnBlfKeyClicked(object? sender, EventArgs e)
    {
        if ((sender as BindableObject)?.BindingContext is BlfKeyRow row)
            await _vm.HandleBlfKeyAsync(row);
    }

    private void ClosePopovers()
    {
        MoreOverlay.IsVisible = false;
        PresenceOverlay.IsVisible = false;
    }

    private void ShowSection(string key)
    {
        ClosePopovers();
        if (!_sections.TryGetValue(key, out var view))
        {
            view = CreateSection(key);
            _sections[key] = view;
            SectionHost.Children.Add(view);
        }

        _vm.ActiveSection = key;
        // Visibility is flipped after the new view is in place; the chat view reads its own
        // IsVisible to know whether its thread is on screen.
        foreach (var (k, v) in _sections)
            v.IsVisible = k == key;

        _ = LoadSectionAsync(key);
    }

    private View CreateSection(string key) => key switch
    {
        "contacts" => new TeamDesktopView { BindingContext = _contacts },
        "directory" => new DirectoryDesktopView { BindingContext = _directory },
        "history" => new HistoryDesktopView { BindingContext = _history },
        "chat" => new ChatDesktopView { BindingContext = _chat },
        "voicemail" => new VoicemailDesktopView { BindingContext = _voicemail },
        "meet" => new MeetDesktopView { BindingContext = _meet },
        "recordings" => new RecordingsDesktopView { BindingContext = _recordings },
        "settings" => new SettingsDesktopView { BindingContext = _settings },
        _ => new DialerDesktopView { BindingContext = _dialer },
    };

    /// <summary>Refreshes the section being shown; a failed load keeps what is on screen.</summary>
    private async Task LoadSectionAsync(string key)
    {
        try
        {
            switch (key)
            {
                case "dialer":
                    // Clears a finished call's number before the fresh suggestions land.
                    _dialer.OnShown();
                    await _dialer.LoadIdentityAsync(_store);
                    await _dialer.LoadSuggestionsAsync();
                    break;
                case "contacts":
                    await _contacts.LoadAsync();
                    break;
                case "directory":
                    await _directory.LoadAsync();
                    break;
                case "history":
                    await _history.LoadAsync();
                    break;
                case "chat":
                    // The chat view reports its own visibility, so the load does not.
                    await _chat.LoadAsync(false);
                    break;
                case "voicemail":
                    await _voicemail.LoadAsync();
                    break;
                case "meet":
                    await _meet.LoadAsync();
                    break;
                case "recordings":
                    await _recordings.LoadAsync();
                    break;
                case "settings":
                    await _settings.LoadDesktopAsync();
                    break;
            }
        }
        catch
        {
            // Keep what's shown.
        }
    }
}
