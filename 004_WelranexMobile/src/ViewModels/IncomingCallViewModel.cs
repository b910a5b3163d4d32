using System;
using System.Threading.Tasks;
using Welranex.Mobile.Services;
using Welranex.Mobile.Services.Push;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// Incoming-call screen. Reacts to session call state and push settlement until Detach, and every
/// exit path sets _leaving and detaches, so only one path ever navigates away.
/// </summary>
public sealed class IncomingCallViewModel : ViewModelBase
{
	private readonly TunnelSession _session;
	private readonly PushCallTracker _pushCalls;
	private readonly INativeCallUi _nativeCallUi;
	private readonly Action<CallState, string?> _onCallState;
	private readonly Action _onPushSettled;
	private bool _leaving;
	private bool _detached;
	private bool _answering;
	private bool _diverting;

	public IncomingCallViewModel(
		TunnelSession session, PushCallTracker pushCalls, INativeCallUi nativeCallUi)
	{
		_session = session;
		_pushCalls = pushCalls;
		_nativeCallUi = nativeCallUi;

		// No live channel but a push in hand: the inbound leg is still negotiating,
		// so show the caller from the push rather than an empty screen, and answer
		// once it arrives.
		IncomingCallInfo? invite = session.PendingIncomingCall;
		// The push is read only when no invite exists, so a live invite always wins for number and
		// name.
		PushedCall? pushed = invite is null ? pushCalls.Pending : null;
		Number = invite?.Number ?? pushed?.Number ?? string.Empty;
		// An empty push name falls through to "Unknown" rather than showing a blank title.
		DisplayName = invite?.DisplayName
						?? (pushed is { Name: { Length: > 0 } name } ? name : null)
						?? "Unknown";
		RouteText = invite?.Route;

		// Handlers are kept in fields so Detach can unsubscribe the same delegate instances.
		_onCallState = OnCallState;
		_session.CallStateChanged += _onCallState;

		_onPushSettled = OnPushSettled;
		_pushCalls.Settled += _onPushSettled;

		// The call ended (or was handled elsewhere) before the screen got here.
		if (!_session.HasIncomingCall && !_session.HasActiveCall && pushed is null)
		{
			// Posted rather than awaited because a constructor cannot await.
			MainThread.BeginInvokeOnMainThread(async () => await LeaveAsync());
		}

		AnswerCommand = new Command(async () =>
		{
			// _answering is never reset, so repeat taps are ignored for the life of this screen.
			// OnPushSettled also reads it to stay put.
			if (_answering)
			{
				return;
			}

			_answering = true;
			if (AwaitingInvite)
			{
				// Push woke us before the inbound leg was up. We can't answer
				// yet — and the native ringing screen still has answer/decline
				// controls, which fire close_ui once the call ends. Leave, and
				// note the answer so the invite is answered the moment it lands.
				_leaving = true;
				Detach();
				if (!_nativeCallUi.AnswerRinging())
				{
					// The native screen did not take the answer, so CallStages records it for when
					// the invite arrives.
					CallStages.AnswerRinging(_session, _pushCalls, null, DisplayName, Number);
				}

				return;
			}

			if (!_leaving)
			{
				// Already leaving via CallState (a native CONNECT callback, maybe):
				// the in-call screen is replacing us — don't pop the Shell out
				// from under it.
				_leaving = true;
				Detach();
				await CallStages.ShowConnectingAsync(DisplayName, Number);
			}

			// Runs even when another path is already leaving, so the answer still reaches the
			// session.
			await _session.AnswerAsync();
		});

		DeclineCommand = new Command(async () =>
		{
			if (AwaitingInvite)
			{
				// The native ringing screen may still be up with its answer/
				// decline buttons, which fire close_ui once the call ends — stop
				// it through its graceful path rather than letting it.
				await DeclineBeforeInviteAsync();
				return;
			}

			await _session.DeclineAsync();
		});

		SendToVoicemailCommand = new Command(async () =>
		{
			if (_diverting)
			{
				return;
			}

			_diverting = true;
			if (AwaitingInvite)
			{
				await DeclineBeforeInviteAsync();
				return;
			}

			await _session.SendToVoicemailAsync();
		});
	}

