using System.Collections.ObjectModel;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;
using Microsoft.Maui.ApplicationModel;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// A row on the contacts screen. The detail line is a number, so it is rendered through
/// Format.Number rather than shown as raw digits. Every colour here comes from a named
/// resource, so the themes decide how it looks.
/// </summary>
public sealed record ContactRow(
	string DisplayName,
	string NumberText,
	string Initials,
	Color AvatarColor,
	Color PresenceColor,
	string Number,
	string StatusText,
	Color StatusColor);

public sealed class ContactsViewModel : ViewModelBase
{
	private readonly IPbxData _data;
	private readonly RowDialer _dialer;
	private readonly CallStateCache _calls;
	private IReadOnlyList<ContactItem> _all = Array.Empty<ContactItem>();

	private string _search = string.Empty;
	private int _filterIndex;
	private bool _isEmpty;

	public ObservableCollection<ContactRow> Contacts { get; } = new();

	public ContactsViewModel(IPbxData data, TunnelSession session, CallStateCache calls)
	{
		_data = data;
		// Each refresh reloads the full list and reapplies the current search and filter.
		FeedRefresh.ReloadOnRefresh(_data, LoadAsync);
		_dialer = new RowDialer(session);
		_calls = calls;

		// On a call the directory overlays purple, so a cached blue would contradict the
		// screen sitting behind. The working cache carries the truth, so each change to
		// it reapplies the list. Apply rebuilds a bound collection, so it is marshalled onto
		// the main thread whatever thread raises Changed.
		_calls.Changed += () => MainThread.BeginInvokeOnMainThread(Apply);
	}

	public string Search
	{
		get => _search;
		set
		{
			if (Set(ref _search, value))
			{
				Apply();
			}
		}
	}

	public int FilterIndex
	{
		get => _filterIndex;
		set
		{
			if (Set(ref _filterIndex, value))
			{
				Apply();
			}
		}
	}

	public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }

	public async Task LoadAsync()
	{
		_all = await _data.GetContactsAsync();
		Apply();
	}

	public Task DialAsync(ContactRow row) => _dialer.DialAsync(row.Number);

	/// <summary>
	/// An engaged colleague is either in do not disturb or actually on the line.
	/// </summary>
	private static bool IsBusy(Presence p) => p is Presence.DND or Presence.Talking;

	/// <summary>
	/// What the screen shows for a line. While the working cache holds it on a call or on
	/// hold, the presence reads Talking, so the dot, the label and the colours all follow.
	/// Every other state, including unknown, defers to the directory's own presence.
	/// </summary>
	private Presence EffectivePresence(ContactItem c)
	{
		string state = _calls.GetState(c.Number);
		// Only these two strings override; any other value the cache returns keeps the directory
		// presence.
		return state is "oncall" or "held" ? Presence.Talking : c.Presence;
	}

	/// <summary>
	/// The word under the name on a contact row. An engaged line reads as on a call, the
	/// same answer the dot gives, so the row never contradicts itself.
	/// </summary>
	private static string StatusTextOf(Presence p) => p switch
	{
		Presence.Available => "Available",
		Presence.Away => "Away",
		Presence.DND => "Do not disturb",
		Presence.Talking => "On a call",
		_ => "Offline",
	};

	private void Apply()
	{
		string q = _search.Trim();
		// What the page shows is the working cache, not the snapshot.
		var match = _all
			.Select(c => (c, presence: EffectivePresence(c)))
			.Where(x =>
			{
				// Search is trimmed, so blank or whitespace-only text matches every contact. Name
				// and number are compared case-insensitively.
				bool text = q.Length == 0
					|| x.c.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
					|| x.c.Number.Contains(q, StringComparison.OrdinalIgnoreCase);
				// Index 1 keeps Available, 2 keeps DND or Talking; 0 and any other index keep all.
				bool filter = _filterIndex switch
				{
					1 => x.presence == Presence.Available,
					2 => IsBusy(x.presence),
					_ => true,
				};
				return text && filter;
			})
			.OrderBy(x => x.c.LastName)
			.ThenBy(x => x.c.FirstName);

		// Rebuilt whole on every call, so rows always reflect the current search, filter and
		// cache.
		Contacts.Clear();
		foreach (var (c, presence) in match)
		{
			Contacts.Add(new ContactRow(
				c.DisplayName,
				Format.Number(c.Number),
				c.Initials,
				OperatorColors.Avatar(c.Number),
				OperatorColors.Presence(presence),
				c.Number,
				StatusTextOf(presence),
				// The word under the name takes the red used for line status where the
				// line is engaged, the muted token for every other state.
				OperatorColors.Get(presence == Presence.Talking ? "OpErrorInk" : "OpMuted")));
		}
		// True both when nothing is loaded and when the search or filter excludes everything.
		IsEmpty = Contacts.Count == 0;
	}
}
