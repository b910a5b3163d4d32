namespace Welranex.Mobile.Pages;

using Welranex.Mobile.Models;
using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;
using Welranex.Mobile.Views;

/// <summary>
/// The tablet Pad: a sidebar of destinations in the left column, the matching
/// small-screen list view in a fixed middle column, and a detail column on the
/// right that shows an empty state, the selected item or the active call.
/// In portrait the sidebar collapses and can be toggled back.
/// </summary>
public partial class PadRootPage : ContentPage
{
    private sealed record Destination(string Key, string Title, string IconKey, string EmptyTitle, string EmptySub);

    private static readonly Destination[] Destinations =
    [
        new("dialer", "Dialer", "IconDialpad", "Ready to dial", "Enter a name or number — the call opens right here."),
        new("contacts", "Contacts", "IconAccount", "No contact selected", "Pick someone from the list to see their details and recent calls."),
        new("history", "History", "IconHistory", "Call history", "Tap a call in the list to ring that number back."),
        new("voicemail", "Voicemail", "IconVoicemail", "No message selected", "Pick a message to read the full transcript and play it."),
        new("chat", "Chat", "IconChat", "No conversation selected", "Pick a conversation to read it and reply."),
    ];

    private readonly Dictionary<string, View> _lists = new();
    private readonly Dictionary<string, Border> _navRows = new();
    private readonly IServiceProvider _services;
    private readonly TunnelSession _session;
    private PadCallViewModel? _padCall;
    private PadInCallView? _padCallView;
    private ChatViewModel? _chatVm;
    private Window? _window;
    private string _current = "dialer";
    private bool _sidebarShown = true;
    private bool? _wasPortrait;

    public PadRootPage()
    {
        InitializeComponent();
        _services = IPlatformApplication.Current!.Services;
        _session = _services.GetRequiredService<TunnelSession>();
        // StatusChanged can be raised off the UI thread, so the labels are updated via the main
        // thread.
        _session.StatusChanged += _ => MainThread.BeginInvokeOnMainThread(RefreshRegistration);

        BuildNav();
        // Select runs before the identity load and any size event, so the dialer list and empty
        // state are present from the first frame.
        Select("dialer");
        // Not awaited; the account labels fill in whenever the stored config arrives and stay
        // unchanged if none is stored.
        LoadIdentityAsync();
        RefreshRegistration();
        SizeChanged += (_, _) => ApplyOrientation();
    }

