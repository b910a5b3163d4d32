// Part of the stand-in phone system server (stubs/PbxServer): the PBX REST surface under /api/app/
// that PbxApiClient calls (directory, contacts, history, BLF, voicemail, presence, recordings,
// meetings, click-to-dial, caller ids, queues), all computed from PbxState.
using Welranex.Mobile.Services;

namespace PbxServer;

/// <summary>
/// Maps REST handlers onto the given route group, each answering from the shared PbxState; handlers
/// that return one user's data first resolve the caller with s.Me(c) and filter by that extension.
/// Many reads and changes of the shared lists happen under s.Sync. A voicemail or recording id that
/// doesn't belong to the caller gives a 404 ApiError.
/// </summary>
public static class PbxEndpoints
{
    public static void MapPbx(this RouteGroupBuilder api)
    {
        api.MapGet("/directory", (PbxState s) => s.Users.Select(u => new PbxDirectoryEntry
        {
            Extension = u.Extension, DisplayName = u.DisplayName, Email = u.Email, Presence = s.PresenceOf(u), Note = s.NoteOf(u),
        }).ToList());

        api.MapGet("/contacts", (PbxState s) => s.Phonebook.ToList());

        api.MapGet("/history", (HttpContext c, PbxState s, int? limit, DateTimeOffset? before) =>
        {
            var me = s.Me(c);
            lock (s.Sync)
                return s.CallRecords.Where(r => r.Extension == me.Extension && (before is null || r.Entry.StartedUtc < before))
                    .OrderByDescending(r => r.Entry.StartedUtc).Take(Math.Clamp(limit ?? 50, 0, 500)).Select(r => r.Entry).ToList();
        });

        api.MapGet("/blf", (HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            return s.Users.Where(u => u != me).Select((u, i) => new PbxBlfEntry
            {
                Position = i + 1, Label = u.DisplayName, Number = u.Extension, Kind = "extension", Presence = s.PresenceOf(u),
            }).ToList();
        });

        // ------------------------------------------------------------ voicemail
        api.MapGet("/voicemails", (HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            lock (s.Sync)
                return s.Voicemails.Where(v => v.Extension == me.Extension).OrderByDescending(v => v.ReceivedUtc).Select(v => v.ToEntry()).ToList();
        });
        api.MapPost("/voicemails/{id}/heard", (string id, HttpContext c, PbxState s) =>
        {
            lock (s.Sync) Voicemail(s, c, id).Heard = true;
            return Results.NoContent();
        });
        api.MapDelete("/voicemails/{id}", (string id, HttpContext c, PbxState s) =>
        {
            lock (s.Sync) s.Voicemails.Remove(Voicemail(s, c, id));
            return Results.NoContent();
        });
        api.MapPost("/voicemails/delete", (PbxVoicemailDeleteRequest req, HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            var ids = (req.Ids ?? []).ToHashSet();
            lock (s.Sync)
            {
                var gone = s.Voicemails.Where(v => v.Extension == me.Extension && ids.Contains(v.Id)).ToList();
                s.Voicemails.RemoveAll(gone.Contains);
                return new PbxVoicemailDeleteResult { Deleted = gone.Select(v => v.Id).ToList() };
            }
        });
        api.MapPost("/voicemails/{id}/saved", (string id, HttpContext c, PbxState s) => SetSaved(s, c, id, true));
        api.MapDelete("/voicemails/{id}/saved", (string id, HttpContext c, PbxState s) => SetSaved(s, c, id, false));
        api.MapGet("/voicemails/{id}/audio", (string id, HttpContext c, PbxState s) =>
        {
            lock (s.Sync) return Results.File(Voicemail(s, c, id).Audio, "audio/wav", id + ".wav");
        });

        // ------------------------------------------------------------ presence, push
        api.MapPost("/presence", (PbxPresenceRequest req, HttpContext c, PbxState s)
            => new PbxPresenceResult { Presence = s.SetPresence(s.Me(c), req.Presence, req.Note, req.NoteClearAfterMinutes) });
        api.MapPost("/push", (PbxPushRegisterRequest req, HttpContext c, PbxState s) =>
        {
            var device = s.FindDevice(c.User.FindFirst(DeviceAuthHandler.TokenClaim)?.Value) ?? throw new ApiError(401, "Unknown or revoked token.");
            if (string.IsNullOrWhiteSpace(req.RoutingId)) throw new ApiError(400, "routingId is required.");
            lock (s.Sync) device.Push = req;
            return new PbxPushArmResult { Armed = true, Result = "armed" };
        });
        api.MapDelete("/push", (HttpContext c, PbxState s) =>
        {
            if (s.FindDevice(c.User.FindFirst(DeviceAuthHandler.TokenClaim)?.Value) is { } device)
                lock (s.Sync) device.Push = null;
            return Results.NoContent();
        });

        // ------------------------------------------------------------ recordings and call control
        api.MapGet("/recordings", (HttpContext c, PbxState s, int? limit, DateTimeOffset? before) =>
        {
            var me = s.Me(c);
            lock (s.Sync)
                return new PbxRecordingsFeed
                {
                    Enabled = s.Seed.RecordingEnabled, CanDelete = true,
                    Items = s.Recordings.Where(r => r.Extension == me.Extension && (before is null || r.StartedUtc < before))
                        .OrderByDescending(r => r.StartedUtc).Take(Math.Clamp(limit ?? 50, 0, 500)).Select(r => r.ToEntry()).ToList(),
                };
        });
        api.MapGet("/recordings/{id:int}/audio", (int id, HttpContext c, PbxState s) =>
        {
            lock (s.Sync) return Results.File(Recording(s, c, id).Audio, "audio/wav", $"recording-{id}.wav");
        });
        api.MapDelete("/recordings/{id:int}", (int id, HttpContext c, PbxState s) =>
        {
            lock (s.Sync) s.Recordings.Remove(Recording(s, c, id));
            return Results.NoContent();
        });
        api.MapPost("/call/record", (PbxCallRecordRequest req, HttpContext c, PbxState s)
            => new PbxCallRecordResult { Recording = s.SetCallRecording(s.Me(c), req.Start) });
        api.MapPost("/calls/merge", async (HttpContext c, PbxState s)
            => new PbxMergeResult { Merged = await s.MergeCallsAsync(s.Me(c)) });
        api.MapPost("/cti/dial", async (PbxCtiDialRequest req, HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            if (string.IsNullOrWhiteSpace(req.Number)) throw new ApiError(400, "number is required.");
            if (req.CallerId is { Length: > 0 } cid && !CallerIds(s, me).Contains(cid)) throw new ApiError(400, "That caller id is not yours.");
            return new PbxCtiDialResult { Started = await s.StartCtiDialAsync(me, req.Number.Trim(), req.CallerId) };
        });

        // ------------------------------------------------------------ meetings, me, queues
        api.MapGet("/meetings", (HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            lock (s.Sync) return s.Meetings.Select(m => m.ToEntry(me, WebAddress(c))).ToList();
        });
        api.MapPost("/meetings/meet-now", (HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            return s.MeetNow(me).ToEntry(me, WebAddress(c));
        });
        api.MapGet("/me", (HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            return new PbxMe { CallerId = me.Extension, CallerIds = CallerIds(s, me) };
        });
        api.MapGet("/queues", (HttpContext c, PbxState s) => s.QueueStateOf(s.Me(c)));
        api.MapPost("/queues/status", (PbxQueueStatusRequest req, HttpContext c, PbxState s) =>
        {
            var me = s.Me(c);
            lock (s.Sync) me.QueueLoggedIn = req.LoggedIn;
            return s.QueueStateOf(me);
        });
        api.MapGet("/queues/abandoned", (HttpContext c, PbxState s, int? hours) =>
        {
            var numbers = s.QueuesOf(s.Me(c)).Select(q => q.Number).ToHashSet();
            var since = DateTimeOffset.UtcNow.AddHours(-Math.Clamp(hours ?? 24, 1, 24 * 31));
            lock (s.Sync)
                return s.AbandonedCalls.Where(a => numbers.Contains(a.QueueNumber) && a.StartedUtc >= since)
                    .OrderByDescending(a => a.StartedUtc).ToList();
        });
    }

    internal static List<string> CallerIds(PbxState s, PbxUser me) => [me.Extension, .. s.QueuesOf(me).Select(q => q.Number)];

    /// <summary>The caller's own voicemail (call under Sync).</summary>
    private static PbxVoicemail Voicemail(PbxState s, HttpContext c, string id)
    {
        var me = s.Me(c);
        return s.Voicemails.FirstOrDefault(v => v.Id == id && v.Extension == me.Extension) ?? throw new ApiError(404, "No such voicemail.");
    }

    /// <summary>The address the caller reached the system at.</summary>
    private static string WebAddress(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    /// <summary>The caller's own recording (call under Sync).</summary>
    private static PbxRecording Recording(PbxState s, HttpContext c, int id)
    {
        var me = s.Me(c);
        return s.Recordings.FirstOrDefault(r => r.Id == id && r.Extension == me.Extension) ?? throw new ApiError(404, "No such recording.");
    }

    private static PbxVoicemailSavedResult SetSaved(PbxState s, HttpContext c, string id, bool saved)
    {
        lock (s.Sync)
        {
            var vm = Voicemail(s, c, id);
            vm.Saved = saved;
            return new PbxVoicemailSavedResult { Id = vm.Id, Saved = vm.Saved };
        }
    }
}
