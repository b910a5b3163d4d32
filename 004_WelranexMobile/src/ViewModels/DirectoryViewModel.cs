using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// One directory entry. <see cref="AvatarColor"/> is the colour of the row's avatar. Extensions
/// carry live presence (<see cref="HasPresence"/>, dot colour <see cref="PresenceColor"/>);
/// phonebook entries have none.
/// </summary>
public sealed record DirectoryRow(
    string Number,
    string DisplayName,
    string NumberText,
    string Initials,
    Color? AvatarColor,
    bool HasPresence,
    Color PresenceColor);

/// <summary>A letter-grouped bucket of directory rows, the shape the directory list renders.</summary>
public sealed class DirectoryGroup : List<DirectoryRow>
{
    public DirectoryGroup(string letter, IEnumerable<DirectoryRow> rows) : base(rows)
    {
        Letter = letter;
    }

    public string Letter { get; }
}

/// <summary>
/// The directory: one searchable, filterable, letter-grouped list over both the extension list and
/// the imported phonebook. Search matches name and number across both sources; a filter narrows
/// the phonebook to one scope.
/// </summary>
public sealed class DirectoryViewModel : ViewModelBase
{
    private readonly IPbxData _data;
    private readonly RowDialer _dialer;

    /// <summary>
    /// Empty until the first load, so a search or filter change before then yields no groups and
    /// sets IsEmpty.
    /// </summary>
    private IReadOnlyList<ContactItem> _extensions = [];
    private IReadOnlyList<PhonebookItem> _phonebook = [];
    private string _search = string.Empty;
    private int _filterIndex;
    private bool _isEmpty;

    public DirectoryViewModel(IPbxData data, TunnelSession session)
    {
        _data = data;
        FeedRefresh.ReloadOnRefresh(_data, LoadAsync);
        _dialer = new RowDialer(session);
        AddContactCommand = new Command(() => { });
    }

    public ObservableCollection<DirectoryGroup> Groups { get; } = new();

    public Command AddContactCommand { get; }

    public string Search
    {
        get => _search;
        // Set reports a change only when the value differs, so the list is rebuilt on each real
        // edit and not on repeats.
        set { if (Set(ref _search, value)) Apply(); }
    }

    public int FilterIndex
    {
        get => _filterIndex;
        set { if (Set(ref _filterIndex, value)) Apply(); }
    }

    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }

    public async Task LoadAsync()
    {
        // Both fetches start before either is awaited, so they run together. The fields change and
        // Apply runs only once both have finished.
        Task<IReadOnlyList<ContactItem>> extensions = _data.GetContactsAsync();
        Task<IReadOnlyList<PhonebookItem>> phonebook = _data.GetPhonebookAsync();
        _extensions = await extensions;
        _phonebook = await phonebook;
        Apply();
    }

    /// <summary>Tap a row: dial its number.</summary>
    public Task DialAsync(DirectoryRow row) => _dialer.DialAsync(row.Number);

    private void Apply()
    {
        // The number match uses the query with its spaces removed, so "20 15" finds the number "20
        // 15 00". The name match keeps the spaces.
        string query = _search.Trim();
        string digits = query.Replace(" ", string.Empty);

        // Extensions show only under filters 0 and 3; each phonebook scope only under its own
        // filter, and every scope under any other filter.
        IEnumerable<DirectoryRow> rows =
            (_filterIndex is 0 or 3
                ? _extensions.Select(c => new DirectoryRow(
                    c.Number, c.DisplayName,
                    Format.Number(c.Number), c.Initials, OperatorColors.Avatar(c.Number),
                    true, OperatorColors.Presence(c.Presence)))
                : Array.Empty<DirectoryRow>())
            .Concat(_phonebook
                .Where(c => _filterIndex switch
                {
                    1 => c.Scope == PhonebookScope.Personal,
                    2 => c.Scope == PhonebookScope.Group,
                    3 => c.Scope == PhonebookScope.Company,
                    4 => c.Scope == PhonebookScope.Crm,
                    _ => true,
                })
                .Select(c => new DirectoryRow(
                    c.Number, c.DisplayName,
                    c.Company is { } co ? Format.Number(c.Number) + " · " + co : Format.Number(c.Number),
                    c.Initials, OperatorColors.Avatar(c.Number), false, Colors.Transparent)));

        // Substring search over name and number (spaces in the number are ignored).
        var rowsList = rows
            .Where(r => query.Length == 0
                     || r.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                     || r.Number.Replace(" ", string.Empty).Contains(digits, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Letter buckets from the first character; anything that is not a letter is one "#" bucket.
        Groups.Clear();
        // GroupBy keeps the order in which each key first appears, so buckets follow the sorted
        // names. Every non-letter row goes into the single "#" bucket, which sits wherever its
        // first row falls in that order.
        foreach (IGrouping<string, DirectoryRow> g in rowsList.GroupBy(r =>
        {
            // An empty display name goes to the "#" bucket.
            char c = r.DisplayName.Length > 0 ? r.DisplayName[0] : '#';
            return char.IsLetter(c) ? char.ToUpperInvariant(c).ToString() : "#";
        }))
        {
            Groups.Add(new DirectoryGroup(g.Key, g));
        }

        // Set after Groups is rebuilt, so it always matches the rows just shown.
        IsEmpty = rowsList.Count == 0;
    }
}
