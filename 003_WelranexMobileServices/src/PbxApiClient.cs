using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization.Metadata;

namespace Welranex.Mobile.Services;

/// <summary>
/// Talks to PBX tenants that host the <c>/api/app/*</c> surface (the
/// Directory sync, call History, and Phonebook contacts, among others).
/// </summary>
public sealed class PbxApiClient : DeviceApiClient
{
    /// <summary>
    /// A null handler is passed through to the base unchanged. Supplying one lets callers swap the
    /// HTTP transport under every request this client makes.
    /// </summary>
    public PbxApiClient(HttpMessageHandler? handler = null) : base(handler) { }

    /// <summary>
    /// The client keeps no tenant state; every call takes its own baseUrl and apiToken, so one
    /// instance can serve several tenants. baseUrl must not end with a slash, because paths are
    /// appended directly.
    /// </summary>
    public Task<FeedResult<List<PbxDirectoryEntry>>> GetDirectoryAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/directory", apiToken, PbxApiJsonContext.Default.ListPbxDirectoryEntry, ct);

    /// <summary>
    /// Contacts come from a separate endpoint from the staff directory and parse into their own
    /// entry type.
    /// </summary>
    public Task<FeedResult<List<PbxContactEntry>>> GetContactsAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/contacts", apiToken, PbxApiJsonContext.Default.ListPbxContactEntry, ct);

    /// <summary>
    /// before is optional; the first page omits it and only limit is sent.
    /// </summary>
    public Task<FeedResult<List<PbxHistoryEntry>>> GetHistoryAsync(
        string baseUrl, string apiToken, int limit = 50,
        DateTimeOffset? before = null, CancellationToken ct = default)
    {
        // limit is written into the query unchanged, with no clamping here, so zero or negative
        // values reach the PBX as given. baseUrl is joined by plain concatenation, so a trailing
        // slash on it would produce "//api" in the path.
        var url = $"{baseUrl}/api/app/history?limit={limit}";
        // The instant is converted to UTC before "o" formatting, so the value always ends in "Z"
        // and the same moment gives the same text whatever offset the caller passed.
        // EscapeDataString percent-encodes the colons so the value survives as a single query
        // parameter. When before is null, the URL carries only limit.
        if (before is { } b) url += "&before=" + Uri.EscapeDataString(b.UtcDateTime.ToString("o"));
        // The whole result is a FeedResult, so callers read success or failure from it rather than
        // from an exception thrown here.
        return GetJsonAsync(url, apiToken, PbxApiJsonContext.Default.ListPbxHistoryEntry, ct);
    }

    /// <summary>Live busy-lamp feed (GET /api/app/blf).</summary>
    public Task<FeedResult<List<PbxBlfEntry>>> GetBlfAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/blf", apiToken, PbxApiJsonContext.Default.ListPbxBlfEntry, ct);

    /// <summary>The signed-in user's voicemail inbox (GET /api/app/voicemails).</summary>
    public Task<FeedResult<List<PbxVoicemailEntry>>> GetVoicemailsAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/voicemails", apiToken, PbxApiJsonContext.Default.ListPbxVoicemailEntry, ct);

    /// <summary>Marks a voicemail heard.</summary>
    public Task<FeedResult<object>> MarkVoicemailHeardAsync(
        string baseUrl, string apiToken, string id, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Post,
            baseUrl + "/api/app/voicemails/" + Uri.EscapeDataString(id) + "/heard", apiToken, ct);

    /// <summary>Deletes a voicemail.</summary>
    public Task<FeedResult<object>> DeleteVoicemailAsync(
        string baseUrl, string apiToken, string id, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete,
            baseUrl + "/api/app/voicemails/" + Uri.EscapeDataString(id), apiToken, ct);

    /// <summary>Bulk-deletes several of the caller's voicemails in one round trip.</summary>
    public Task<FeedResult<PbxVoicemailDeleteResult>> DeleteVoicemailsAsync(
        string baseUrl, string apiToken, IReadOnlyList<string> ids, CancellationToken ct = default)
        => FetchJsonAsync(
            HttpMethod.Post,
            baseUrl + "/api/app/voicemails/delete",
            apiToken,
            body: JsonContent(new PbxVoicemailDeleteRequest(ids.ToList()), PbxApiJsonContext.Default.PbxVoicemailDeleteRequest),
            parse: PbxApiJsonContext.Default.PbxVoicemailDeleteResult,
            ct: ct);

    /// <summary>Sets a voicemail's saved state — <c>saved: true</c> marks it saved, <c>false</c> removes
    /// that. Maps onto POST/DELETE /api/app/voicemails/{id}/saved respectively.</summary>
    public Task<FeedResult<PbxVoicemailSavedResult>> SetVoicemailSavedAsync(
        string baseUrl, string apiToken, string id, bool saved, CancellationToken ct = default)
        => FetchJsonAsync(
            saved ? HttpMethod.Post : HttpMethod.Delete,
            baseUrl + "/api/app/voicemails/" + Uri.EscapeDataString(id) + "/saved",
            apiToken,
            body: null,
            parse: PbxApiJsonContext.Default.PbxVoicemailSavedResult,
            ct: ct);

