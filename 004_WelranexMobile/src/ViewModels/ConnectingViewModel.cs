using Welranex.Mobile.Services;
using Microsoft.Maui.ApplicationModel;

namespace Welranex.Mobile.ViewModels;

/// <summary>
/// The connecting screen. The call is already being placed while this is showing.
/// Two things can happen. The call is answered, and we move straight to the in call
/// screen. It ends, or nothing answers in time, and we walk back. The watcher is torn
/// down the instant one fires, so neither can fire a second navigation.
/// </summary>
public sealed class ConnectingViewModel : ViewModelBase, IQueryAttributable
{
    private readonly TunnelSession _session;
    private readonly ConfigStore _config;
    private readonly Action<CallState, string> _onCallState;

    private string _displayName = "";
    private string _number = "";
    private string _reattachLine = "Reattaching over the tunnel.";
    private bool _leaving;
    private bool _detached;

    public ConnectingViewModel(TunnelSession session, ConfigStore config)
    {
        _session = session;
        _config = config;

        _onCallState = (state, reason) =>
        {
            // On the main thread. State changes can arrive on another thread.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // A callback queued before Detach can still run afterwards; this drops it so a
                // torn-down model never navigates.
                if (_detached)
                {
                    return;
                }
                switch (state)
                {
                    case CallState.Answered:
                        await GoInCallAsync();
                        break;
                    case CallState.Ended:
                        await LeaveAsync();
                        break;
                }
            });
        };
        _session.CallStateChanged += _onCallState;

        // The call can be answered before this model finishes its construction.
        if (_session.CallAnsweredAt is not null && _session.HasActiveCall)
        {
            // Queued rather than awaited, since a constructor cannot await. If the Answered state
            // change also arrives, the _leaving guard makes the second attempt return.
            MainThread.BeginInvokeOnMainThread(async () => await GoInCallAsync());
        }

        _ = LoadSystemLineAsync();
        _ = TimeoutAsync();
    }

    public string DisplayName { get => _displayName; private set => Set(ref _displayName, value); }
    public string Number { get => _number; private set => Set(ref _number, value); }
    public string Initials => Format.Initials(_displayName.Length > 0 ? _displayName : _number);
    public string ReattachLine { get => _reattachLine; private set => Set(ref _reattachLine, value); }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.TryGetValue("name", out var name))
        {
            // Values arrive URI-escaped; GoInCallAsync escapes Number again for the next route.
            DisplayName = Uri.UnescapeDataString(name?.ToString() ?? "");
        }
        if (query.TryGetValue("number", out var number))
        {
            Number = Uri.UnescapeDataString(number?.ToString() ?? "");
        }
        // Initials is derived, so it is raised by hand once both fields are set. With an empty
        // name it uses the number.
        OnPropertyChanged(nameof(Initials));
    }

    private async Task LoadSystemLineAsync()
    {
        StoredConfig? config = await _config.LoadAsync();
        if (config is null)
        {
            return;
        }
        // The hostname, for preference; the stored address as it is otherwise.
        string host = Uri.TryCreate(config.BaseUrl, UriKind.Absolute, out Uri? uri)
            ? uri.Host
            : config.BaseUrl;
        ReattachLine = $"Reattaching to {host} over the tunnel.";
    }

    private async Task GoInCallAsync()
    {
        if (_leaving)
        {
            return;
        }
        // Set before the await so the other path, or the timeout, returns early while navigation
        // is under way.
        _leaving = true;
        // Unsubscribe before navigating so no later state change reaches this model.
        Detach();
        await Shell.Current.GoToAsync($"incall?number={Uri.EscapeDataString(Number)}");
    }

    /// <summary>
    /// Nothing has answered after 30 seconds, so we give up and leave.
    /// </summary>
    private async Task TimeoutAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        // CallAnsweredAt is checked too, so an answer whose event has not been handled yet is not
        // abandoned.
        if (!_leaving && _session.CallAnsweredAt is null)
        {
            await LeaveAsync();
        }
    }

    private async Task LeaveAsync()
    {
        if (_leaving)
        {
            return;
        }
        _leaving = true;
        Detach();
        await CallStages.LeaveAsync();
    }

    public void Detach()
    {
        if (_detached)
        {
            return;
        }
        _detached = true;
        _session.CallStateChanged -= _onCallState;
    }
}
