using Welranex.Mobile.Models;
using Microsoft.Maui.Networking;

namespace Welranex.Mobile.Services;

/// <summary>
/// Reads directory / phonebook / history from the WelraNex PBX using the stored config (IP +
/// API token from QR pairing). Each tab keeps showing its last-loaded list and refreshes from the
/// server in the background (stale-while-revalidate), so switching tabs, coming back to the app and
/// navigating send no requests when the data is still fresh. A revoked / unauthorised token stops all
/// feeds and fires AccessRevoked for the app to return to pairing; with no config (or while
/// signed out) every feed falls back to demo data.
/// </summary>
public sealed class RealPbxData : IPbxData
{
    /// <summary>Credentials snapshot — baseUrl + apiToken, value-compared so a config change is detectable.</summary>
    internal sealed record Credentials(string BaseUrl, string ApiToken);

    /// <summary>How long a cached feed is considered fresh before a new fetch is kicked off.</summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(20);

    private readonly ConfigStore _store;
    private readonly PbxApiClient _api;
    private readonly FakePbxData _fake;

    /// <summary>Per-tab cache slot: the last good list, when it was fetched, and an in-flight guard.</summary>
    private sealed class Slot<T>
    {
        /// <summary>
        /// Starts empty so a slot read before any successful load returns an empty list, never
        /// null.
        /// </summary>
        public IReadOnlyList<T> Value = Array.Empty<T>();
        public DateTimeOffset At = DateTimeOffset.MinValue;
        /// <summary>
        /// 0 or 1; swapped with Interlocked so at most one background refresh per slot runs at a
        /// time.
        /// </summary>
        public int Refreshing;
    }

    // In-process cache of the stored config, under a small async gate so concurrent feed refreshes
    // don't interleave loads. Every feed checks GetCredentialsAsync on each call, so those reads need
    // to be cheap for the instant-cache path to actually be instant.
    private StoredConfig? _config;
    private string? _configBaseUrl;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTimeOffset _configAt = DateTimeOffset.MinValue;

    /// <remarks>Unauthorised (revoked token) is sticky even across a config reload, so edge isn't hammered with refresh calls;
    /// it clears when a different (or re-paired) token shows up.</remarks>
    private string? _revokedToken;

    public RealPbxData(ConfigStore store, PbxApiClient api, FakePbxData fake)
    {
        _store = store;
        _api = api;
        _fake = fake;
    }

    private readonly Slot<ContactItem> _contacts = new();
    private readonly Slot<PhonebookItem> _phonebook = new();
    private readonly Slot<CallHistoryItem> _history = new();
    private readonly Slot<VoicemailItem> _voicemails = new();
    private readonly Slot<BlfKeyItem> _blfKeys = new();
    public bool IsAccessRevoked { get; private set; }

    /// <summary>
    /// Lets other callers report a 401 through the same path, so the revoke is recorded and
    /// announced once.
    /// </summary>
    public void NoteUnauthorized(string? token) => OnUnauthorized(token);

    /// <summary>Raised when the server reports the apiToken revoked/invalid — the app returns to the pairing screen.</summary>
    public event Action? AccessRevoked;

    public async Task<IReadOnlyList<ContactItem>> GetContactsAsync() =>
        await GetCredentialsAsync() is not { } creds
            ? await _fake.GetContactsAsync()
            : await FetchAsync(_contacts, creds, (c, ct) => _api.GetDirectoryAsync(c.BaseUrl, c.ApiToken, ct), MapContact);

    public async Task<IReadOnlyList<PhonebookItem>> GetPhonebookAsync() =>
        await GetCredentialsAsync() is not { } creds
            ? await _fake.GetPhonebookAsync()
            : await FetchAsync(_phonebook, creds, (c, ct) => _api.GetContactsAsync(c.BaseUrl, c.ApiToken, ct), MapPhonebook);

    public async Task<IReadOnlyList<CallHistoryItem>> GetCallHistoryAsync() =>
        await GetCredentialsAsync() is not { } creds
            ? await _fake.GetCallHistoryAsync()
            : await FetchAsync(_history, creds, (c, ct) => _api.GetHistoryAsync(c.BaseUrl, c.ApiToken, 100, null, ct), MapHistory);

    public async Task<IReadOnlyList<VoicemailItem>> GetVoicemailsAsync() =>
        await GetCredentialsAsync() is not { } creds
            ? await _fake.GetVoicemailsAsync()
            : await FetchAsync(_voicemails, creds, (c, ct) => _api.GetVoicemailsAsync(c.BaseUrl, c.ApiToken, ct), MapVoicemail);

