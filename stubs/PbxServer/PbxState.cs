// Part of the stand-in phone system server (stubs/PbxServer): the in-memory state that the REST
// endpoints, the chat hub and the tunnel/SIP side all work on, loaded from seed.json.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Welranex.Mobile.Services;

namespace PbxServer;

/// <summary>A failure with an HTTP status: REST answers it as {error}, the hub as a HubException.</summary>
public sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class PbxSeed
{
    public string SystemName { get; set; } = "Welranex";
    public string SipDomain { get; set; } = "welranex.local";
    public bool SmsEnabled { get; set; }
    public bool RecordingEnabled { get; set; } = true;
    public int MeetNowFirstRoom { get; set; } = 5370;
    /// <summary>How long a call rings before it goes to voicemail.</summary>
    public int RingTimeoutSeconds { get; set; } = 20;
    /// <summary>The longest voicemail kept; the voicemail leg hangs up then.</summary>
    public int VoicemailMaxSeconds { get; set; } = 60;
    public List<PbxUser> Users { get; set; } = [];
    public List<PbxContactEntry> Phonebook { get; set; } = [];
    public List<PbxQueue> Queues { get; set; } = [];
    public List<PbxMeeting> Meetings { get; set; } = [];
    public List<SeedProvider> SsoProviders { get; set; } = [];
    public List<SeedChannel> Channels { get; set; } = [];

    public static PbxSeed Load(string path)
        => JsonSerializer.Deserialize<PbxSeed>(File.ReadAllText(path),
               new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
           ?? throw new InvalidDataException($"Empty seed file {path}.");
}

public sealed record SeedProvider(string Id, string Label, string? Color, string? IconSvg);

/// <summary>A chat channel; no member list means everyone is in it.</summary>
public sealed record SeedChannel(string Name, List<string>? Members);

public sealed class PbxUser
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>When set, sign-in also needs this security code.</summary>
    public string? TwoFactorCode { get; set; }
    public string Extension { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string SipPassword { get; set; } = "";
    public string Email { get; set; } = "";
    /// <summary>The user's SMS number (DID), used when SMS is on.</summary>
    public string? SmsNumber { get; set; }
    /// <summary>The presence profile last set ("Available", "Away", "Out of office", "Custom 1", ...).</summary>
    public string Presence { get; set; } = "Available";
    public string Note { get; set; } = "";
    public DateTimeOffset? NoteExpiresUtc { get; set; }
    public bool QueueLoggedIn { get; set; } = true;
    /// <summary>Whether the user asked to record their current call.</summary>
    public bool Recording { get; set; }
}

public sealed class PbxDevice
{
    public required string Token { get; init; }
    public required PbxUser User { get; init; }
    public string? Label { get; init; }
    public string? Platform { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    /// <summary>The client certificate issued to this device (public part only).</summary>
    public required X509Certificate2 Certificate { get; init; }
    public bool Revoked { get; set; }
    public PbxPushRegisterRequest? Push { get; set; }
}

public sealed class PbxQueue
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Members { get; set; } = [];
}

public sealed class PbxMeeting
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "audioConference";
    public DateTime? ScheduledAtUtc { get; set; }
    /// <summary>Seed only: schedules the meeting this many minutes after startup.</summary>
    public int? StartsInMinutes { get; set; }
    public int DurationMinutes { get; set; }
    public string DialInCode { get; set; } = "";
    public string JoinUrl { get; set; } = "";
    public string? OwnerExtension { get; set; }

    /// <summary>The entry for <paramref name="me"/>; without a join link of its own, the meeting's page on the system's web address.</summary>
    public PbxMeetingEntry ToEntry(PbxUser me, string baseUrl) => new()
    {
        Id = Id, Title = Title, Kind = Kind, ScheduledAtUtc = ScheduledAtUtc, DurationMinutes = DurationMinutes,
        DialInCode = DialInCode, JoinUrl = JoinUrl is { Length: > 0 } url ? url : $"{baseUrl}/meet/{DialInCode}",
        DialTarget = DialInCode, Mine = OwnerExtension == me.Extension,
    };
}

