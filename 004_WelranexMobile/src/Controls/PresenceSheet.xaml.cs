/*
 * A bottom sheet for setting the user's own presence, editing a status note with an optional
 * auto-clear time, and logging in or out of call queues. Open fetches the shared DesktopUiState
 * and IPbxData, builds the status rows and fills the note field. It then starts the identity and
 * queue loads without waiting and animates the sheet in. Tapping a row runs PickAsync and then
 * Close, and Close saves the note before animating out. The _settingQueueSwitch and _pickingClear
 * flags mark changes made by code, so their event handlers skip them.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.Controls;

public partial class PresenceSheet : ContentView
{
    // The fixed status vocabulary. key, label.
    static readonly (string Key, string Label)[] Statuses =
    {
        ("available", "Available"),
        ("away", "Away"),
        ("dnd", "Do not disturb"),
        ("lunch", "Lunch"),
        ("trip", "Business trip"),
    };

    // Status note auto-clears after (picker index paired with minutes; null = keep).
    static readonly (string Label, int? Minutes)[] NoteClearChoices =
    {
        ("Don't clear", null), ("30 minutes", 30), ("1 hour", 60), ("4 hours", 240),
        ("Today", null), ("This week", 10080),
    };

    /// <summary>
    /// Looked up on the first Open and kept afterwards; either can stay null if the service is not
    /// registered, and most handlers then return early.
    /// </summary>
    DesktopUiState? _ui;
    IPbxData? _data;
    /// <summary>
    /// Keeps repeated Open or Close calls from restarting the animations or saving the note twice.
    /// </summary>
    bool _open;
    /// <summary>
    /// True while code sets QueueSwitch, so OnQueueToggled does not treat that change as a user
    /// action.
    /// </summary>
    bool _settingQueueSwitch;
    /// <summary>
    /// True while Open resets the picker, so OnNoteClearChanged does not send an update.
    /// </summary>
    bool _pickingClear;

    public PresenceSheet()
    {
        InitializeComponent();
    }

    static IServiceProvider? Services => IPlatformApplication.Current?.Services;

    /// <summary>Show the sheet with a slide-up and scrim fade.</summary>
    public async void Open()
    {
        if (_open)
        {
            return;
        }

        _open = true;
        // The ??= means each service is looked up only once for the life of the view.
        _ui ??= Services?.GetService(typeof(DesktopUiState)) as DesktopUiState;
        _data ??= Services?.GetService(typeof(IPbxData)) as IPbxData;
        BuildStatusRows();
        NoteEntry.Text = _ui?.StatusNote ?? string.Empty;
        if (NoteClearPicker.ItemsSource == null)
        {
            NoteClearPicker.ItemsSource = NoteClearChoices.Select(c => c.Label).ToList();
        }

        // Every Open resets the picker to "Don't clear"; a clear time chosen earlier is not shown
        // again.
        _pickingClear = true;
        NoteClearPicker.SelectedIndex = 0;
        _pickingClear = false;
        // Neither task is awaited, so the slide-up starts at once and these rows fill in when
        // their data arrives.
        _ = LoadIdentityAsync();
        _ = LoadQueueStateAsync(); // queue-agent row, shown when the PBX reports queues

        IsVisible = true;
        // The panel starts 400 units below its place with the scrim hidden; the 220 ms slide and
        // the 180 ms fade then run together.
        Panel.TranslationY = 400;
        Scrim.Opacity = 0;
        await Task.WhenAll(Panel.TranslateToAsync(0, 0, 220, Easing.CubicOut), Scrim.FadeToAsync(1, 180));
    }

    public async void Close()
    {
        if (!_open)
        {
            return;
        }

        _open = false;
        // The note is saved before the exit animation; after a status tap, PickAsync has already
        // run, so the note goes out with the new presence key.
        CommitNote();
        // Slides down by the panel's measured height, or by 400 if it has no height yet; IsVisible
        // turns off only after both animations finish.
        await Task.WhenAll(
            Panel.TranslateToAsync(0, Panel.Height > 0 ? Panel.Height : 400, 180, Easing.CubicIn),
            Scrim.FadeToAsync(0, 160));
        IsVisible = false;
    }

    void BuildStatusRows()
    {
        StatusRows.Children.Clear();
        // With no UI state, "available" is shown as the active row.
        var current = _ui?.OwnPresenceKey ?? "available";
        // iOS: grouped-list rows separated by a hairline. Elsewhere: dot | label | checkmark,
        // with a soft accent background on the active row.
        var iOS = DeviceInfo.Platform == DevicePlatform.iOS;
        for (var i = 0; i < Statuses.Length; i++)
        {
            var (key, label) = Statuses[i];
            var active = key == current;
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 14,
                Padding = iOS ? new Thickness(4, 13) : new Thickness(12, 14),
                MinimumHeightRequest = 44,
            };
            if (!iOS)
            {
                // The active row gets the soft accent only when that resource exists; every other
                // row is transparent.
                row.BackgroundColor = active && AppRes.TryGet<Color>("OpAccentSoft", out var soft)
                    ? soft
                    : Colors.Transparent;
            }

            var dot = new Ellipse { WidthRequest = 11, HeightRequest = 11, VerticalOptions = LayoutOptions.Center };
            // If the colour resource is missing, the dot has no fill.
            if (AppRes.TryGet<Color>(DesktopShellViewModel.PresenceToken(key), out var dotColor))
            {
                dot.Fill = new SolidColorBrush(dotColor);
            }

            row.Add(dot, 0, 0);

            var name = new Label { Text = label, FontSize = 16, VerticalOptions = LayoutOptions.Center };
            if (AppRes.TryGet<Color>("OpInk", out var ink))
            {
                name.TextColor = ink;
            }

            row.Add(name, 1, 0);

            if (active)
            {
                var check = new Microsoft.Maui.Controls.Shapes.Path
                {
                    WidthRequest = 20,
                    HeightRequest = 20,
                    VerticalOptions = LayoutOptions.Center,
                };
                if (AppRes.TryGet<Microsoft.Maui.Controls.Shapes.Geometry>("IconCheck", out var geom))
                {
                    check.Data = geom;
                }

                if (AppRes.TryGet<Style>("OpIconButtonGlyph", out var glyphStyle))
                {
                    check.Style = glyphStyle;
                }

                if (AppRes.TryGet<Brush>("OpAccentInkBrush", out var accentBrush))
                {
                    check.Stroke = accentBrush;
                }

                row.Add(check, 2, 0);
            }

            // On iOS, each row except the last is wrapped with a 1-unit hairline below it. The tap
            // goes on the wrapper, so the hairline also responds. If the hairline resource is
            // missing, the row is added on its own.
            if (iOS && i < Statuses.Length - 1 && AppRes.TryGet<Color>("OpHairlineSoft", out var hairline))
            {
                var container = new VerticalStackLayout();
                container.Add(row);
                container.Add(new BoxView { HeightRequest = 1, Color = hairline });
                AttachTap(container, key);
                StatusRows.Children.Add(container);
            }
            else
            {
                AttachTap(row, key);
                StatusRows.Children.Add(row);
            }
        }
    }

    void AttachTap(View v, string key)
    {
        var tap = new TapGestureRecognizer();
        // The sheet closes even when PickAsync returns early, for example when the current status
        // is tapped again.
        tap.Tapped += async (_, _) =>
        {
            await PickAsync(key);
            Close();
        };
        v.GestureRecognizers.Add(tap);
    }

    async Task PickAsync(string key)
    {
        // Picking the status that is already set does nothing.
        if (_ui == null || key == _ui.OwnPresenceKey)
        {
            return;
        }

        var previous = _ui.OwnPresenceKey;
        // The local state changes before the server call, so the change shows at once. With no
        // data service, it stays local only.
        _ui.OwnPresenceKey = key;
        if (_data == null)
        {
            return;
        }

        // Revert on failure; keep the current status note.
        var note = _ui.StatusNote is { Length: > 0 } n ? n : null;
        // A null result counts as failure. For example, going from away to dnd sends "Out of
        // office"; if that returns null, the key goes back to "away".
        if (await _data.SetPresenceAsync(PresenceProfile(key), note) == null)
        {
            _ui.OwnPresenceKey = previous;
        }
    }

    void OnNoteCommitted(object? sender, EventArgs e)
    {
        CommitNote();
    }

    void OnNoteClearChanged(object? sender, EventArgs e)
    {
        if (_pickingClear || _ui == null || _data == null)
        {
            return;
        }

        var index = NoteClearPicker.SelectedIndex;
        // Index 0 and indexes outside the table never send a duration.
        if (index <= 0 || index >= NoteClearChoices.Length)
        {
            return; // still "Don't clear" (or the list isn't built yet)
        }

        var note = NoteEntry.Text?.Trim() ?? string.Empty;
        // With an empty note there is nothing to expire, so no call is made.
        if (note.Length == 0)
        {
            return;
        }
        _ui.StatusNote = note;
        // "Today" means the minutes left until the next local midnight, rounded up and at least 1.
        // At 22:30:20, 89 minutes 40 seconds remain, which gives 90. The other choices use their
        // stored minutes.
        var duration = NoteClearChoices[index].Label == "Today"
            ? Math.Max(1, (int)Math.Ceiling((DateTime.Today.AddDays(1) - DateTime.Now).TotalMinutes))
            : NoteClearChoices[index].Minutes;
        // The call is not awaited and its result is not checked; nothing is reverted on failure.
        _ = _data.SetPresenceAsync(PresenceProfile(_ui.OwnPresenceKey), note, duration);
    }

    void CommitNote()
    {
        if (_ui == null)
        {
            return;
        }

        var note = NoteEntry.Text?.Trim() ?? string.Empty;
        // If the trimmed note is unchanged, no call is sent.
        if (note == _ui.StatusNote)
        {
            return;
        }

        _ui.StatusNote = note;
        // An empty note is sent as null.
        _ = _data?.SetPresenceAsync(PresenceProfile(_ui.OwnPresenceKey), note is { Length: > 0 } ? note : null);
    }

    /// <summary>
    /// Turns the sheet's keys into PBX profile names; "available" and any unknown key become
    /// "Available".
    /// </summary>
    static string PresenceProfile(string key) => key switch
    {
        "away" => "Away",
        "dnd" => "Out of office",
        "lunch" => "Custom 1",
        "trip" => "Custom 2",
        _ => "Available",
    };

    async Task LoadIdentityAsync()
    {
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            return; // the iOS design has no identity row
        }

        var store = Services?.GetService(typeof(ConfigStore)) as ConfigStore;
        var stored = store == null ? null : await store.LoadAsync();
        // Uses the display name, then the extension, then an empty string.
        var name = stored?.Config.DisplayName is { Length: > 0 } d ? d : stored?.Config.Extension ?? "";
        IdentityName.Text = name;
        // Shows "ME" when no name is available.
        IdentityInitials.Text = string.IsNullOrWhiteSpace(name) ? "ME" : Format.Initials(name);
        var host = stored?.BaseUrl is { Length: > 0 } u ? new Uri(u).Host : "";
        // Shows as "extension · host"; if the base URL is empty, the host part is left blank.
        IdentityMeta.Text = stored == null ? "" : $"{stored.Config.Extension} · {host}";
    }

    async Task LoadQueueStateAsync()
    {
        // Null = the fake, or a PBX that doesn't expose queue state: row hidden.
        var state = _data == null ? null : await _data.GetQueueStateAsync();
        // Hidden when the state is null or lists no queues.
        if (state is not { Queues.Count: > 0 })
        {
            QueueRow.IsVisible = false;
            return;
        }

        ShowQueueState(state);
        QueueRow.IsVisible = true;
    }

    void ShowQueueState(PbxQueueState state)
    {
        // Setting IsToggled fires Toggled, and the flag makes OnQueueToggled ignore it.
        _settingQueueSwitch = true;
        QueueSwitch.IsToggled = state.LoggedIn;
        _settingQueueSwitch = false;
        QueueNames.Text = state.DisplayNames;
    }

    async void OnQueueToggled(object? sender, ToggledEventArgs e)
    {
        if (_settingQueueSwitch || _data == null)
        {
            return;
        }

        // e.Value is the position the user just moved the switch to.
        var result = await _data.SetQueueLoggedInAsync(e.Value);
        if (result == null)
        {
            // The PBX refused (or the fake): revert the switch, keep the names.
            _settingQueueSwitch = true;
            // Putting the switch back fires Toggled again; the flag stops this from sending a
            // second request.
            QueueSwitch.IsToggled = !e.Value;
            _settingQueueSwitch = false;
            return;
        }

        // On success, both the switch and the queue names come from the state the PBX returned.
        ShowQueueState(result);
    }

    void OnScrimTapped(object? sender, TappedEventArgs e)
    {
        Close();
    }

    async void OnSettingsTapped(object? sender, TappedEventArgs e)
    {
        // Close is not awaited, so navigation starts while the sheet is still sliding away.
        Close();
        await Shell.Current.GoToAsync("settings");
    }
}
