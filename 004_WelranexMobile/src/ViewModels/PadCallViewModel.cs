/*
 * Holds the state of the in-call pad screen. It mirrors the session's remote party, mute and hold,
 * and a one-second timer shows the time elapsed since the call was answered. Call-state events are
 * moved onto the main thread, and Ended raises CallEnded for the view. Dispose unsubscribes and
 * stops the timer, and callbacks that arrive after it are dropped.
 */
using System;
using Welranex.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.ViewModels;

public sealed class PadCallViewModel : ViewModelBase, IDisposable
{
	private readonly TunnelSession _session;
	/// <summary>
	/// Kept in a field so Dispose can remove the same delegate it added.
	/// </summary>
	private readonly Action<CallState, string?> _onCallState;
	private System.Timers.Timer? _timer;
	private bool _disposed;
	private string _partyName = "";
	private string _partyNumber = "";
	private bool _isMuted;
	private bool _isOnHold;
	private string _timerText = "00:00";

	public PadCallViewModel(TunnelSession session)
	{
		_session = session;
		_onCallState = OnCallState;
		_session.CallStateChanged += _onCallState;

		// ToggleMute returns the new state, which goes through the write-only IsMuted so that the
		// mute colours update.
		MuteCommand = new Command(() => IsMuted = _session.ToggleMute());
		HoldCommand = new Command(async () =>
		{
			// Hold is ignored until a call is active.
			if (!_session.HasActiveCall)
			{
				return;
			}

			IsOnHold = await _session.ToggleHoldAsync();
		});
		HangUpCommand = new Command(async () => await _session.HangupAsync());

		// Identity is filled in before the timer starts, so the first frame shows the party.
		Refresh();
		StartTimer();
	}

	// ── Events ─────────────────────────────────────────────────────────────

	public event Action? CallEnded;

	// ── Observable properties ──────────────────────────────────────────────

	public string PartyName
	{
		get => _partyName;
		private set => Set(ref _partyName, value);
	}

	public string PartyNumber
	{
		get => _partyNumber;
		private set => Set(ref _partyNumber, value);
	}

	/// <summary>
	/// Falls back to the number when no name is known.
	/// </summary>
	public string Initials => Format.Initials(_partyName.Length > 0 ? _partyName : _partyNumber);

	public string TimerText
	{
		get => _timerText;
		private set => Set(ref _timerText, value);
	}

	public string StateText
	{
		get
		{
			// Until the call is answered this stays "Calling…", whatever the hold state.
			if (_session.CallAnsweredAt is not null)
			{
				return IsOnHold ? "On hold" : TimerText;
			}

			return "Calling…";
		}
	}

	private bool IsMuted
	{
		set
		{
			if (Set(ref _isMuted, value))
			{
				OnPropertyChanged(nameof(MuteBackground));
				OnPropertyChanged(nameof(MuteGlyphColor));
			}
		}
	}

	public bool IsOnHold
	{
		get => _isOnHold;
		private set
		{
			if (Set(ref _isOnHold, value))
			{
				OnPropertyChanged(nameof(HoldBackground));
				OnPropertyChanged(nameof(HoldGlyphColor));
				OnPropertyChanged(nameof(StateText));
			}
		}
	}

	public Color MuteBackground =>
		_isMuted ? Colors.White : OperatorColors.Get("OpChromeAlt");

	public Color HoldBackground =>
		_isOnHold ? Colors.White : OperatorColors.Get("OpChromeAlt");

	public Color MuteGlyphColor =>
		_isMuted ? OperatorColors.Get("OpChrome") : OperatorColors.Get("OpSurface");

	public Color HoldGlyphColor =>
		_isOnHold ? OperatorColors.Get("OpChrome") : OperatorColors.Get("OpSurface");

	// ── Commands ───────────────────────────────────────────────────────────

	public Command MuteCommand { get; }

	public Command HoldCommand { get; }

	public Command HangUpCommand { get; }

	// ── Internals ──────────────────────────────────────────────────────────

	private void Refresh()
	{
		PartyName = _session.RemotePartyName is { Length: > 0 } name ? name : _session.RemotePartyNumber ?? "";
		PartyNumber = _session.RemotePartyNumber ?? "";
		OnPropertyChanged(nameof(Initials));
	}

	private void StartTimer()
	{
		// Elapsed runs on a pool thread, which is why UI updates are posted to the main thread.
		_timer = new System.Timers.Timer(1000) { AutoReset = true };
		_timer.Elapsed += (_, _) =>
		{
			// Ticks before the call is answered do nothing, so TimerText stays at 00:00.
			if (_session.CallAnsweredAt is not { } since)
			{
				return;
			}

			TimeSpan elapsed = DateTimeOffset.UtcNow - since;
			MainThread.BeginInvokeOnMainThread(() =>
			{
				// Uses total minutes, so 125 seconds gives "02:05" and 3725 seconds gives "62:05".
				TimerText = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
				OnPropertyChanged(nameof(StateText));
				// Refresh the glyph colour properties in case mute/hold changed
				// without an event for them.
				OnPropertyChanged(nameof(MuteGlyphColor));
				OnPropertyChanged(nameof(HoldGlyphColor));
			});
		};
		_timer.Start();
	}

	private void OnCallState(CallState state, string? _)
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			// Drops callbacks that were queued before Dispose but run after it.
			if (_disposed)
			{
				return;
			}

			switch (state)
			{
				case CallState.Answered:
					// Remote answered — refresh identity and update state text.
					Refresh();
					OnPropertyChanged(nameof(StateText));
					break;

				case CallState.Ended:
					// Raised on the main thread.
					CallEnded?.Invoke();
					break;
			}
		});
	}

	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		_session.CallStateChanged -= _onCallState;
		_timer?.Dispose();
	}
}