    private void BuildNav()
    {
        foreach (var destination in Destinations)
        {
            var row = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                Padding = new Thickness(12, 10),
                BackgroundColor = Colors.Transparent,
            };

            var content = new HorizontalStackLayout { Spacing = 12 };
            var icon = new Microsoft.Maui.Controls.Shapes.Path
            {
                StrokeThickness = 1.6,
                StrokeLineCap = Microsoft.Maui.Controls.Shapes.PenLineCap.Round,
                StrokeLineJoin = Microsoft.Maui.Controls.Shapes.PenLineJoin.Round,
                Fill = Colors.Transparent,
                Stroke = new SolidColorBrush(OperatorColors.Get("OpMuted")),
                WidthRequest = 21,
                HeightRequest = 21,
                Aspect = Stretch.Uniform,
                VerticalOptions = LayoutOptions.Center,
            };
            // An icon key missing from resources leaves the path empty instead of throwing.
            if (AppRes.TryGet<Microsoft.Maui.Controls.Shapes.Geometry>(destination.IconKey, out var geometry))
            {
                icon.Data = geometry;
            }
            content.Add(icon);
            content.Add(new Label
            {
                Text = destination.Title,
                FontSize = 15.5,
                TextColor = OperatorColors.Get("OpInk"),
                VerticalOptions = LayoutOptions.Center,
            });
            row.Content = content;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => Select(destination.Key);
            row.GestureRecognizers.Add(tap);

            _navRows[destination.Key] = row;
            NavItems.Add(row);
        }
    }

    private void Select(string key)
    {
        _current = key;
        // First throws if the key is not one of Destinations; only keys from that array reach
        // here.
        var destination = Destinations.First(d => d.Key == key);
        ListTitle.Text = destination.Title;

        foreach (var (k, row) in _navRows)
        {
            row.BackgroundColor = k == key ? OperatorColors.Get("OpAccentSoft") : Colors.Transparent;
        }

        ListHost.Content = GetList(key);
        // During a call the detail column keeps the call view; switching destinations only changes
        // the list and title.
        if (_padCallView == null)
        {
            DetailHost.Content = PadDetailViews.Empty(destination.IconKey, destination.EmptyTitle, destination.EmptySub);
        }
        // Leaving any open chat thread, including by re-selecting Chat, tells the chat view model
        // the thread is no longer on screen.
        _chatVm?.SetViewVisible(false);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The window is stored so OnDisappearing unsubscribes from the same window it subscribed
        // to, even if Window has changed.
        _window = Window;
        if (_window is null)
        {
            return;
        }

        _window.Activated += OnWindowActivated;
        _window.Deactivated += OnWindowDeactivated;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (_window is null)
        {
            return;
        }

        _window.Activated -= OnWindowActivated;
        _window.Deactivated -= OnWindowDeactivated;
        _window = null;
    }

    private void OnWindowActivated(object? sender, EventArgs e) => _chatVm?.SetWindowActive(true);

    private void OnWindowDeactivated(object? sender, EventArgs e) => _chatVm?.SetWindowActive(false);

    /// <summary>Lazily builds (and caches) each destination's small-screen
    /// list view: same view, same bound VM — the TabView is unchanged except
    /// that its row taps project into the detail column.</summary>
    private View GetList(string key)
    {
        // Each list view and its view model load happen once; later visits reuse the same view,
        // keeping its scroll and selection.
        if (_lists.TryGetValue(key, out var existing))
        {
            return existing;
        }

        View view;
        switch (key)
        {
            case "dialer":
                var dialer = _services.GetRequiredService<DialerViewModel>();
                var dialerView = new PhoneDialerView
                {
                    BindingContext = dialer,
                    Tablet = true,
                };
                dialerView.CallRequested += (_, number) => StartPadCall(number);
                dialer.LoadSuggestionsAsync();
                dialer.LoadIdentityAsync(_services.GetRequiredService<ConfigStore>());
                view = dialerView;
                break;

            case "contacts":
                var directory = _services.GetRequiredService<DirectoryViewModel>();
                var directoryView = new PhoneDirectoryView { BindingContext = directory };
                directoryView.RowActivated += (_, row) => ShowContactDetail(row);
                directory.LoadAsync();
                view = directoryView;
                break;

            case "history":
                var history = _services.GetRequiredService<HistoryViewModel>();
                var historyView = new PhoneHistoryView { BindingContext = history };
                historyView.RowActivated += (_, row) => StartPadCall(row.Number);
                history.LoadAsync();
                view = historyView;
                break;

            case "voicemail":
                var voicemail = _services.GetRequiredService<VoicemailViewModel>();
                var voicemailView = new PhoneVoicemailView { BindingContext = voicemail };
                voicemailView.RowActivated += (_, row) => ShowVoicemailDetail(row, voicemail);
                voicemail.LoadAsync();
                view = voicemailView;
                break;

            // Any key not matched above builds the chat list, so "chat" relies on this default.
            default:
                var chat = _services.GetRequiredService<ChatViewModel>();
                var chatView = new PhoneChatListView { BindingContext = chat };
                chatView.RowActivated += (_, row) => ShowChatThread(row, chat);
                chat.Attach();
                chat.LoadAsync(false);
                // Stashed so window activation drives SetWindowActive and
                // leaving the thread drives SetViewVisible.
                _chatVm = chat;
                view = chatView;
                break;
        }

        _lists[key] = view;
        return view;
    }

    /// <summary>
    /// A contact row's call history is <see cref="IPbxData.GetCallHistoryAsync"/>
    /// filtered to that number (spaces ignored), regardless of direction,
    /// sorted newest-first and rendered in the detail column without
    /// disturbing the list's selection/scroll.
    /// </summary>
    private async void ShowContactDetail(DirectoryRow row)
    {
        // A live call keeps the detail column — a directory selection must
        // not stomp it mid-call.
        if (_padCallView != null)
        {
            return;
        }

        var key = _current;
        var data = _services.GetRequiredService<IPbxData>();
        IReadOnlyList<CallHistoryItem> recent = [];
        try
        {
            var all = await data.GetCallHistoryAsync();
            // Spaces are stripped on both sides, so "555 0100" matches "5550100"; other formatting
            // differences still prevent a match.
            var bare = row.Number.Replace(" ", "");
            recent = all.Where(h => h.Number.Replace(" ", "") == bare)
                .OrderByDescending(h => h.When)
                .ToList();
        }
        catch
        {
            // Detail view's own empty state covers "no recent calls".
        }

        // A call that started, or another destination chosen, during the fetch keeps the column.
        if (_padCallView != null || _current != key)
        {
            return;
        }

        DetailHost.Content = PadDetailViews.ContactDetail(row, recent, number => StartPadCall(number));
    }

    /// <summary>
    /// Opens a conversation in the detail column using the existing
    /// <see cref="PhoneChatThreadView"/> under a header with the conversation
    /// title, bound to the same <see cref="ChatViewModel"/> as the list.
    /// </summary>
    private async void ShowChatThread(ChatRow row, ChatViewModel vm)
    {
        if (_padCallView != null)
        {
            return;
        }

        var thread = new PhoneChatThreadView { BindingContext = vm };
        var header = new Label
        {
            Text = row.Title,
            FontFamily = "PoppinsSemiBold",
            FontSize = 17,
            TextColor = OperatorColors.Get("OpInk"),
            Padding = new Thickness(20, 14),
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
            },
        };
        grid.Add(header, 0, 0);
        grid.Add(thread, 0, 1);
        DetailHost.Content = grid;

        // Marked visible before the conversation loads, so messages arriving during the load count
        // as seen by an open view.
        vm.SetViewVisible(true);
        await vm.OpenConversationAsync(row);
        // Scrolls after the load finishes so the newest message is already in the list.
        thread.ScrollToNewest();
    }

    /// <summary>Shows a voicemail in the detail column; its call-back action
    /// dials through <see cref="StartPadCall"/> with spaces removed, not a
    /// Dialer destination switch. A live call keeps the detail column.</summary>
    private void ShowVoicemailDetail(VoicemailRow row, VoicemailViewModel vm)
    {
        if (_padCallView != null)
        {
            return;
        }

        DetailHost.Content = PadDetailViews.VoicemailDetail(
            row,
            vm,
            number => StartPadCall(number.Replace(" ", "")));
    }

    /// <summary>Expands an active call into the detail column in place of
    /// whatever was shown, sharing the tunnel's call via
    /// <see cref="PadCallViewModel"/>. Ends back to the empty state for the
    /// current destination.</summary>
    private void StartPadCall(string number)
    {
        // A second call is refused while one is live, so a history or voicemail tap during a call
        // does nothing rather than replacing the call view.
        if (number.Length == 0 || _padCallView != null)
        {
            return;
        }

        // Both connected and registered are required, the same pair that RefreshRegistration shows
        // as READY; a tap while CONNECTING or OFFLINE is dropped silently.
        if (!_session.IsConnected || !_session.IsRegistered)
        {
            return;
        }

        // The call is started without waiting, and the call view appears at once; PadCallViewModel
        // is expected to follow the session's call state and raise CallEnded.
        _ = _session.CallAsync(number);
        _padCall = new PadCallViewModel(_session);
        _padCall.CallEnded += EndPadCall;
        _padCallView = new PadInCallView { BindingContext = _padCall };
        DetailHost.Content = _padCallView;
        _chatVm?.SetViewVisible(false);
        CallChip.IsVisible = true;
        CallChipLabel.Text = $"On a call · {number}";
    }

    private void EndPadCall()
    {
        // The view model is disposed before the fields are cleared, so its handlers on the session
        // stop before a new call can create another.
        _padCall?.Dispose();
        _padCall = null;
        _padCallView = null;
        CallChip.IsVisible = false;
        // Re-selecting the current destination puts its empty state back in the detail column,
        // because _padCallView is already null here.
        Select(_current);
    }

    private void OnCallChipTapped(object? sender, TappedEventArgs e)
    {
        // After a contact, voicemail or chat detail has replaced the call view, the chip brings
        // back the same live call view rather than building a new one.
        if (_padCallView != null)
        {
            DetailHost.Content = _padCallView;
        }
    }

    private async Task LoadIdentityAsync()
    {
        var stored = await _services.GetRequiredService<ConfigStore>().LoadAsync();
        if (stored == null)
        {
            return;
        }

        // An empty or null display name falls back to the extension, so the initials are taken
        // from the extension.
        var name = stored.Config.DisplayName is { Length: > 0 } dn ? dn : stored.Config.Extension;
        AccountName.Text = name;
        AccountInitials.Text = Format.Initials(name);
        PortraitInitials.Text = AccountInitials.Text;
    }

    private void RefreshRegistration()
    {
        var registered = _session.IsConnected && _session.IsRegistered;
        var text = registered ? "READY" : (_session.IsConnected ? "CONNECTING…" : "OFFLINE");
        var color = OperatorColors.Get(registered ? "OpSuccessInk" : (_session.IsConnected ? "OpWarning" : "OpErrorInk"));
        RegLabel.Text = text;
        RegLabel.TextColor = color;
        RegDot.Fill = new SolidColorBrush(color);
    }

    private void OnAccountTapped(object? sender, TappedEventArgs e) => Sheet.Open();

    /// <summary>Portrait hides the sidebar column and shows the toggle and
    /// the avatar in the list header; landscape shows the sidebar and hides
    /// both. Only a change of orientation resets the sidebar.</summary>
    private void ApplyOrientation()
    {
        // SizeChanged also fires before the first layout with a zero or negative size; deciding
        // orientation from that would lock _wasPortrait to a wrong value until a real rotation.
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        // A square window (Width == Height) counts as landscape.
        var portrait = Width < Height;
        // Only a change of orientation reaches SetSidebar, so a sidebar opened by the toggle in
        // portrait stays open through resizes that keep the same orientation. The first real size
        // always passes, because _wasPortrait starts null.
        if (_wasPortrait == portrait)
        {
            return;
        }

        _wasPortrait = portrait;
        SidebarToggle.IsVisible = portrait;
        PortraitAvatar.IsVisible = portrait;
        SetSidebar(!portrait);
    }

    private void OnSidebarToggleTapped(object? sender, TappedEventArgs e) => SetSidebar(!_sidebarShown);

    private void SetSidebar(bool shown)
    {
        _sidebarShown = shown;
        // A zero-width column hides the sidebar while keeping its controls, so showing it again
        // costs no rebuild.
        SidebarColumn.Width = shown ? new GridLength(272) : new GridLength(0);
    }
}