    /// <summary>Pushes a presence state, an optional note and an optional note expiry in minutes to the
    /// PBX (POST /api/app/presence).</summary>
    public Task<FeedResult<PbxPresenceResult>> SetPresenceAsync(
        string baseUrl, string apiToken, string presence, string? note, CancellationToken ct = default,
        int? noteClearAfterMinutes = null)
        => FetchJsonAsync(
            HttpMethod.Post,
            baseUrl + "/api/app/presence",
            apiToken,
            body: JsonContent(new PbxPresenceRequest(presence, note, noteClearAfterMinutes), PbxApiJsonContext.Default.PbxPresenceRequest),
            parse: PbxApiJsonContext.Default.PbxPresenceResult,
            ct: ct);

    /// <summary>Revokes this device's push registration (DELETE /api/app/push).</summary>
    public Task<FeedResult<object>> UnregisterPushAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete, baseUrl + "/api/app/push", apiToken, ct);

    /// <summary>The signed-in user's own call recordings (GET /api/app/recordings).</summary>
    public Task<FeedResult<PbxRecordingsFeed>> GetRecordingsAsync(
        string baseUrl, string apiToken, int limit = 50, DateTimeOffset? before = null, CancellationToken ct = default)
    {
        // Has the same query shape as history. limit is passed through as-is.
        var url = $"{baseUrl}/api/app/recordings?limit={limit}";
        // Uses the same before rule as the history feed: UTC, round-trip "o" format, escaped, and
        // left out when null.
        if (before is { } b) url += "&before=" + Uri.EscapeDataString(b.UtcDateTime.ToString("o"));
        // Unlike history, this parses a PbxRecordingsFeed object rather than a bare list, so it
        // goes through FetchJsonAsync with an explicit GET.
        return FetchJsonAsync(HttpMethod.Get, url, apiToken, body: null, PbxApiJsonContext.Default.PbxRecordingsFeed, ct);
    }

    /// <summary>Fetches a recording's audio bytes (GET /api/app/recordings/{id}/audio). Reuses the same
    /// <see cref="PbxVoicemailAudio"/> carrier the voicemail player uses.</summary>
    public Task<FeedResult<PbxVoicemailAudio>> GetRecordingAudioAsync(
        string baseUrl, string apiToken, int id, CancellationToken ct = default)
        => FetchAudioAsync($"{baseUrl}/api/app/recordings/{id}/audio", apiToken, ct);

    /// <summary>Deletes one of the signed-in user's own recordings (DELETE /api/app/recordings/{id}).</summary>
    public Task<FeedResult<object>> DeleteRecordingAsync(
        string baseUrl, string apiToken, int id, CancellationToken ct = default)
        => SendNoContentAsync(HttpMethod.Delete, $"{baseUrl}/api/app/recordings/{id}", apiToken, ct);

    /// <summary>Starts/stops recording of the caller's own active call (start=true vs. false).</summary>
    public Task<FeedResult<PbxCallRecordResult>> SetCallRecordingAsync(
        string baseUrl, string apiToken, bool start, CancellationToken ct = default)
        => FetchJsonAsync(
            HttpMethod.Post,
            baseUrl + "/api/app/call/record",
            apiToken,
            body: JsonContent(new PbxCallRecordRequest(start), PbxApiJsonContext.Default.PbxCallRecordRequest),
            parse: PbxApiJsonContext.Default.PbxCallRecordResult,
            ct: ct);

    /// <summary>Merges the caller's calls into a conference (POST /api/app/calls/merge).</summary>
    public Task<FeedResult<PbxMergeResult>> MergeCallsAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => FetchJsonAsync(
            HttpMethod.Post,
            baseUrl + "/api/app/calls/merge",
            apiToken,
            body: null,
            parse: PbxApiJsonContext.Default.PbxMergeResult,
            ct: ct);

    /// <summary>The meetings available to this user (GET /api/app/meetings).</summary>
    public Task<FeedResult<List<PbxMeetingEntry>>> GetMeetingsAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/meetings", apiToken, PbxApiJsonContext.Default.ListPbxMeetingEntry, ct);

    /// <summary>Starts the caller's instant meeting (POST /api/app/meetings/meet-now).</summary>
    public Task<FeedResult<PbxMeetingEntry>> MeetNowAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => FetchJsonAsync(
            HttpMethod.Post,
            baseUrl + "/api/app/meetings/meet-now",
            apiToken,
            body: null,
            parse: PbxApiJsonContext.Default.PbxMeetingEntry,
            ct: ct);

    /// <summary>Click-to-dial (POST /api/app/cti/dial) for <paramref name="number"/>;
    /// <paramref name="callerId"/> is optional.</summary>
    public Task<FeedResult<PbxCtiDialResult>> CtiDialAsync(
        string baseUrl, string apiToken, string number, string? callerId = null, CancellationToken ct = default)
        => FetchJsonAsync(
            HttpMethod.Post,
            baseUrl + "/api/app/cti/dial",
            apiToken,
            body: JsonContent(new PbxCtiDialRequest(number, callerId), PbxApiJsonContext.Default.PbxCtiDialRequest),
            parse: PbxApiJsonContext.Default.PbxCtiDialResult,
            ct: ct);

    /// <summary>The sign-in handshake (GET /api/app/me).</summary>
    public Task<FeedResult<PbxMe>> GetMeAsync(string baseUrl, string apiToken, CancellationToken ct = default)
        => FetchJsonAsync(HttpMethod.Get, baseUrl + "/api/app/me", apiToken, body: null, PbxApiJsonContext.Default.PbxMe, ct);

    /// <summary>The signed-in user's contact-center queues (GET /api/app/queues).</summary>
    public Task<FeedResult<PbxQueueState>> GetQueueStateAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => FetchJsonAsync(HttpMethod.Get, baseUrl + "/api/app/queues", apiToken, body: null, PbxApiJsonContext.Default.PbxQueueState, ct);

    /// <summary>Logs the user into (<paramref name="loggedIn"/> = true) or out of (= false) their queues
    /// (POST /api/app/queues/status).</summary>
    public Task<FeedResult<PbxQueueState>> SetQueueLoggedInAsync(
        string baseUrl, string apiToken, bool loggedIn, CancellationToken ct = default)
        => FetchJsonAsync(
            HttpMethod.Post,
            baseUrl + "/api/app/queues/status",
            apiToken,
            body: JsonContent(new PbxQueueStatusRequest(loggedIn), PbxApiJsonContext.Default.PbxQueueStatusRequest),
            parse: PbxApiJsonContext.Default.PbxQueueState,
            ct: ct);

    /// <summary>Callers that abandoned a wait in one of the signed-in user's contact-center queues in the
    /// last 24 hours (GET /api/app/queues/abandoned?hours=24).</summary>
    public Task<FeedResult<List<PbxAbandonedCall>>> GetAbandonedCallsAsync(
        string baseUrl, string apiToken, CancellationToken ct = default)
        => GetJsonAsync(baseUrl + "/api/app/queues/abandoned?hours=24", apiToken, PbxApiJsonContext.Default.ListPbxAbandonedCall, ct);

    /// <summary>Fetches a voicemail's audio bytes (GET /api/app/voicemails/{id}/audio).</summary>
    public Task<FeedResult<PbxVoicemailAudio>> GetVoicemailAudioAsync(
        string baseUrl, string apiToken, string id, CancellationToken ct = default)
        => FetchAudioAsync(baseUrl + "/api/app/voicemails/" + Uri.EscapeDataString(id) + "/audio", apiToken, ct);

    /// <summary>
    /// Both voicemail audio (escaped string ids) and recording audio (integer ids, which need no
    /// escaping) come through here, so they share the PbxVoicemailAudio carrier. "audio/wav" is the
    /// default content type handed to FetchBytesAsync.
    /// </summary>
    private Task<FeedResult<PbxVoicemailAudio>> FetchAudioAsync(string url, string apiToken, CancellationToken ct)
        => FetchBytesAsync(url, apiToken, "audio/wav",
            (bytes, contentType) => new PbxVoicemailAudio(bytes, contentType), ct);
}

