using Welranex.Mobile.Services;
using SIPSorceryMedia.SoundFlow;

namespace Welranex.Mobile.Pages;

/// <summary>
/// Native audio-device page. Lists playback/capture endpoints via SoundFlow's
/// MiniAudio device enumeration, lets the user pick one for each endpoint, and
/// offers a capture test with a level meter. Choices persist in
/// <see cref="DesktopUiState"/>.
/// </summary>
public partial class AudioDevicesPage : ContentPage
{
    private const string SystemDefault = "System default";

    private readonly DesktopUiState _ui;
    /// <summary>
    /// Stays true until LoadDevicesAsync has filled and preselected both Pickers, so the
    /// SelectedIndexChanged and Toggled events raised while loading are not written back to the
    /// settings.
    /// </summary>
    private bool _initializing = true;

    public AudioDevicesPage(DesktopUiState ui)
    {
        _ui = ui;
        InitializeComponent();
        BuildMeter();

        HeadsetSwitch.IsToggled = _ui.HidControlsEnabled;
        HeadsetSwitch.Toggled += (_, e) =>
        {
            if (!_initializing)
                _ui.HidControlsEnabled = e.Value;
        };

        // Fire-and-forget, and LoadDevicesAsync catches only the enumeration, so any later failure
        // is lost. Until it finishes, both Pickers are empty and _initializing stays true.
        _ = LoadDevicesAsync();
    }

    /// <summary>Enumerates MiniAudio devices off the UI thread, populates the two
    /// Pickers, then preselects the persisted choice.</summary>
    private async Task LoadDevicesAsync()
    {
        var outs = new List<string> { SystemDefault };
        var ins = new List<string> { SystemDefault };
        try
        {
            var (playback, capture) = await Task.Run(() =>
            {
                var engine = SoundFlowHelper.Engine;
                engine.UpdateAudioDevicesInfo();
                return (
                    engine.PlaybackDevices.Select(d => d.Name).OfType<string>()
                        .Where(n => n.Length > 0).Distinct().ToList(),
                    engine.CaptureDevices.Select(d => d.Name).OfType<string>()
                        .Where(n => n.Length > 0).Distinct().ToList());
            });
            outs.AddRange(playback);
            ins.AddRange(capture);
        }
        catch { /* device enumeration unavailable → system default only */ }

        SpeakerPicker.ItemsSource = outs;
        MicPicker.ItemsSource = ins;
        // A saved name that no longer exists gives IndexOf -1, which Math.Max turns into index 0,
        // "System default". A null setting also maps to "System default".
        SpeakerPicker.SelectedIndex = Math.Max(0, outs.IndexOf(_ui.SpeakerDeviceName ?? SystemDefault));
        MicPicker.SelectedIndex = Math.Max(0, ins.IndexOf(_ui.MicrophoneDeviceName ?? SystemDefault));
        // Cleared only after both SelectedIndex values are set, so preselecting the saved choice
        // does not write it back.
        _initializing = false;
    }

    private void OnSpeakerChanged(object? sender, EventArgs e)
    {
        if (_initializing || SpeakerPicker.SelectedItem is not string name) return;
        // "System default" is stored as null, so it never saves as a device name, and a null
        // setting reads back as the first entry.
        _ui.SpeakerDeviceName = name == SystemDefault ? null : name;
    }

    private void OnMicChanged(object? sender, EventArgs e)
    {
        if (_initializing || MicPicker.SelectedItem is not string name) return;
        _ui.MicrophoneDeviceName = name == SystemDefault ? null : name;
    }

    private BoxView[] _bars = [];

    private void BuildMeter()
    {
        _bars = new BoxView[24];
        var rest = AppRes.GetColor("OpHairline");
        for (var i = 0; i < _bars.Length; i++)
        {
            _bars[i] = new BoxView
            {
                WidthRequest = 8,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 10,
                CornerRadius = 2,
                Color = rest,
            };
            MeterBars.Add(_bars[i]);
        }
    }

    /// <summary>Checks that a capture device is present and, if so, runs a short
    /// cascade over the meter bars before resetting them.</summary>
    private async void OnTestTapped(object? sender, TappedEventArgs e)
    {
        TestButton.Text = "…";
        bool ok = false;
        // Any failure while checking devices counts as no capture device and shows "Unavailable".
        try { ok = await Task.Run(() =>
        {
            var engine = SoundFlowHelper.Engine;
            engine.UpdateAudioDevicesInfo();
            return engine.CaptureDevices.Any();
        }); }
        catch { }

        if (!ok)
        {
            TestButton.Text = "Unavailable";
            await Task.Delay(1800);
            TestButton.Text = "Test";
            return;
        }

        // Visual pulse: raise bar heights in a travelling cascade, then settle.
        var active = AppRes.GetColor("OpSuccessInk");
        var rest = AppRes.GetColor("OpHairline");
        // With 24 bars at 30 ms each, the cascade takes about 720 ms, then holds for 500 ms before
        // every bar resets.
        for (var i = 0; i < _bars.Length; i++)
        {
            _bars[i].Color = active;
            _bars[i].HeightRequest = 20;
            await Task.Delay(30);
        }
        await Task.Delay(500);
        foreach (var bar in _bars)
        {
            bar.Color = rest;
            bar.HeightRequest = 10;
        }
        TestButton.Text = "Test";
    }
}