	private void OnCallState(CallState state, string? _)
	{
		MainThread.BeginInvokeOnMainThread(async () =>
		{
			if (_detached)
			{
				return;
			}

			// Answered from the system notification or the native ringing screen:
			// the call is up, so leave for the in-call screen through the same
			// local route answering takes.
			if (state == CallState.Answered && !_leaving)
			{
				_leaving = true;
				Detach();
				// Escaped because the number can hold '+' or other characters that change a query
				// string.
				await Shell.Current.GoToAsync(
					"incall?number=" + Uri.EscapeDataString(Number));
				return;
			}

			// Hung up or missed from the notification while this screen was up.
			if (state == CallState.Ended)
			{
				await LeaveAsync();
			}
		});
	}

	/// <summary>A push woke us and the inbound leg is still coming up -- there is
	/// no invite to answer yet, and the native ringing screen (if it is up) still
	/// has answer/decline controls that fire close_ui once the call ends.</summary>
	private bool AwaitingInvite =>
		!_session.HasIncomingCall && !_session.HasActiveCall && _pushCalls.Pending is not null;

	/// <summary>Decline (or divert) before the invite has landed: stop the native
	/// ringing screen through its graceful path first, so its own buttons can't
	/// fire close_ui once the aborted call ends.</summary>
	private async Task DeclineBeforeInviteAsync()
	{
		if (!_nativeCallUi.DeclineRinging())
		{
			// UI not shown (or already released): kill the ringtone and pop the
			// screen so a later show can't resurrect it.
			CallStages.DeclineRinging(_session, _pushCalls, null);
		}

		await LeaveAsync();
	}

	private void OnPushSettled()
	{
		// The push resolved without an invite (answered or declined elsewhere):
		// take our empty screen off the stack.
		MainThread.BeginInvokeOnMainThread(async () =>
		{
			// Stays put if an invite or call has arrived since, or an answer is under way, because
			// that path does its own navigating.
			if (_detached || _answering || _session.HasIncomingCall || _session.HasActiveCall)
			{
				return;
			}

			await LeaveAsync();
		});
	}

	private async Task LeaveAsync()
	{
		// Once any path has started leaving, later calls do nothing.
		if (_leaving)
		{
			return;
		}

		_leaving = true;
		Detach();
		await CallStages.LeaveAsync();
	}

	/// <summary>Stops listening. Safe to call more than once.</summary>
	public void Detach()
	{
		if (_detached)
		{
			return;
		}

		_detached = true;
		_session.CallStateChanged -= _onCallState;
		_pushCalls.Settled -= _onPushSettled;
	}

	public string Number { get; }

	public string DisplayName { get; }

	public string NumberText => Format.Number(Number);

	public string? RouteText { get; }

	public bool HasRoute => RouteText is { Length: > 0 };

	public string RouteDisplay => RouteText is { Length: > 0 } route ? $"via {route}" : string.Empty;

	public string Initials
	{
		get
		{
			var parts = DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			// Uses the first letters of the first two words when they are letters: "ana de souza"
			// gives "AD". A name starting with a digit falls back to the number's first two
			// characters, "4155550100" gives "41", and "?" when both are empty.
			if (parts.Length > 0 && char.IsLetter(parts[0][0]))
			{
				return parts.Length > 1 && char.IsLetter(parts[1][0])
					? string.Concat(char.ToUpperInvariant(parts[0][0]), char.ToUpperInvariant(parts[1][0]))
					: char.ToUpperInvariant(parts[0][0]).ToString();
			}

			return Number.Length > 0 ? Number[..Math.Min(2, Number.Length)] : "?";
		}
	}

	public Command AnswerCommand { get; }

	public Command DeclineCommand { get; }

	public Command SendToVoicemailCommand { get; }
}
