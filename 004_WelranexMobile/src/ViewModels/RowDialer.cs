/*
 * Dials a number from a list row by opening the in-call page first, then starting the call. It
 * ignores taps while disconnected, while unregistered, or while a dial is still navigating.
 */
using System;
using System.Threading.Tasks;
using Welranex.Mobile.Services;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.ViewModels;

internal sealed class RowDialer
{
	private readonly TunnelSession _session;
	private bool _dialing;

	public RowDialer(TunnelSession session) => _session = session;

	public async Task DialAsync(string number)
	{
		if (_dialing || !_session.IsConnected || !_session.IsRegistered)
		{
			return;
		}

		_dialing = true;
		try
		{
			await Shell.Current.GoToAsync("incall?number=" + Uri.EscapeDataString(number));
			_session.CallAsync(number);
		}
		finally
		{
			_dialing = false;
		}
	}
}
