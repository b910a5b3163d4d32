using System.Collections.ObjectModel;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;

namespace Welranex.Mobile.ViewModels;

/// <summary>One call recording: who, when, and how long; play and stop in place.</summary>
public sealed class RecordingRow(int id, string name, string whenText, string metaText) : PlayableRow
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public string WhenText { get; } = whenText;
    /// <summary>Direction, number and duration, e.g. "Outbound · 202 · 1:15".</summary>
    public string MetaText { get; } = metaText;
}

/// <summary>The user's own call recordings: list, search, play and delete (the desktop Recordings section).</summary>
public sealed class RecordingsViewModel : ViewModelBase
{
    readonly IPbxData _data;
    readonly RowPlayback _playback;
    IReadOnlyList<RecordingItem> _all = [];
    string _search = string.Empty;
    bool _isEmpty, _notEnabled, _canDelete;

    public RecordingsViewModel(IPbxData data, VoicemailPlayer player, TunnelSession session)
    {
        _data = data;
        FeedRefresh.ReloadOnRefresh(_data, LoadAsync);
        _playback = new RowPlayback(player, session);
    }

    public ObservableCollection<RecordingRow> Recordings { get; } = new();

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value)) Apply(); }
    }

    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }

    /// <summary>Recording is switched off for this user on the system.</summary>
    public bool NotEnabled { get => _notEnabled; private set => Set(ref _notEnabled, value); }

    public bool CanDelete { get => _canDelete; private set => Set(ref _canDelete, value); }

    public async Task LoadAsync()
    {
        var feed = await _data.GetRecordingsAsync();
        if (feed is null) return;
        NotEnabled = !feed.Enabled;
        CanDelete = feed.CanDelete;
        _all = feed.Items;
        Apply();
    }

    void Apply()
    {
        _playback.Stop();
        var q = _search.Trim();
        Recordings.Clear();
        foreach (var r in _all
                     .Where(r => q.Length == 0
                                 || (r.DisplayName?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
                                 || r.Number.Contains(q, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(r => r.When))
        {
            var unnamed = string.IsNullOrEmpty(r.DisplayName) || r.DisplayName == "Unknown";
            var direction = r.Direction == CallDirection.Outbound ? "Outbound" : "Inbound";
            Recordings.Add(new RecordingRow(r.Id,
                unnamed ? Format.Number(r.Number) : r.DisplayName!,
                Format.Relative(r.When),
                $"{direction} · {Format.Number(r.Number)} · {Format.Duration(r.DurationSeconds)}"));
        }
        IsEmpty = Recordings.Count == 0;
    }

    public Task TogglePlayAsync(RecordingRow row)
        => _playback.ToggleAsync(row, () => _data.GetRecordingAudioAsync(row.Id));

    public async Task DeleteAsync(RecordingRow row)
    {
        var page = Shell.Current?.CurrentPage;
        if (page is null) return;
        var ok = await page.DisplayAlertAsync(
            "Delete recording", $"Delete the recording with {row.Name}? This can't be undone.", "Delete", "Cancel");
        if (!ok) return;

        if (ReferenceEquals(row, _playback.PlayingRow))
            _playback.Stop();

        switch (await _data.DeleteRecordingAsync(row.Id))
        {
            case RecordingDeleteOutcome.Deleted:
            case RecordingDeleteOutcome.NotFound:
                Recordings.Remove(row);
                _all = _all.Where(r => r.Id != row.Id).ToList();
                IsEmpty = Recordings.Count == 0;
                break;
            case RecordingDeleteOutcome.NotAllowed:
                row.StatusText = "You can't delete this recording.";
                break;
            default:
                row.StatusText = "Couldn't delete — try again";
                break;
        }
    }
}