/// <summary>One call in one extension's history.</summary>
public sealed record PbxCallRecord(string Extension, PbxHistoryEntry Entry);

public sealed class PbxVoicemail
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public required string Extension { get; init; }
    public string From { get; init; } = "";
    public string? FromName { get; init; }
    public DateTimeOffset ReceivedUtc { get; init; } = DateTimeOffset.UtcNow;
    public int DurationSeconds { get; init; }
    public string? Transcript { get; init; }
    public bool Heard { get; set; }
    public bool Saved { get; set; }
    /// <summary>WAV file bytes.</summary>
    public byte[] Audio { get; init; } = [];

    public PbxVoicemailEntry ToEntry() => new()
    {
        Id = Id, From = From, FromName = FromName, ReceivedUtc = ReceivedUtc, DurationSeconds = DurationSeconds,
        Heard = Heard, Transcript = Transcript, Saved = Saved,
    };
}

public sealed class PbxRecording
{
    public int Id { get; init; }
    public required string Extension { get; init; }
    /// <summary>"in" or "out".</summary>
    public string Direction { get; init; } = "in";
    public string Number { get; init; } = "";
    public string? DisplayName { get; init; }
    public DateTimeOffset StartedUtc { get; init; }
    public int DurationSeconds { get; init; }
    /// <summary>WAV file bytes.</summary>
    public byte[] Audio { get; init; } = [];

    public PbxRecordingEntry ToEntry() => new()
    {
        Id = Id, Direction = Direction, Number = Number, DisplayName = DisplayName, StartedUtc = StartedUtc,
        DurationSeconds = DurationSeconds, SizeBytes = Audio.LongLength,
    };
}

public enum SignInCheck { Ok, BadCredentials, CodeRequired, BadCode }

/// <summary>
/// Everything the server knows. Lists and dictionaries are shared: lock <see cref="Sync"/> around any
/// access. Hub events go out after the lock is released.
/// </summary>
public sealed partial class PbxState
{
    private int _nextMeetingId, _nextRecordingId, _nextRoom;
    private readonly Dictionary<string, (PbxUser User, DateTimeOffset Expires)> _pairingCodes = [];

