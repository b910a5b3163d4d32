using Welranex.Mobile.Models;

namespace Welranex.Mobile.Services;

/// <summary>
/// The little numbers on the app's own tabs (History, Voicemail). Refreshes from the same
/// <see cref="IPbxData"/> calls the pages use, so the badge and the list agree.
/// </summary>
public sealed class TabBadges
{
    private const string HistorySeenKey = "welranex.history.lastSeenUtc";

    private readonly IPbxData _data;

    /// <summary>Missed calls since the History tab was last opened.</summary>
    public int Missed { get; private set; }

    /// <summary>Voicemails not yet listened to.</summary>
    public int UnheardVoicemail { get; private set; }

    public event Action? Changed;

    public TabBadges(IPbxData data) => _data = data;

    public async Task RefreshAsync()
    {
        try
        {
            // A stored value of 0 maps to the Unix epoch, so before History is first opened every
            // missed call counts.
            var seen = LastHistorySeen();
            var history = await _data.GetCallHistoryAsync();
            // The comparison is strict: a call at exactly the stored second is treated as seen.
            int missed = history.Count(h => h.Missed && h.When > seen);
            int unheard = (await _data.GetVoicemailsAsync()).Count(v => !v.Heard);
            // Changed fires only when a count actually differs.
            if (missed == Missed && unheard == UnheardVoicemail) return;
            Missed = missed;
            UnheardVoicemail = unheard;
            Changed?.Invoke();
        }
        catch
        {
            // Offline / unsigned-in: keep the last counts.
        }
    }

    /// <summary>Called when the History tab is opened — those calls have been seen.</summary>
    public void MarkHistorySeen()
    {
        // The mark is stored in whole seconds, so sub-second precision is lost.
        Microsoft.Maui.Storage.Preferences.Default.Set(HistorySeenKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        if (Missed == 0) return;
        Missed = 0;
        Changed?.Invoke();
    }

    /// <summary>A fresh unheard count is known in-hand (VoicemailPage computed it while loading).</summary>
    public void SetUnheardVoicemail(int count)
    {
        if (count == UnheardVoicemail) return;
        UnheardVoicemail = count;
        Changed?.Invoke();
    }

    private static DateTimeOffset LastHistorySeen() =>
        DateTimeOffset.FromUnixTimeSeconds(Microsoft.Maui.Storage.Preferences.Default.Get(HistorySeenKey, 0L));

    /// <summary>"99+" past two digits.</summary>
    public static string Cap(int n) => n > 99 ? "99+" : n.ToString();
}
