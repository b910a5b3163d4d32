using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Welranex.Mobile.Services;

namespace Welranex.Mobile.ViewModels;

/// <summary>A list row whose audio can be played in place, with an inline status line.</summary>
public abstract class PlayableRow : BindableObject
{
    bool _isPlaying;
    string _statusText = string.Empty;

    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            if (_isPlaying == value) return;
            _isPlaying = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsNotPlaying));
        }
    }

    public bool IsNotPlaying => !_isPlaying;

    public string StatusText
    {
        get => _statusText;
        set
        {
            if (_statusText == value) return;
            _statusText = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => _statusText.Length > 0;
}

/// <summary>
/// One row plays at a time through the voicemail player: the audio is fetched when play is
/// tapped, tapping the playing row stops it, and nothing plays over a call.
/// </summary>
public sealed class RowPlayback(VoicemailPlayer player, TunnelSession session)
{
    public PlayableRow? PlayingRow { get; private set; }

    public void Stop()
    {
        player.Stop();
        if (PlayingRow is { } row) row.IsPlaying = false;
        PlayingRow = null;
    }

    public async Task ToggleAsync(PlayableRow row, Func<Task<PbxVoicemailAudio?>> fetch)
    {
        var wasPlaying = ReferenceEquals(PlayingRow, row);
        Stop();
        if (wasPlaying) return;
        if (session.HasActiveCall)
        {
            row.StatusText = "Playback is paused while you're on a call.";
            return;
        }
        row.StatusText = "Loading…";
        var audio = await fetch();
        if (audio is null)
        {
            row.StatusText = "Couldn't load the recording.";
            return;
        }
        var error = player.Start(audio.Bytes, () => MainThread.BeginInvokeOnMainThread(() =>
        {
            if (!ReferenceEquals(PlayingRow, row)) return;
            row.IsPlaying = false;
            PlayingRow = null;
        }));
        row.StatusText = error ?? string.Empty;
        if (error is not null) return;
        row.IsPlaying = true;
        PlayingRow = row;
    }
}