    public PbxState(PbxSeed seed, PbxCertificates certificates, int tunnelPort)
    {
        if (seed.Users.GroupBy(u => u.Extension).Any(g => g.Count() > 1) ||
            seed.Users.GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new InvalidDataException("Seed users need unique usernames and extensions.");
        Seed = seed;
        Certificates = certificates;
        TunnelPort = tunnelPort;
        _nextRoom = seed.MeetNowFirstRoom;
        foreach (var m in seed.Meetings)
        {
            m.Id = ++_nextMeetingId;
            if (m.StartsInMinutes is int minutes) m.ScheduledAtUtc = DateTime.UtcNow.AddMinutes(minutes);
            Meetings.Add(m);
        }
        foreach (var c in seed.Channels)
        {
            var conv = new ChatConversation { Id = ++_nextConversationId, Type = "Channel", Name = c.Name };
            foreach (var ext in c.Members ?? Users.Select(u => u.Extension)) conv.JoinedAt[ext] = DateTime.UtcNow;
            Conversations.Add(conv);
        }
    }

    public Lock Sync { get; } = new();
    public PbxSeed Seed { get; }
    public PbxCertificates Certificates { get; }
    public int TunnelPort { get; }

    /// <summary>Set by <see cref="PbxServerApp"/> once the host is built.</summary>
    public IHubContext<ChatHub>? Hub { get; internal set; }

    public IReadOnlyList<PbxUser> Users => Seed.Users;
    public IReadOnlyList<PbxContactEntry> Phonebook => Seed.Phonebook;
    public IReadOnlyList<PbxQueue> Queues => Seed.Queues;
    /// <summary>Paired devices by API token.</summary>
    public Dictionary<string, PbxDevice> Devices { get; } = [];
    public List<PbxMeeting> Meetings { get; } = [];
    public List<PbxCallRecord> CallRecords { get; } = [];
    public List<PbxVoicemail> Voicemails { get; } = [];
    public List<PbxRecording> Recordings { get; } = [];
    public List<PbxAbandonedCall> AbandonedCalls { get; } = [];
    /// <summary>Live call state per extension (at rest = absent).</summary>
    public Dictionary<string, PresenceCallEntry> LiveCalls { get; } = [];

    // ---------------------------------------------------------------- users, devices, sign-in

    public PbxUser? FindUser(string username)
        => Users.FirstOrDefault(u => string.Equals(u.Username, username.Trim(), StringComparison.OrdinalIgnoreCase));

    public PbxUser? FindExtension(string extension) => Users.FirstOrDefault(u => u.Extension == extension);

    /// <summary>The device holding <paramref name="token"/>, or null when unknown or revoked.</summary>
    public PbxDevice? FindDevice(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        lock (Sync) return Devices.TryGetValue(token, out var d) && !d.Revoked ? d : null;
    }

    /// <summary>The signed-in user of a request or hub call (authenticated by <see cref="DeviceAuthHandler"/>).</summary>
    public PbxUser Me(ClaimsPrincipal principal)
        => FindDevice(principal.FindFirstValue(DeviceAuthHandler.TokenClaim))?.User
           ?? throw new ApiError(401, "Unknown or revoked token.");

    public PbxUser Me(HttpContext context) => Me(context.User);

    public bool RevokeToken(string token)
    {
        lock (Sync)
        {
            if (!Devices.TryGetValue(token, out var d) || d.Revoked) return false;
            d.Revoked = true;
            return true;
        }
    }

    public (SignInCheck Result, PbxUser? User) CheckSignIn(string username, string password, string? code)
    {
        var user = FindUser(username ?? "");
        if (user is null || !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(user.Password), System.Text.Encoding.UTF8.GetBytes(password ?? "")))
            return (SignInCheck.BadCredentials, null);
        if (string.IsNullOrEmpty(user.TwoFactorCode)) return (SignInCheck.Ok, user);
        if (string.IsNullOrWhiteSpace(code)) return (SignInCheck.CodeRequired, user);
        return code.Trim() == user.TwoFactorCode ? (SignInCheck.Ok, user) : (SignInCheck.BadCode, null);
    }

    /// <summary>Pairs a new device for <paramref name="user"/>: a fresh API token and client certificate.</summary>
    public DevConfig EnrollDevice(PbxUser user, string? label = null, string? platform = null)
    {
        var (cert, certPem, keyPem) = Certificates.IssueClient(user.Extension);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        lock (Sync)
            Devices[token] = new PbxDevice
            {
                Token = token, User = user, Certificate = cert, CreatedUtc = DateTimeOffset.UtcNow,
                Label = string.IsNullOrWhiteSpace(label) ? null : label, Platform = string.IsNullOrWhiteSpace(platform) ? null : platform,
            };
        return new DevConfig
        {
            Host = "127.0.0.1", Port = TunnelPort, Domain = Seed.SipDomain, Extension = user.Extension,
            SipPassword = user.SipPassword, Tenant = "1", DisplayName = user.DisplayName, ApiToken = token,
            CaCertPem = Certificates.CaPem, CertPem = certPem, KeyPem = keyPem,
        };
    }

    /// <summary>A one-time 8-digit pairing code for <paramref name="user"/>, valid for 10 minutes.</summary>
    public string CreatePairingCode(PbxUser user)
    {
        lock (Sync)
        {
            string code;
            do code = RandomNumberGenerator.GetInt32(0, 100_000_000).ToString("D8");
            while (_pairingCodes.ContainsKey(code));
            _pairingCodes[code] = (user, DateTimeOffset.UtcNow.AddMinutes(10));
            return code;
        }
    }