/// <summary>Raw audio bytes plus the content type the PBX reported (or defaulted to).</summary>
public sealed record PbxVoicemailAudio(byte[] Bytes, string ContentType);

/// <summary>A caller that abandoned a wait in a contact-center queue.</summary>
public sealed record PbxAbandonedCall
{
    /// <summary>
    /// If the JSON has no id, this stays Guid.Empty.
    /// </summary>
    public Guid Id { get; init; }
    /// <summary>
    /// Defaults to an empty string, so a missing number reads as "" rather than null. DisplayName
    /// and QueueName, by contrast, may be null.
    /// </summary>
    public string Number { get; init; } = "";
    public string? DisplayName { get; init; }
    /// <summary>
    /// Has the same empty-string default as Number. QueueName is the optional label for it.
    /// </summary>
    public string QueueNumber { get; init; } = "";
    public string? QueueName { get; init; }
    /// <summary>
    /// Is a DateTimeOffset, so the offset sent by the PBX is kept alongside the instant.
    /// </summary>
    public DateTimeOffset StartedUtc { get; init; }
    /// <summary>
    /// Is a whole number of seconds; for example, 90 means a minute and a half in the queue before
    /// the caller hung up.
    /// </summary>
    public int WaitSeconds { get; init; }
    /// <summary>
    /// Defaults to false when the field is absent.
    /// </summary>
    public bool CalledBack { get; init; }
}

