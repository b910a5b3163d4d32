using System;
using System.Threading.Tasks;
using Welranex.Mobile.Services;
using Microsoft.Maui.ApplicationModel;

namespace Welranex.Mobile.ViewModels;

internal static class FeedRefresh
{
	/// <summary>Reloads on the UI thread whenever the data feed refreshes; a failed reload is ignored.</summary>
	public static void ReloadOnRefresh(this IPbxData data, Func<Task> loadAsync)
	{
		// Never unsubscribed, so the reload runs for as long as data lives. A throwing loadAsync
		// cannot escape into the dispatcher.
		data.FeedRefreshed += () =>
			MainThread.BeginInvokeOnMainThread(async () =>
			{
				try
				{
					await loadAsync();
				}
				catch
				{
					// Keep what's shown.
				}
			});
	}
}
