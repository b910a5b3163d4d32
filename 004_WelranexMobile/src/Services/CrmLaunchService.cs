using Microsoft.Maui.ApplicationModel;

namespace Welranex.Mobile.Services;

/// <summary>
/// CRM screen-pop: when CRM is on, opens the user's URL template for an incoming call, on ringing
/// or on answer as set, with %CallerNumber%, %CallerName%, %Extension% (this user's own) and
/// %CallId% filled in.
/// </summary>
public sealed class CrmLaunchService(TunnelSession session, DesktopUiState ui, ConfigStore store)
{
    IncomingCallInfo? _ringing;
    bool _initialized;

    /// <summary>Call once at startup.</summary>
    public void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        session.IncomingCall += info =>
        {
            _ringing = info;
            if (ui.CrmTrigger == CrmTrigger.Ringing) _ = LaunchAsync(info);
        };
        session.CallStateChanged += (state, reason) =>
        {
            if (state == CallState.Answered && _ringing is { } info && ui.CrmTrigger == CrmTrigger.Answered
                && info.Number == session.RemotePartyNumber)
                _ = LaunchAsync(info);
            if (state is CallState.Answered or CallState.Ended) _ringing = null;
        };
    }

    async Task LaunchAsync(IncomingCallInfo call)
    {
        if (!ui.CrmEnabled || ui.CrmUrlTemplate.Trim() is not { Length: > 0 } template) return;
        var extension = (await store.LoadAsync())?.Config.Extension ?? "";
        var url = template
            .Replace("%CallerNumber%", Uri.EscapeDataString(call.Number))
            .Replace("%CallerName%", Uri.EscapeDataString(call.DisplayName))
            .Replace("%Extension%", Uri.EscapeDataString(extension))
            .Replace("%CallId%", Uri.EscapeDataString(call.CallId));
        try
        {
            await Launcher.Default.OpenAsync(new Uri(url));
        }
        catch (Exception ex) when (ex is UriFormatException or InvalidOperationException)
        {
            // a template that is not a usable address opens nothing
        }
    }
}