/// <summary>One voicemail in the signed-in user's inbox.</summary>
public sealed record PbxVoicemailEntry
{
    public string Id { get; init; } = "";
    public string From { get; init; } = "";
    public string? FromName { get; init; }
    public DateTimeOffset? ReceivedUtc { get; init; }
    public int DurationSeconds { get; init; }
    public bool Heard { get; init; }
    public string? Transcript { get; init; }
    public bool Saved { get; init; }
}

/// <summary>The presence that landed after a presence write.</summary>
public sealed record PbxPresenceResult
{
    public string? Presence { get; init; }
}

/// <summary>The user's recordings, and whether recording is on and deleting is allowed.</summary>
public sealed record PbxRecordingsFeed
{
    public bool Enabled { get; init; }
    public bool CanDelete { get; init; }
    public List<PbxRecordingEntry> Items { get; init; } = [];
}

/// <summary>One call recording; Direction "out" is an outbound call.</summary>
public sealed record PbxRecordingEntry
{
    public int Id { get; init; }
    public string Direction { get; init; } = "";
    public string Number { get; init; } = "";
    public string? DisplayName { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public int DurationSeconds { get; init; }
    public long? SizeBytes { get; init; }
}

/// <summary>Whether the active call is being recorded after a record on/off request.</summary>
public sealed record PbxCallRecordResult
{
    public bool Recording { get; init; }
}

/// <summary>The PBX REST bodies.</summary>
public sealed class PbxApiJsonContext : ReflectionJsonContext
{
    public static PbxApiJsonContext Default { get; } = new();

    public JsonTypeInfo<List<PbxDirectoryEntry>> ListPbxDirectoryEntry => Info<List<PbxDirectoryEntry>>();
    public JsonTypeInfo<List<PbxContactEntry>> ListPbxContactEntry => Info<List<PbxContactEntry>>();
    public JsonTypeInfo<List<PbxHistoryEntry>> ListPbxHistoryEntry => Info<List<PbxHistoryEntry>>();
    public JsonTypeInfo<List<PbxBlfEntry>> ListPbxBlfEntry => Info<List<PbxBlfEntry>>();
    public JsonTypeInfo<List<PbxVoicemailEntry>> ListPbxVoicemailEntry => Info<List<PbxVoicemailEntry>>();
    public JsonTypeInfo<List<PbxMeetingEntry>> ListPbxMeetingEntry => Info<List<PbxMeetingEntry>>();
    public JsonTypeInfo<List<PbxAbandonedCall>> ListPbxAbandonedCall => Info<List<PbxAbandonedCall>>();
    public JsonTypeInfo<PbxVoicemailDeleteRequest> PbxVoicemailDeleteRequest => Info<PbxVoicemailDeleteRequest>();
    public JsonTypeInfo<PbxVoicemailDeleteResult> PbxVoicemailDeleteResult => Info<PbxVoicemailDeleteResult>();
    public JsonTypeInfo<PbxVoicemailSavedResult> PbxVoicemailSavedResult => Info<PbxVoicemailSavedResult>();
    public JsonTypeInfo<PbxPresenceRequest> PbxPresenceRequest => Info<PbxPresenceRequest>();
    public JsonTypeInfo<PbxPresenceResult> PbxPresenceResult => Info<PbxPresenceResult>();
    public JsonTypeInfo<PbxRecordingsFeed> PbxRecordingsFeed => Info<PbxRecordingsFeed>();
    public JsonTypeInfo<PbxCallRecordRequest> PbxCallRecordRequest => Info<PbxCallRecordRequest>();
    public JsonTypeInfo<PbxCallRecordResult> PbxCallRecordResult => Info<PbxCallRecordResult>();
    public JsonTypeInfo<PbxMergeResult> PbxMergeResult => Info<PbxMergeResult>();
    public JsonTypeInfo<PbxMeetingEntry> PbxMeetingEntry => Info<PbxMeetingEntry>();
    public JsonTypeInfo<PbxCtiDialRequest> PbxCtiDialRequest => Info<PbxCtiDialRequest>();
    public JsonTypeInfo<PbxCtiDialResult> PbxCtiDialResult => Info<PbxCtiDialResult>();
    public JsonTypeInfo<PbxMe> PbxMe => Info<PbxMe>();
    public JsonTypeInfo<PbxQueueState> PbxQueueState => Info<PbxQueueState>();
    public JsonTypeInfo<PbxQueueStatusRequest> PbxQueueStatusRequest => Info<PbxQueueStatusRequest>();
}
