/*
 * Backs the voicemail list screen. VoicemailRow holds one message's bindable state.
 * VoicemailViewModel keeps the full loaded list in _all and rebuilds the visible Voicemails
 * collection from it through Apply whenever the search, filter or data change. Deletes, heard
 * marks and saved flags go to IPbxData and are then written into both the row and _all, so a later
 * Apply shows the same state. One RowPlayback plays rows, at most one row is expanded (tracked in
 * _expandedRow), and select mode ticks rows for bulk delete.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// Mobile voicemail row. Tap-only: row controls show under the expanded
/// transcript, play/stop drives the mobile audio path, and a message is
/// marked heard once it starts playing.
/// </summary>
public sealed class VoicemailRow : PlayableRow
{
    public VoicemailRow(string id, string displayName, string metaText, bool unheard,
        string transcript, string numberText = "", bool saved = false)
    {
        Id = id;
        DisplayName = displayName;
        MetaText = metaText;
        NumberText = numberText;
        Transcript = transcript;
        // Transcript must be non-null here; Apply passes an empty string when the item has none,
        // which leaves HasTranscript false and hides the snippet.
        HasTranscript = transcript.Length > 0;
        _unheard = unheard;
        _saved = saved;
    }

    bool _saved;

    public bool Saved
    {
        get => _saved;
        set
        {
            // SaveButtonText is derived from the flag, so it is announced too; otherwise the
            // button label would go stale.
            if (_saved == value) return;
            _saved = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SaveButtonText));
        }
    }

    public string SaveButtonText => _saved ? "Unsave" : "Save";

    public string Id { get; }
    public string DisplayName { get; }
    /// <summary>Relative time + duration, e.g. "Today, 10:42 AM · 0:23".</summary>
    public string MetaText { get; }
    /// <summary>Raw number, shown small and mono when the name is a real one; empty otherwise.</summary>
    public string NumberText { get; }
    public bool HasNumberText => NumberText.Length > 0;
    public string Transcript { get; }
    public bool HasTranscript { get; }

    // Bold the name while unheard; flip back on play.
    bool _unheard;
    public bool Unheard
    {
        get => _unheard;
        set
        {
            // NameFont reads this flag, so both notices are raised or the bold name would not
            // update.
            if (_unheard == value) return;
            _unheard = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(NameFont));
        }
    }

    /// <summary>Poppins SemiBold until heard, Poppins once heard.</summary>
    public string NameFont => _unheard ? "PoppinsSemiBold" : "Poppins";

    bool _isExpanded;

    /// <summary>Transcript open (single-expand accordion, like Calls).</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // ShowSnippet depends on expansion, so it is announced alongside it.
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowSnippet));
        }
    }

    /// <summary>Collapsed-only two-line snippet above Play.</summary>
    public bool ShowSnippet => HasTranscript && !_isExpanded;

    // ---- Select mode ----
    bool _isChecked;
    public bool IsChecked
    {
        get => _isChecked;
        set { if (_isChecked == value) return; _isChecked = value; OnPropertyChanged(); }
    }

    bool _showCheck;
    public bool ShowCheck
    {
        get => _showCheck;
        set { if (_showCheck == value) return; _showCheck = value; OnPropertyChanged(); }
    }
}

public sealed class VoicemailViewModel : ViewModelBase
{
    /// <summary>
    /// _all is the unfiltered list from the server; Voicemails only ever shows a filtered, sorted
    /// projection of it.
    /// </summary>
    readonly IPbxData _data;
    readonly RowPlayback _playback;
    VoicemailRow? _expandedRow;
    int _filterIndex;
    bool _isEmpty;
    readonly TabBadges? _badges;

    public ObservableCollection<VoicemailRow> Voicemails { get; } = new();

    IReadOnlyList<VoicemailItem> _all = [];
    string _search = string.Empty;

    /// <summary>
    /// badges may be null; every badge update below is then skipped.
    /// </summary>
    public VoicemailViewModel(IPbxData data, VoicemailPlayer player, TunnelSession session, TabBadges? badges = null)
    {
        _data = data;
        FeedRefresh.ReloadOnRefresh(_data, LoadAsync);
        _badges = badges;
        _playback = new RowPlayback(player, session);
    }

    public string Search
    {
        get => _search;
        // Apply runs only when the text actually changed, because Set returns false for an equal
        // value.
        set { if (Set(ref _search, value)) Apply(); }
    }

    /// <summary>0=All 1=New 2=Saved — session-only (resets on app restart).</summary>
    public int FilterIndex
    {
        get => _filterIndex;
        set { if (Set(ref _filterIndex, value)) { OnPropertyChanged(nameof(DesktopFilterIndex)); Apply(); } }
    }

    /// <summary>Desktop segment order: 0=New 1=All 2=Saved.</summary>
    public int DesktopFilterIndex
    {
        // Maps the internal order to the desktop one: New 1→0, All 0→1, Saved stays 2; the setter
        // inverts this, and any unknown value falls back to All.
        get => _filterIndex switch { 1 => 0, 2 => 2, _ => 1 };
        set => FilterIndex = value switch { 0 => 1, 2 => 2, _ => 0 };
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => Set(ref _isEmpty, value);
    }

    public async Task LoadAsync()
    {
        // Replaces the whole loaded list, then rebuilds the view from it.
        _all = await _data.GetVoicemailsAsync();
        Apply();
    }

    // ---- Select mode ----
    // Select mode toggles the row checkboxes; delete acts on whatever's ticked.
    bool _selectMode;
    public bool SelectMode
    {
        get => _selectMode;
        private set
        {
            // An unchanged value returns early, so repeated calls do not wipe the ticks.
            if (!Set(ref _selectMode, value)) return;
            OnPropertyChanged(nameof(SelectButtonText));
            // Entering or leaving select mode clears every tick.
            foreach (var r in Voicemails) { r.ShowCheck = value; r.IsChecked = false; }
            // Entering select mode collapses any open transcript so rows show only their
            // checkboxes.
            if (value && _expandedRow is { } open) { open.IsExpanded = false; _expandedRow = null; }
            RefreshSelection();
        }
    }
    public string SelectButtonText => _selectMode ? "Done" : "Select";
    /// <summary>
    /// Counted on each read; nothing is cached, which is why RefreshSelection must announce these
    /// derived values after any tick change.
    /// </summary>
    public int SelectedCount => Voicemails.Count(r => r.IsChecked);
    public bool HasSelection => SelectedCount > 0;
    public string SelectionText => SelectedCount switch
    {
        0 => "None selected",
        1 => "1 selected",
        var n => $"{n} selected",
    };
    /// <summary>
    /// An empty list shows "Select all", since "Clear" needs at least one row and all of them
    /// ticked.
    /// </summary>
    public string SelectAllText =>
        Voicemails.Count > 0 && Voicemails.All(r => r.IsChecked) ? "Clear" : "Select all";
    public string DeleteSelectedText =>
        SelectedCount > 0 ? $"Delete ({SelectedCount})" : "Delete";

    public void ToggleSelectMode() => SelectMode = !SelectMode;

    public void ToggleChecked(VoicemailRow row)
    {
        row.IsChecked = !row.IsChecked;
        RefreshSelection();
    }

    public void SelectAll()
    {
        // If every row is ticked this unticks all; otherwise it ticks all. On an empty list All is
        // true, so check is false and nothing changes.
        var check = !Voicemails.All(r => r.IsChecked);
        foreach (var r in Voicemails) r.IsChecked = check;
        RefreshSelection();
    }

    void RefreshSelection()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(SelectAllText));
        OnPropertyChanged(nameof(DeleteSelectedText));
    }

    /// <summary>Delete everything ticked, with a confirm that names the bulk.</summary>
    public async Task DeleteSelectedAsync()
    {
        // With nothing ticked, or no page to show the confirm on, nothing is deleted.
        var picked = Voicemails.Where(r => r.IsChecked).ToList();
        if (picked.Count == 0) return;
        var page = Shell.Current?.CurrentPage;
        if (page is null) return;

        var which = picked.Count == 1 ? "this message" : $"these {picked.Count} messages";
        var ok = await page.DisplayAlertAsync("Delete voicemail",
            $"Delete {which}? This can't be undone.", "Delete", "Cancel");
        if (!ok) return;

        // Playback of a row about to go is stopped first.
        if (picked.Contains(_playback.PlayingRow))
            _playback.Stop();

        // The result is the set of ids the server deleted, compared without case; null means the
        // whole request failed and no row is touched.
        var gone = (await _data.DeleteVoicemailsAsync(picked.Select(r => r.Id).ToList()))?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (gone is null)
        {
            await page.DisplayAlertAsync("Delete voicemail", "Couldn't delete the messages. Try again.", "OK");
            return;
        }

        // Only confirmed ids are removed. Example: three ticked, two ids returned, so two rows go,
        // one stays ticked, and the notice reports "1 of the messages".
        foreach (var row in picked.Where(r => gone.Contains(r.Id)))
            Voicemails.Remove(row);
        // Keeping _all in step stops a later Apply from bringing deleted messages back and keeps
        // the badge count right.
        _all = _all.Where(v => !gone.Contains(v.Id)).ToList();
        IsEmpty = Voicemails.Count == 0;
        _badges?.SetUnheardVoicemail(_all.Count(v => !v.Heard));

        if (gone.Count < picked.Count)
            await page.DisplayAlertAsync("Delete voicemail",
                $"{picked.Count - gone.Count} of the messages were already gone or couldn't be deleted.", "OK");

        // With the list emptied there is nothing left to tick, so select mode ends.
        if (Voicemails.Count == 0) SelectMode = false;
        RefreshSelection();
    }

    void Apply()
    {
        // Every row object is replaced below, so playback and the expanded row are dropped rather
        // than left pointing at rows no longer shown.
        _playback.Stop();
        _expandedRow = null;
        // An empty trimmed query matches every item; otherwise name, number and transcript are
        // searched, after the filter (1 unheard, 2 saved, else all), newest first.
        var q = _search.Trim();
        Voicemails.Clear();
        foreach (var v in _all
                     .Where(v => _filterIndex switch { 1 => !v.Heard, 2 => v.Saved, _ => true })
                     .Where(v => q.Length == 0
                                 || v.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || v.From.Contains(q, StringComparison.OrdinalIgnoreCase)
                                 || (v.Transcript?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false))
                     .OrderByDescending(v => v.When))
        {
            // An "Unknown" caller shows the formatted number as the name with no secondary number;
            // a named caller gets the number as the small second line.
            var unnamed = v.DisplayName == "Unknown";
            Voicemails.Add(new VoicemailRow(v.Id,
                unnamed ? Format.Number(v.From) : v.DisplayName,
                $"{Format.Relative(v.When)} · {Format.Duration(v.DurationSeconds)}",
                !v.Heard,
                v.Transcript ?? string.Empty,
                unnamed ? string.Empty : Format.Number(v.From),
                v.Saved)
            { ShowCheck = _selectMode });
        }
        IsEmpty = Voicemails.Count == 0;
        RefreshSelection();
        // The badge counts unheard items across all of _all, not only the filtered view.
        _badges?.SetUnheardVoicemail(_all.Count(v => !v.Heard));
    }

    /// <summary>
    /// Single-expand accordion: collapsing also clears the row's status text, and expanding another
    /// row first closes the previous one.
    /// </summary>
    public Task ToggleExpandAsync(VoicemailRow row)
    {
        if (row.IsExpanded)
        {
            row.IsExpanded = false;
            row.StatusText = string.Empty;
            _expandedRow = null;
        }
        else
        {
            if (_expandedRow is { } open) { open.IsExpanded = false; open.StatusText = string.Empty; }
            row.IsExpanded = true;
            _expandedRow = row;
        }
        return Task.CompletedTask;
    }

    public async Task TogglePlayAsync(VoicemailRow row)
    {
        // Resolve the file URL lazily, only when playback actually starts.
        await _playback.ToggleAsync(row, () => _data.GetVoicemailAudioAsync(row.Id));
        // After a play begins the row is marked heard,
        // mirrored to the server so the message's unheard state clears.
        if (row.Unheard && ReferenceEquals(_playback.PlayingRow, row))
        {
            // Flipped before the server call so the name unbolds at once; a false result from the
            // server restores the bold state.
            row.Unheard = false;
            if (!await _data.MarkVoicemailHeardAsync(row.Id)) row.Unheard = true;
            else
            {
                // The loaded list follows, so filters, searches and the badge count it heard.
                _all = _all.Select(v => v.Id == row.Id ? v with { Heard = true } : v).ToList();
                _badges?.SetUnheardVoicemail(_all.Count(v => !v.Heard));
            }
        }
    }

    public async Task DeleteAsync(VoicemailRow row)
    {
        var page = Shell.Current?.CurrentPage;
        if (page is null) return;
        var ok = await page.DisplayAlertAsync(
            "Delete voicemail", $"Delete the message from {row.DisplayName}? This can't be undone.",
            "Delete", "Cancel");
        if (!ok) return;

        // Playback is stopped before deleting so the removed row is not left playing.
        if (ReferenceEquals(row, _playback.PlayingRow))
            _playback.Stop();

        // On success the row leaves both the view and _all, and the expanded reference is cleared
        // if it pointed at this row.
        if (await _data.DeleteVoicemailAsync(row.Id))
        {
            if (ReferenceEquals(_expandedRow, row)) _expandedRow = null;
            Voicemails.Remove(row);
            _all = _all.Where(v => v.Id != row.Id).ToList();
            IsEmpty = Voicemails.Count == 0;
            _badges?.SetUnheardVoicemail(_all.Count(v => !v.Heard));
        }
        else
        {
            // On failure the row stays and shows this text until it is collapsed, when
            // ToggleExpandAsync clears it.
            row.StatusText = "Couldn't delete — try again";
        }
    }

    public async Task ToggleSavedAsync(VoicemailRow row)
    {
        var target = !row.Saved;
        row.Saved = target; // optimistic, rolled back on failure
        // If the server rejects the change the flag goes back, so the row matches the server;
        // otherwise the loaded list follows, so the Saved filter and searches show the new state.
        if (!await _data.SetVoicemailSavedAsync(row.Id, target))
            row.Saved = !target;
        else
            _all = _all.Select(v => v.Id == row.Id ? v with { Saved = target } : v).ToList();
    }
}
