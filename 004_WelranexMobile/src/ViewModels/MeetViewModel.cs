/*
 * Loads the meeting list and live-feed status from the data service, then rebuilds every visible
 * list in Apply from that cached copy. Apply picks one Next up meeting, fills the scheduled list
 * and the standing rooms, and filters the lists by Search. The commands are enabled only while
 * IsLive is true. Every join or start action ends in OpenUrlAsync, which hands the URL to the
 * system launcher and shows any failure in StatusText.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Welranex.Mobile.Models;
using Welranex.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.ViewModels;

/// <summary>One room row: title and a meta line; joining goes through JoinUrl.</summary>
public sealed record MeetingRow(string Title, string MetaText, string JoinUrl);

/// <summary>
/// The Meet tab: "start a meeting now", and rooms to join. Each action is a
/// web-meet URL opened in the system browser.
/// </summary>
public sealed class MeetViewModel : ViewModelBase
{
	private readonly IPbxData _data;
	private readonly ConfigStore _store;
	/// <summary>
	/// Last successful meeting list. Apply derives all lists from it, so a failed reload that
	/// leaves it untouched keeps the screen as it was.
	/// </summary>
	private IReadOnlyList<MeetingItem> _all = Array.Empty<MeetingItem>();
	private bool _isLive;
	/// <summary>
	/// True only while StartNowAsync runs, so the Start command can't fire again before the first
	/// request finishes.
	/// </summary>
	private bool _busy;
	private string _search = string.Empty;
	private string _statusText = string.Empty;
	/// <summary>
	/// Earliest scheduled meeting that hasn't ended. It is chosen before the search filter, so Next
	/// up ignores Search.
	/// </summary>
	private MeetingItem? _nextUp;
	private bool _hasNextUp;
	private string _nextUpTitle = string.Empty;
	private string _nextUpMeta = string.Empty;
	private Command? _joinNextUp;
	private bool _hasRooms;

	public MeetViewModel(IPbxData data, ConfigStore store)
	{
		_data = data;
		_store = store;

		// Start also depends on _busy, so StartNowAsync re-raises CanExecute whenever it flips
		// that flag.
		StartNowCommand = new Command(async () => await StartNowAsync(), () => IsLive && !_busy);
		JoinCodeCommand = new Command(async () => await JoinByCodeAsync(), () => IsLive);
		ScheduleCommand = new Command(async () => await OpenMeetPageAsync(), () => IsLive);
	}

	public Command StartNowCommand { get; }

	public Command JoinCodeCommand { get; }

	public Command ScheduleCommand { get; }

	public ObservableCollection<MeetingRow> Rooms { get; } = new();

	public ObservableCollection<MeetingRow> Upcoming { get; } = new();

	/// <summary>Search the lists: title or the dial-in code.</summary>
	public string Search
	{
		get => _search;
		set
		{
			// Set returns true only on a real change, and Apply re-filters the cached list without
			// fetching again.
			if (Set(ref _search, value))
			{
				Apply();
			}
		}
	}

	public bool IsLive
	{
		get => _isLive;
		private set
		{
			if (!Set(ref _isLive, value))
			{
				return;
			}

			// CanExecute reads IsLive, so the buttons keep their old enabled state unless they are
			// told to re-query.
			StartNowCommand.ChangeCanExecute();
			JoinCodeCommand.ChangeCanExecute();
			ScheduleCommand.ChangeCanExecute();
		}
	}

	public string StatusText
	{
		get => _statusText;
		private set
		{
			if (Set(ref _statusText, value))
			{
				OnPropertyChanged(nameof(HasStatus));
			}
		}
	}

	public bool HasStatus => _statusText.Length > 0;

	public bool HasNextUp
	{
		get => _hasNextUp;
		private set => Set(ref _hasNextUp, value);
	}

	public bool HasNoNextUp => !_hasNextUp;

	public string NextUpTitle
	{
		get => _nextUpTitle;
		private set => Set(ref _nextUpTitle, value);
	}

	public string NextUpMeta
	{
		get => _nextUpMeta;
		private set => Set(ref _nextUpMeta, value);
	}

	/// <summary>
	/// Created once and reused. It reads _nextUp when it runs, so it follows whatever Apply last
	/// chose.
	/// </summary>
	public Command JoinNextUpCommand => _joinNextUp ??= new Command(async () =>
	{
		if (_nextUp is { } m)
		{
			await OpenUrlAsync(m.JoinUrl);
		}
	});

	public bool HasRooms
	{
		get => _hasRooms;
		private set => Set(ref _hasRooms, value);
	}

	public async Task LoadAsync()
	{
		// Live status updates even if the meeting fetch below fails.
		IsLive = await _data.HasLiveFeedsAsync();
		IReadOnlyList<MeetingItem>? meetings = await _data.GetMeetingsAsync();
		if (meetings is null)
		{
			// Failed with data in hand: keep what's shown. Only a first load
			// that never had any falls through to show the empty state.
			if (_all.Count == 0)
			{
				Apply();
			}

			return;
		}

		_all = meetings;
		Apply();
	}

	private void Apply()
	{
		string q = _search.Trim();
		// An empty query matches everything. For codes, spaces are stripped from both sides, so
		// the query "12 34" finds the code "001 234 000".
		bool Matches(MeetingItem m) =>
			q.Length == 0
			|| m.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
			|| (m.DialInCode ?? "").Replace(" ", "").Contains(q.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

		// Scheduled meetings that have not wrapped up yet, soonest first. The
		// first is Next up; the rest go in the scheduled list below.
		DateTimeOffset now = DateTimeOffset.Now;
		// A meeting counts until its start plus its duration, and a negative duration counts as 0.
		// For example, one starting at 10:00 for 30 minutes is live at 10:20 but not at 10:31.
		// Unscheduled rooms never match.
		bool Live(MeetingItem m) =>
			m.ScheduledAt is { } at && at.AddMinutes(Math.Max(m.DurationMinutes, 0)) >= now;

		var upcoming = _all
			.Where(Live)
			.OrderBy(m => m.ScheduledAt)
			.ToList();
		_nextUp = upcoming.FirstOrDefault();
		NextUpTitle = _nextUp?.Title ?? string.Empty;
		// The ! is sound here because Live only admits items with a ScheduledAt.
		NextUpMeta = _nextUp is { } next
			? $"{Format.Relative(next.ScheduledAt!.Value)} · {next.ScheduledAt!.Value:t} · {next.DialInCode}"
			: string.Empty;
		HasNextUp = _nextUp is not null;
		OnPropertyChanged(nameof(HasNoNextUp));

		Upcoming.Clear();
		// Skip(1) drops Next up so it isn't listed twice.
		foreach (MeetingItem m in upcoming.Skip(1).Where(Matches))
		{
			Upcoming.Add(new MeetingRow(
				m.Title, $"{m.ScheduledAt!.Value:g} · {m.DialInCode}", m.JoinUrl));
		}

		Rooms.Clear();
		// Standing rooms: no scheduled time. Mine first, then A-Z.
		foreach (MeetingItem m in _all
			.Where(m => m.ScheduledAt is null)
			.Where(Matches)
			.OrderByDescending(m => m.Mine)
			.ThenBy(m => m.Title, StringComparer.OrdinalIgnoreCase))
		{
			Rooms.Add(new MeetingRow(m.Title, m.DialInCode, m.JoinUrl));
		}

		HasRooms = Rooms.Count > 0;
	}

	public async Task JoinAsync(MeetingRow row) => await OpenUrlAsync(row.JoinUrl);

	private async Task StartNowAsync()
	{
		// The command is disabled before the first await so a second tap can't start a second
		// meeting.
		_busy = true;
		StartNowCommand.ChangeCanExecute();
		StatusText = string.Empty;

		try
		{
			MeetingItem? started = await _data.MeetNowAsync();
			// A null result means the start failed. Nothing opens and the lists stay as they are.
			if (started is null)
			{
				StatusText = "Couldn't start the meeting — try again";
				return;
			}

			await OpenUrlAsync(started.JoinUrl);
			// Reload so the new meeting shows up in the lists.
			await LoadAsync();
		}
		finally
		{
			// Runs even if opening or reloading throws, so the button can't stay disabled.
			_busy = false;
			StartNowCommand.ChangeCanExecute();
		}
	}

	private async Task JoinByCodeAsync()
	{
		// Without a current page there is nothing to host the prompt.
		Page? page = Shell.Current?.CurrentPage;
		if (page is null)
		{
			return;
		}

		string? answer = await page.DisplayPromptAsync(
			"Join with a code",
			"Enter the meeting's dial-in code.",
			"Join",
			"Cancel",
			"000 000 000",
			maxLength: -1,
			keyboard: Keyboard.Numeric);

		if (string.IsNullOrWhiteSpace(answer))
		{
			return;
		}

		// Unlike search, this is a whole-string match on the code with spaces removed. The first
		// matching meeting wins.
		string digits = answer.Replace(" ", "");
		MeetingItem? match = _all.FirstOrDefault(m => (m.DialInCode ?? "").Replace(" ", "") == digits);
		if (match is null)
		{
			StatusText = "No meeting has that code";
			return;
		}

		StatusText = string.Empty;
		await OpenUrlAsync(match.JoinUrl);
	}

	private async Task OpenMeetPageAsync()
	{
		string? baseUrl = _store.BaseUrl;
		if (string.IsNullOrEmpty(baseUrl))
		{
			return;
		}

		// TrimEnd stops a trailing slash from doubling, so "host/" becomes "host/meet".
		await OpenUrlAsync(baseUrl.TrimEnd('/') + "/meet");
	}

	private async Task OpenUrlAsync(string url)
	{
		// Blank URLs are skipped without any status message.
		if (string.IsNullOrWhiteSpace(url))
		{
			return;
		}

		try
		{
			await Launcher.Default.OpenAsync(url);
		}
		catch (Exception)
		{
			StatusText = "Couldn't open the browser";
		}
	}
}