    /// <summary>Consumes a pairing code; null when unknown, used or expired.</summary>
    public PbxUser? RedeemPairingCode(string code)
    {
        lock (Sync)
        {
            if (!_pairingCodes.Remove(code.Trim(), out var entry)) return null;
            return entry.Expires > DateTimeOffset.UtcNow ? entry.User : null;
        }
    }

    // ---------------------------------------------------------------- presence, queues, meetings

    /// <summary>The presence word the app reads: oncall while on a live call, offline with no paired
    /// device, else the profile mapped to available / away / dnd.</summary>
    public string PresenceOf(PbxUser user)
    {
        lock (Sync)
        {
            if (LiveCalls.TryGetValue(user.Extension, out var call) && call.State is "oncall" or "held") return "oncall";
            if (!Devices.Values.Any(d => d.User == user && !d.Revoked)) return "offline";
            return user.Presence.Trim().ToLowerInvariant() switch
            {
                "available" => "available",
                "out of office" or "dnd" or "do not disturb" => "dnd",
                "offline" => "offline",
                _ => "away",
            };
        }
    }

    public string NoteOf(PbxUser user)
    {
        lock (Sync)
        {
            if (user.NoteExpiresUtc is { } at && at <= DateTimeOffset.UtcNow) (user.Note, user.NoteExpiresUtc) = ("", null);
            return user.Note;
        }
    }

    public string SetPresence(PbxUser user, string? presence, string? note, int? clearAfterMinutes)
    {
        lock (Sync)
        {
            if (!string.IsNullOrWhiteSpace(presence)) user.Presence = presence.Trim();
            user.Note = note?.Trim() ?? "";
            user.NoteExpiresUtc = user.Note.Length > 0 && clearAfterMinutes is > 0
                ? DateTimeOffset.UtcNow.AddMinutes(clearAfterMinutes.Value) : null;
            return user.Presence;
        }
    }

    public List<PbxQueue> QueuesOf(PbxUser user) => Queues.Where(q => q.Members.Contains(user.Extension)).ToList();

    public PbxQueueState QueueStateOf(PbxUser user)
    {
        var queues = QueuesOf(user);
        lock (Sync)
            return new PbxQueueState
            {
                LoggedIn = queues.Count > 0 && user.QueueLoggedIn,
                Queues = queues.Select(q => new PbxQueueEntry { Number = q.Number, Name = q.Name }).ToList(),
            };
    }

    public PbxMeeting MeetNow(PbxUser user)
    {
        lock (Sync)
        {
            var room = _nextRoom++;
            while (Meetings.Any(m => m.DialInCode == room.ToString())) room = _nextRoom++;
            var meeting = new PbxMeeting
            {
                Id = ++_nextMeetingId, Title = $"{user.DisplayName}'s meeting", Kind = "instantConference",
                ScheduledAtUtc = DateTime.UtcNow, DurationMinutes = 60, DialInCode = room.ToString(), OwnerExtension = user.Extension,
            };
            Meetings.Add(meeting);
            return meeting;
        }
    }

    // ---------------------------------------------------------------- for the tunnel / SIP side

    public PbxCallRecord AddCallRecord(string extension, string direction, string number, string? displayName,
        DateTimeOffset startedUtc, int durationSeconds, int ringSeconds = 0, string? route = null)
    {
        var record = new PbxCallRecord(extension, new PbxHistoryEntry
        {
            Id = Guid.NewGuid(), Direction = direction, Number = number, DisplayName = displayName, Route = route,
            StartedUtc = startedUtc, DurationSeconds = durationSeconds, RingSeconds = ringSeconds,
        });
        lock (Sync) CallRecords.Add(record);
        return record;
    }