    public async Task<IReadOnlyList<BlfKeyItem>> GetBlfKeysAsync() =>
        await GetCredentialsAsync() is not { } creds
            ? await _fake.GetBlfKeysAsync()
            : await FetchAsync(_blfKeys, creds, (c, ct) => _api.GetBlfAsync(c.BaseUrl, c.ApiToken, ct), MapBlfKey);

    public async Task<bool> MarkVoicemailHeardAsync(string id)
    {
        // Demo fallback comes before the revoke check, so an unpaired app is never blocked by a
        // stale revoke flag.
        if (await GetCredentialsAsync() is not { } creds) return await _fake.MarkVoicemailHeardAsync(id);
        if (IsAccessRevoked) return false;
        var result = await _api.MarkVoicemailHeardAsync(creds.BaseUrl, creds.ApiToken, id);
        if (result.Ok)
        {
            // Updates the cache in place of a refetch so the voicemail list reflects the change
            // without waiting for the next refresh; the slot timestamp is left alone.
            _voicemails.Value = _voicemails.Value.Select(v => v.Id == id ? v with { Heard = true } : v).ToList();
            DismissNotification(id);
        }
        else if (result.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return result.Ok;
    }

    public async Task<bool> DeleteVoicemailAsync(string id)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.DeleteVoicemailAsync(id);
        if (IsAccessRevoked) return false;
        var result = await _api.DeleteVoicemailAsync(creds.BaseUrl, creds.ApiToken, id);
        if (result.Ok)
        {
            // Removal is by exact Id match, unlike the bulk delete, which compares
            // case-insensitively.
            _voicemails.Value = _voicemails.Value.Where(v => v.Id != id).ToList();
            DismissNotification(id);
        }
        else if (result.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return result.Ok;
    }

    /// <summary>Dismisses the tray notification a missed-call ring posted for this voicemail (no-op off-device).</summary>
    private static void DismissNotification(string id)
    {
    }

    public async Task<bool> MergeCallsAsync()
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.MergeCallsAsync();
        if (IsAccessRevoked) return false;
        var result = await _api.MergeCallsAsync(creds.BaseUrl, creds.ApiToken);
        if (result.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        // A successful response that reports no merge still returns false.
        return result.Ok && result.Value!.Merged;
    }

    public async Task<IReadOnlyList<string>?> DeleteVoicemailsAsync(IReadOnlyList<string> ids)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.DeleteVoicemailsAsync(ids);
        if (IsAccessRevoked) return null;
        var result = await _api.DeleteVoicemailsAsync(creds.BaseUrl, creds.ApiToken, ids);
        if (result.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        if (!result.Ok) return null;

        // Only ids the server reports as deleted are removed from the cache, so ids it skipped
        // stay listed; the returned list lets the caller tell which ones went.
        var gone = result.Value!.Deleted.ToHashSet(StringComparer.OrdinalIgnoreCase);
        _voicemails.Value = _voicemails.Value.Where(v => !gone.Contains(v.Id)).ToList();
        foreach (var deleted in result.Value.Deleted) DismissNotification(deleted);
        return result.Value.Deleted;
    }

    public async Task<PbxVoicemailAudio?> GetVoicemailAudioAsync(string id)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.GetVoicemailAudioAsync(id);
        if (IsAccessRevoked) return null;
        var result = await _api.GetVoicemailAudioAsync(creds.BaseUrl, creds.ApiToken, id);
        if (result.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return result.Ok ? result.Value : null;
    }

    public async Task<bool> SetVoicemailSavedAsync(string id, bool saved)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.SetVoicemailSavedAsync(id, saved);
        if (IsAccessRevoked) return false;
        var result = await _api.SetVoicemailSavedAsync(creds.BaseUrl, creds.ApiToken, id, saved);
        // Saved is taken from the server's reply, not from the requested value.
        if (result.Ok)
            _voicemails.Value = _voicemails.Value
                .Select(v => v.Id == id ? v with { Saved = result.Value!.Saved } : v)
                .ToList();
        else if (result.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return result.Ok;
    }

    /// <summary>Is there a live connection to the PBX, i.e. paired?</summary>
    public async Task<bool> HasLiveFeedsAsync() => await GetCredentialsAsync() is not null;

    public async Task<string?> SetPresenceAsync(string profile, string? note, int? noteClearAfterMinutes = null)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.SetPresenceAsync(profile, note, noteClearAfterMinutes);
        if (IsAccessRevoked) return null;
        var r = await _api.SetPresenceAsync(creds.BaseUrl, creds.ApiToken, profile, note,
            noteClearAfterMinutes: noteClearAfterMinutes);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? r.Value!.Presence : null;
    }

    public async Task<RecordingsFeed?> GetRecordingsAsync()
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.GetRecordingsAsync();
        if (IsAccessRevoked) return null;
        var r = await _api.GetRecordingsAsync(creds.BaseUrl, creds.ApiToken);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok
            ? new RecordingsFeed(r.Value!.Enabled, r.Value.CanDelete, r.Value.Items.Select(MapRecording).ToList())
            : null;
    }

    public async Task<PbxVoicemailAudio?> GetRecordingAudioAsync(int id)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.GetRecordingAudioAsync(id);
        if (IsAccessRevoked) return null;
        var r = await _api.GetRecordingAudioAsync(creds.BaseUrl, creds.ApiToken, id);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? r.Value : null;
    }

    public async Task<RecordingDeleteOutcome> DeleteRecordingAsync(int id)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.DeleteRecordingAsync(id);
        if (IsAccessRevoked) return RecordingDeleteOutcome.Failed;
        var r = await _api.DeleteRecordingAsync(creds.BaseUrl, creds.ApiToken, id);
        // Success is checked before the unauthorised test, so only failures can trigger a revoke;
        // NotFound is reported separately from other failures.
        if (r.Ok) return RecordingDeleteOutcome.Deleted;
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Status == FeedStatus.NotFound ? RecordingDeleteOutcome.NotFound : RecordingDeleteOutcome.Failed;
    }

    public async Task<bool?> SetCallRecordingAsync(bool start)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.SetCallRecordingAsync(start);
        if (IsAccessRevoked) return null;
        var r = await _api.SetCallRecordingAsync(creds.BaseUrl, creds.ApiToken, start);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? r.Value!.Recording : null;
    }

    public async Task<IReadOnlyList<MeetingItem>?> GetMeetingsAsync()
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.GetMeetingsAsync();
        if (IsAccessRevoked) return null;
        var r = await _api.GetMeetingsAsync(creds.BaseUrl, creds.ApiToken);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? r.Value!.Select(MapMeeting).ToList() : null;
    }

    public async Task<MeetingItem?> MeetNowAsync()
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.MeetNowAsync();
        if (IsAccessRevoked) return null;
        var r = await _api.MeetNowAsync(creds.BaseUrl, creds.ApiToken);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? MapMeeting(r.Value!) : null;
    }

    public async Task<bool> CtiDialAsync(string number, string? callerId = null)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.CtiDialAsync(number, callerId);
        if (IsAccessRevoked) return false;
        var r = await _api.CtiDialAsync(creds.BaseUrl, creds.ApiToken, number, callerId);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok && r.Value!.Started;
    }

    public async Task<PbxMe?> GetMyNumbersAsync()
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.GetMyNumbersAsync();
        if (IsAccessRevoked) return null;
        var r = await _api.GetMeAsync(creds.BaseUrl, creds.ApiToken);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? r.Value : null;
    }

    public async Task<PbxQueueState?> GetQueueStateAsync()
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.GetQueueStateAsync();
        if (IsAccessRevoked) return null;
        var r = await _api.GetQueueStateAsync(creds.BaseUrl, creds.ApiToken);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? r.Value : null;
    }

    public async Task<PbxQueueState?> SetQueueLoggedInAsync(bool loggedIn)
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.SetQueueLoggedInAsync(loggedIn);
        if (IsAccessRevoked) return null;
        var r = await _api.SetQueueLoggedInAsync(creds.BaseUrl, creds.ApiToken, loggedIn);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? r.Value : null;
    }

    public async Task<IReadOnlyList<PbxAbandonedCall>?> GetAbandonedCallsAsync()
    {
        if (await GetCredentialsAsync() is not { } creds) return await _fake.GetAbandonedCallsAsync();
        if (IsAccessRevoked) return null;
        var r = await _api.GetAbandonedCallsAsync(creds.BaseUrl, creds.ApiToken);
        if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        return r.Ok ? r.Value : null;
    }

    /// <summary>
    /// Maps the presence word Edge reports for an extension to the app's presence state.
    /// Unknown words land on Offline, which is the safe way to be wrong: a dot can be missing, but a green
    /// one that stops meaning anything is what users already stopped trusting.
    /// </summary>
    public static Presence MapPresence(string? presence) => presence?.ToLowerInvariant() switch
    {
        "available" => Presence.Available,
        "oncall"    => Presence.Talking,
        "away"      => Presence.Away,
        "dnd"       => Presence.DND,
        _           => Presence.Offline
    };

    public static ContactItem MapContact(PbxDirectoryEntry e)
    {
        // A blank display name falls back to the extension. The name is split at the first space:
        // "Ann Marie Lee" gives first "Ann", last "Marie Lee"; a single word leaves last empty.
        var full = string.IsNullOrWhiteSpace(e.DisplayName) ? e.Extension : e.DisplayName.Trim();
        var space = full.IndexOf(' ');
        var first = space < 0 ? full : full[..space];
        var last = space < 0 ? "" : full[(space + 1)..].Trim();
        return new ContactItem(e.Extension, first, last, MapPresence(e.Presence));
    }

    public static PhonebookItem MapPhonebook(PbxContactEntry e)
    {
        // Scope words are matched case-insensitively; anything unrecognised lands on Company.
        var scope = e.Scope.ToLowerInvariant() switch
        {
            "personal" => PhonebookScope.Personal,
            "group" => PhonebookScope.Group,
            "crm" => PhonebookScope.Crm,
            _ => PhonebookScope.Company
        };
        var name = string.IsNullOrWhiteSpace(e.DisplayName) ? e.Number : e.DisplayName.Trim();
        return new PhonebookItem(scope, name, e.Number, string.IsNullOrWhiteSpace(e.Company) ? null : e.Company);
    }

    public static CallHistoryItem MapHistory(PbxHistoryEntry e) => new(
        e.Direction == "out" ? CallDirection.Outbound : CallDirection.Inbound,
        e.Number,
        string.IsNullOrWhiteSpace(e.DisplayName) ? "Unknown" : e.DisplayName,
        e.StartedUtc.ToLocalTime(),
        e.DurationSeconds,
        e.Direction == "missed",
        e.Route,
        e.RingSeconds);

    public static BlfKeyItem MapBlfKey(PbxBlfEntry e) => new(
        string.IsNullOrWhiteSpace(e.Label) ? e.Number : e.Label,
        e.Number,
        e.Kind switch { "extension" => BlfKeyKind.Extension, "sharedparking" => BlfKeyKind.Parking, _ => BlfKeyKind.SpeedDial },
        MapPresence(e.Presence));

    public static VoicemailItem MapVoicemail(PbxVoicemailEntry e) => new(
        e.Id,
        e.From,
        string.IsNullOrWhiteSpace(e.FromName) ? "Unknown" : e.FromName,
        (e.ReceivedUtc ?? DateTimeOffset.UtcNow).ToLocalTime(),
        e.DurationSeconds,
        e.Heard,
        e.Transcript,
        e.Saved);

    public static RecordingItem MapRecording(PbxRecordingEntry e) => new(
        e.Id,
        e.Direction == "out" ? CallDirection.Outbound : CallDirection.Inbound,
        e.Number,
        string.IsNullOrWhiteSpace(e.DisplayName) ? "Unknown" : e.DisplayName,
        e.StartedUtc.ToLocalTime(),
        e.DurationSeconds,
        e.SizeBytes);

    public static MeetingItem MapMeeting(PbxMeetingEntry e) => new(
        e.Id,
        e.Title,
        e.Kind,
        e.ScheduledAtUtc is { } s ? new DateTimeOffset(DateTime.SpecifyKind(s, DateTimeKind.Utc)).ToLocalTime() : null,
        e.DurationMinutes,
        e.DialInCode,
        e.JoinUrl,
        e.DialTarget,
        e.Mine);

    /// <summary>
    /// Raised when a cached feed was refreshed from the PBX in the background, so subscribers can
    /// re-read the feeds and show the new data.
    /// </summary>
    public event Action? FeedRefreshed;

    /// <summary>
    /// Warms the per-tab caches in the background once at startup (stale-while-revalidate refreshes
    /// raise <see cref="FeedRefreshed"/>), so the opening Dialpad / Dashboard view renders from real
    /// data instead of blank cards.
    /// </summary>
    public void Prefetch() => _ = Task.Run(async () =>
    {
        try
        {
            // Blfkeys are not warmed here, so that tab makes the first, blocking request when
            // opened.
            await Task.WhenAll(
                GetContactsAsync(),
                GetPhonebookAsync(),
                GetCallHistoryAsync(),
                GetVoicemailsAsync());
        }
        catch { /* warm-up is best-effort; the pages fall through to the same call and show their own state */ }
    });

    /// <summary>Current credentials from config, re-read at most every <see cref="CacheTtl"/> so feed
    /// calls are instant; a re-pair or revoke is picked up within that window. Null when there is no
    /// config (not paired) or no token.</summary>
    internal async Task<Credentials?> GetCredentialsAsync()
    {
        // Checked before taking the gate so an unpaired app falls back to demo data without
        // waiting on a config load.
        if (!_store.HasConfig) return null;

        await _gate.WaitAsync();
        try
        {
            var baseUrl = _store.BaseUrl;
            // Reloads when the cached copy is at least CacheTtl old or the store's BaseUrl differs
            // from the one last loaded, so a re-pair to a new address is seen at once rather than
            // after up to 20 s.
            if (DateTimeOffset.UtcNow - _configAt >= CacheTtl || _configBaseUrl != baseUrl)
            {
                _config = await _store.LoadAsync();
                _configBaseUrl = baseUrl;
                _configAt = DateTimeOffset.UtcNow;
            }
        }
        finally
        {
            // Released before the revoke check below, so _config can be swapped by another caller
            // between here and its use; the values read next come from whichever load finished
            // last.
            _gate.Release();
        }

        var token = _config?.Config.ApiToken;
        // A config without a token is treated like no pairing, so feeds fall back to demo data.
        if (_config is null || string.IsNullOrEmpty(token)) return null;
        // A different (or re-paired) token clears a prior unauthorised; otherwise stay revoked.
        if (IsAccessRevoked && !string.Equals(token, _revokedToken, StringComparison.Ordinal))
        {
            IsAccessRevoked = false;
            _revokedToken = null;
        }
        return new Credentials(_config.BaseUrl, token);
    }

    private void OnUnauthorized(string? token)
    {
        // Only the first unauthorised response records the token and raises AccessRevoked; later
        // ones, such as several feeds failing at once, are ignored until credentials change.
        if (IsAccessRevoked) return;
        IsAccessRevoked = true;
        // Stored so GetCredentialsAsync can tell whether a reloaded token is the same revoked one.
        _revokedToken = token;
        AccessRevoked?.Invoke();
    }

    /// <summary>
    /// Stale-while-revalidate feed read: serve the cached list instantly (empty before first load — the
    /// pages show their "awaiting" state) and refresh from the PBX in the background when the cache is
    /// older than <see cref="CacheTtl"/>. Tab switches, page opens and app resumes inside the window
    /// therefore send no requests at all; a revoke stops lookups until the config changes.
    /// </summary>
    private async Task<IReadOnlyList<TOut>> FetchAsync<TIn, TOut>(
        Slot<TOut> slot, Credentials creds,
        Func<Credentials, CancellationToken, Task<FeedResult<List<TIn>>>> fetch,
        Func<TIn, TOut> map)
    {
        // A revoked token serves whatever the slot already holds, so the last good list stays
        // visible while the app returns to pairing. Within the window no request is sent; with
        // CacheTtl of 20 s, a list fetched at 10:00:00 is served as-is until 10:00:20.
        if (IsAccessRevoked || DateTimeOffset.UtcNow - slot.At < CacheTtl)
            return slot.Value;

        // MinValue marks a slot that has never loaded successfully, so a failed first fetch keeps
        // the caller on the blocking path below rather than serving an empty list as if it were
        // data.
        if (slot.At != DateTimeOffset.MinValue)
        {
            // Have data already: show it now and revalidate off-thread (one refresh in flight per slot).
            if (Interlocked.CompareExchange(ref slot.Refreshing, 1, 0) == 0)
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The refresh uses the credentials captured by this call; if the pairing
                        // changes mid-flight, the result still lands in the shared slot.
                        var r = await fetch(creds, CancellationToken.None);
                        if (r.Ok)
                        {
                            // Value is replaced with a new list rather than mutated, so readers
                            // holding the previous list never see it change under them.
                            slot.Value = r.Value!.Select(map).ToList();
                            // At is written after Value so a reader that sees the new timestamp
                            // also sees the new list in program order; both are plain fields, so
                            // this is only ordering within this thread.
                            slot.At = DateTimeOffset.UtcNow;
                            // Raised from a thread-pool thread, so subscribers that touch UI must
                            // marshal back themselves.
                            FeedRefreshed?.Invoke();
                        }
                        else if (r.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
                    }
                    catch { /* best-effort revalidation; the next call retries */ }
                    finally { Volatile.Write(ref slot.Refreshing, 0); }
                });
            // Returns the stale list immediately; the caller gets fresh data only on a later read,
            // typically after FeedRefreshed.
            return slot.Value;
        }

        // Nothing cached yet: fetch once and cache the result on success.
        var first = await fetch(creds, CancellationToken.None);
        if (first.Ok)
        {
            slot.Value = first.Value!.Select(map).ToList();
            slot.At = DateTimeOffset.UtcNow;
        }
        else if (first.Status == FeedStatus.Unauthorized) OnUnauthorized(creds.ApiToken);
        // Otherwise (network down, server error) leave the slot empty so it retries next time.
        return slot.Value;
    }
}