    public PbxVoicemail AddVoicemail(string extension, string from, string? fromName, byte[] wav, int durationSeconds,
        string? transcript = null)
    {
        var vm = new PbxVoicemail { Extension = extension, From = from, FromName = fromName, Audio = wav, DurationSeconds = durationSeconds, Transcript = transcript };
        lock (Sync) Voicemails.Add(vm);
        return vm;
    }

    public PbxRecording AddRecording(string extension, string direction, string number, string? displayName,
        DateTimeOffset startedUtc, int durationSeconds, byte[] wav)
    {
        lock (Sync)
        {
            var rec = new PbxRecording
            {
                Id = ++_nextRecordingId, Extension = extension, Direction = direction, Number = number,
                DisplayName = displayName, StartedUtc = startedUtc, DurationSeconds = durationSeconds, Audio = wav,
            };
            Recordings.Add(rec);
            return rec;
        }
    }

    public PbxAbandonedCall AddAbandonedCall(string number, string? displayName, string queueNumber, DateTimeOffset startedUtc, int waitSeconds)
    {
        var call = new PbxAbandonedCall
        {
            Id = Guid.NewGuid(), Number = number, DisplayName = displayName, QueueNumber = queueNumber,
            QueueName = Queues.FirstOrDefault(q => q.Number == queueNumber)?.Name, StartedUtc = startedUtc, WaitSeconds = waitSeconds,
        };
        lock (Sync) AbandonedCalls.Add(call);
        return call;
    }

    /// <summary>Stores an extension's live call state ("ringing", "oncall", "held"; "idle" or "" = at rest)
    /// and broadcasts CallStateChanged.</summary>
    public Task SetCallStateAsync(string extension, string state, string? partyNumber = null, string? partyName = null)
    {
        var live = (state ?? "").Trim().ToLowerInvariant();
        lock (Sync)
        {
            if (live is "" or "idle")
            {
                LiveCalls.Remove(extension);
                if (FindExtension(extension) is { } u) u.Recording = false;
            }
            else LiveCalls[extension] = new PresenceCallEntry { Extension = extension, State = live, PartyNumber = partyNumber, PartyName = partyName };
        }
        return RaiseCallStateChangedAsync(new CallStateEvent
        {
            TenantId = 1, Extension = extension, State = live.Length == 0 ? "idle" : live, PartyNumber = partyNumber, PartyName = partyName,
        });
    }

    /// <summary>Sends CallStateChanged to every hub connection.</summary>
    public Task RaiseCallStateChangedAsync(CallStateEvent e)
        => Hub?.Clients.All.SendAsync("CallStateChanged", e) ?? Task.CompletedTask;

    /// <summary>Set by the SIP side: places a click-to-dial call (user's phone first, then the number).</summary>
    public Func<PbxUser, string, string?, Task<bool>>? CtiDialer { get; set; }

    /// <summary>Set by the SIP side: merges the user's two calls into a conference.</summary>
    public Func<PbxUser, Task<bool>>? CallMerger { get; set; }

    /// <summary>Click-to-dial; false (not started) until the SIP side sets <see cref="CtiDialer"/>.</summary>
    public Task<bool> StartCtiDialAsync(PbxUser user, string number, string? callerId)
        => CtiDialer?.Invoke(user, number, callerId) ?? Task.FromResult(false);

    /// <summary>Merge; false until the SIP side sets <see cref="CallMerger"/> (it knows whether the user has two calls).</summary>
    public Task<bool> MergeCallsAsync(PbxUser user)
        => CallMerger?.Invoke(user) ?? Task.FromResult(false);

    /// <summary>Recording turns on only while the user has a live (answered or held) call.</summary>
    public bool SetCallRecording(PbxUser user, bool start)
    {
        lock (Sync)
        {
            var onCall = LiveCalls.TryGetValue(user.Extension, out var c) && c.State is "oncall" or "held";
            user.Recording = start && onCall;
            return user.Recording;
        }
    }
}
