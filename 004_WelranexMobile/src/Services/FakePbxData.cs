/*
 * Serves a fixed set of demo PBX data from memory, in the shape of the IPbxData contract. The
 * constructor builds contacts, call history, voicemails and BLF keys, and a static phonebook is
 * shared by every instance. All calls return already-completed tasks, so nothing here waits on
 * I/O. Voicemails are the only rows any method changes: marking heard, saving and deleting replace
 * or remove entries in one list that later reads reflect. Every other live-only feature answers
 * with null, false, an empty feed or Failed.
 */
using Welranex.Mobile.Models;

namespace Welranex.Mobile.Services;

/// <summary>
/// Demo data repository for <see cref="TunnelStatus.Demo"/> and fallback when live FreePBX
/// credentials are not yet stored. Contacts and call history mirror typical PBX data shapes.
/// </summary>
public sealed class FakePbxData : IPbxData
{
    // Demo rows never change, so there is nothing to announce.
    public event Action? FeedRefreshed
    {
        // Both accessors drop the handler, so subscribing stores nothing, no handler is ever
        // invoked, and unsubscribing has nothing to undo.
        add { }
        remove { }
    }

    /// <summary>
    /// Built once in the constructor and never reassigned; each read hands back this same list
    /// instance.
    /// </summary>
    private readonly IReadOnlyList<ContactItem> _contacts;
    private readonly IReadOnlyList<CallHistoryItem> _history;
    /// <summary>
    /// Static, so all instances share one list. Two entries share the number 8005550111
    /// (After-hours Answering and Telnyx Support), so a lookup by number can match more than one
    /// row.
    /// </summary>
    private static readonly IReadOnlyList<PhonebookItem> _phonebook =
    [
        new(PhonebookScope.Personal, "Alan Pruitt", "5135550164"),
        new(PhonebookScope.Personal, "Jen Kowalski", "8595550122"),
        new(PhonebookScope.Group, "After-hours Answering", "8005550111", "TeleAnswer"),
        new(PhonebookScope.Group, "Building Security", "5135550190", "Hamilton Property"),
        new(PhonebookScope.Company, "Hamilton Supply Co", "5135550171", "Hamilton Supply Co"),
        new(PhonebookScope.Company, "Riverside Dental", "5135550142", "Riverside Dental"),
        new(PhonebookScope.Company, "Telnyx Support", "8005550111", "Telnyx"),
        new(PhonebookScope.Crm, "Carol Jenkins", "9375550116", "Jenkins Accounting"),
        new(PhonebookScope.Crm, "Mike Alvarez", "5135550187", "Alvarez HVAC")
    ];
    /// <summary>
    /// Voicemail rows are replaced in place by the mark-heard and saved setters and removed by the
    /// delete methods; reads copy it rather than exposing it.
    /// </summary>
    private readonly List<VoicemailItem> _voicemails;
    private readonly IReadOnlyList<BlfKeyItem> _blfKeys;

    public FakePbxData()
    {
        // Extensions are not contiguous (109, 111 and others are skipped), and each presence value
        // appears more than once.
        _contacts =
        [
            new ContactItem("101", "Sarah", "Mitchell", Presence.Available),
            new ContactItem("102", "James", "Okafor", Presence.Talking),
            new ContactItem("103", "Maria", "Delgado", Presence.Available),
            new ContactItem("104", "David", "Chen", Presence.Away),
            new ContactItem("105", "Rachel", "Novak", Presence.DND),
            new ContactItem("106", "Tom", "Baxter", Presence.Available),
            new ContactItem("107", "Priya", "Raman", Presence.Offline),
            new ContactItem("108", "Kevin", "O'Leary", Presence.Available),
            new ContactItem("110", "Angela", "Fontaine", Presence.Away),
            new ContactItem("112", "Marcus", "Webb", Presence.Talking),
            new ContactItem("115", "Dana", "Kowalski", Presence.Offline),
            new ContactItem("120", "Luis", "Herrera", Presence.Available),
            new ContactItem("121", "Beth", "Sandoval", Presence.DND),
            new ContactItem("125", "Gary", "Thompson", Presence.Offline),
            new ContactItem("130", "Nina", "Petrov", Presence.Available)
        ];

        // Captured once so every timestamp is offset from the same instant; the first history row
        // is exactly 4 minutes before construction. The times are fixed from then on, so the rows
        // grow older as the app keeps running.
        var now = DateTimeOffset.Now;
        // Ordered newest first. Missed calls carry a duration of 0 with the flag true; the last
        // argument names the ring group or line the call came in on, and is null for direct calls.
        _history =
        [
            new CallHistoryItem(CallDirection.Inbound,  "5135550142", "Riverside Dental", now.AddMinutes(-4),  312, false, "Main Line 800"),
            new CallHistoryItem(CallDirection.Outbound, "102",        "James Okafor",      now.AddMinutes(-22),  87, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "8595550198", "Unknown",           now.AddMinutes(-51),   0, true,  "Main Line 800"),
            new CallHistoryItem(CallDirection.Inbound,  "101",        "Sarah Mitchell",    now.AddHours(-2),    145, false, null),
            new CallHistoryItem(CallDirection.Outbound, "5135550171", "Hamilton Supply Co", now.AddHours(-3),    441, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "9375550116", "Carol Jenkins",     now.AddHours(-5),      0, true,  "Ring All 802"),
            new CallHistoryItem(CallDirection.Outbound, "104",        "David Chen",        now.AddHours(-6),     33, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "104",        "David Chen",        now.AddHours(-7),    260, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "5135550142", "Riverside Dental",  now.AddHours(-25),   190, false, "Support 801"),
            new CallHistoryItem(CallDirection.Outbound, "8005550111", "Telnyx Support",    now.AddHours(-26),  1240, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "5135550187", "Mike Alvarez",      now.AddHours(-27),     0, true,  "Ring All 802"),
            new CallHistoryItem(CallDirection.Inbound,  "106",        "Tom Baxter",        now.AddHours(-29),    58, false, null),
            new CallHistoryItem(CallDirection.Outbound, "110",        "Angela Fontaine",   now.AddDays(-2),     412, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "6065550133", "Unknown",           now.AddDays(-2).AddHours(-3), 0, true, "Main Line 800"),
            new CallHistoryItem(CallDirection.Outbound, "9375550116", "Carol Jenkins",     now.AddDays(-3),      95, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "112",        "Marcus Webb",       now.AddDays(-3).AddHours(-2), 340, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "5135550171", "Hamilton Supply Co", now.AddDays(-4),      77, false, "Support 801"),
            new CallHistoryItem(CallDirection.Outbound, "101",        "Sarah Mitchell",    now.AddDays(-4).AddHours(-5), 122, false, null),
            new CallHistoryItem(CallDirection.Inbound,  "8595550198", "Unknown",           now.AddDays(-5),      0, true,  "Main Line 800"),
            new CallHistoryItem(CallDirection.Outbound, "5135550187", "Mike Alvarez",      now.AddDays(-6),     510, false, null)
        ];

        // A List, so rows can be replaced and removed.
        _voicemails =
        [
            new("fake-vm-1", "9375550116", "Carol Jenkins", now.AddMinutes(-48), 34, false, "Hi, it's Carol from accounts. Just checking on the invoice from last week, give me a call back when…", false),
            new("fake-vm-2", "5135550187", "Mike Alvarez", now.AddHours(-5), 71, false, "Hey, Mike here. The install at the Winton Road site is done but there's a question about the second line…", false),
            new("fake-vm-3", "5135550142", "Riverside Dental", now.AddHours(-26), 19, true, "This is Riverside Dental confirming the appointment tomorrow at nine thirty.", false),
            new("fake-vm-4", "6065550133", "Unknown", now.AddDays(-2), 52, true, null, false),
            new("fake-vm-5", "5135550171", "Hamilton Supply Co", now.AddDays(-4), 12, true, "Your order is ready for pickup at the front counter.", false)
        ];

        // Parking keys use the slot name as both label and target, where the other kinds target an
        // extension, ring group or dialed number.
        _blfKeys =
        [
            new BlfKeyItem("Sarah Mitchell", "101",        BlfKeyKind.Extension,  Presence.Available),
            new BlfKeyItem("James Okafor",   "102",        BlfKeyKind.Extension,  Presence.Talking),
            new BlfKeyItem("David Chen",     "104",        BlfKeyKind.Extension,  Presence.Away),
            new BlfKeyItem("Rachel Novak",   "105",        BlfKeyKind.Extension,  Presence.DND),
            new BlfKeyItem("Main Line",      "800",        BlfKeyKind.RingGroup,  Presence.Available),
            new BlfKeyItem("Support",        "801",        BlfKeyKind.RingGroup,  Presence.Available),
            new BlfKeyItem("Dispatch",       "5135550171", BlfKeyKind.SpeedDial,  Presence.Offline),
            new BlfKeyItem("Answering Svc",  "8005550111", BlfKeyKind.SpeedDial,  Presence.Offline),
            new BlfKeyItem("SP0",            "SP0",        BlfKeyKind.Parking,    Presence.Offline),
            new BlfKeyItem("SP1",            "SP1",        BlfKeyKind.Parking,    Presence.Offline)
        ];
    }

    public Task<IReadOnlyList<ContactItem>> GetContactsAsync() =>
        Task.FromResult(_contacts);

    public Task<IReadOnlyList<PhonebookItem>> GetPhonebookAsync() =>
        Task.FromResult(_phonebook);

    public Task<IReadOnlyList<CallHistoryItem>> GetCallHistoryAsync() =>
        Task.FromResult(_history);

    /// <summary>
    /// Returns a fresh copy, so a list the caller already holds does not change when a later call
    /// marks, saves or deletes a voicemail.
    /// </summary>
    public Task<IReadOnlyList<VoicemailItem>> GetVoicemailsAsync() =>
        Task.FromResult((IReadOnlyList<VoicemailItem>)_voicemails.ToList());

    public Task<IReadOnlyList<BlfKeyItem>> GetBlfKeysAsync() =>
        Task.FromResult(_blfKeys);

    /// <summary>
    /// Record rows are swapped for a copy with Heard set, at the same index, so list order is kept.
    /// With an unknown id, FindIndex gives -1, nothing changes and the result is false.
    /// </summary>
    public Task<bool> MarkVoicemailHeardAsync(string id)
    {
        var index = _voicemails.FindIndex(v => v.Id == id);
        if (index >= 0) _voicemails[index] = _voicemails[index] with { Heard = true };
        return Task.FromResult(index >= 0);
    }

    /// <summary>
    /// Removes every row with that id; true when at least one was removed.
    /// </summary>
    public Task<bool> DeleteVoicemailAsync(string id) =>
        Task.FromResult(_voicemails.RemoveAll(v => v.Id == id) > 0);
    /// <summary>
    /// Demo calls cannot be merged, so this always reports failure.
    /// </summary>
    public Task<bool> MergeCallsAsync() => Task.FromResult(false);

    /// <summary>
    /// Returns only the ids that removed a row. ToList runs the removals at once, in input order,
    /// so a repeated id removes nothing the second time. For example, ["fake-vm-1","x","fake-vm-1"]
    /// yields ["fake-vm-1"].
    /// </summary>
    public Task<IReadOnlyList<string>> DeleteVoicemailsAsync(IReadOnlyList<string> ids) =>
        Task.FromResult((IReadOnlyList<string>)ids.Where(id => _voicemails.RemoveAll(v => v.Id == id) > 0).ToList());

    public Task<PbxVoicemailAudio?> GetVoicemailAudioAsync(string id) =>
        // Demo messages carry no recordings.
        Task.FromResult<PbxVoicemailAudio?>(null);

    /// <summary>
    /// Same lookup and in-place replace as MarkVoicemailHeardAsync; passing false clears the flag
    /// again, and an unknown id returns false with no change.
    /// </summary>
    public Task<bool> SetVoicemailSavedAsync(string id, bool saved)
    {
        var index = _voicemails.FindIndex(v => v.Id == id);
        if (index >= 0) _voicemails[index] = _voicemails[index] with { Saved = saved };
        return Task.FromResult(index >= 0);
    }

    /// <summary>The demo store stages demo rows itself — being a store is the signal.</summary>
    public Task<bool> HasLiveFeedsAsync() => Task.FromResult(false);

    /// <summary>
    /// The note and clear-after arguments are ignored; the result is always null.
    /// </summary>
    public Task<string?> SetPresenceAsync(string profile, string? note, int? noteClearAfterMinutes = null) =>
        Task.FromResult<string?>(null);

    /// <summary>
    /// Reports the feature as enabled with no items and no delete right, so callers get an empty
    /// recordings list rather than a disabled feature.
    /// </summary>
    public Task<RecordingsFeed> GetRecordingsAsync() =>
        Task.FromResult(new RecordingsFeed(Enabled: true, CanDelete: false, Items: Array.Empty<RecordingItem>()));

    /// <summary>
    /// These remaining live-only operations return null, false or Failed without touching any
    /// state, so callers take their unavailable or failure paths.
    /// </summary>
    public Task<PbxVoicemailAudio?> GetRecordingAudioAsync(int id) => Task.FromResult<PbxVoicemailAudio?>(null);
    public Task<RecordingDeleteOutcome> DeleteRecordingAsync(int id) => Task.FromResult(RecordingDeleteOutcome.Failed);
    public Task<bool?> SetCallRecordingAsync(bool start) => Task.FromResult<bool?>(null);
    public Task<IReadOnlyList<MeetingItem>?> GetMeetingsAsync() => Task.FromResult<IReadOnlyList<MeetingItem>?>(null);
    public Task<MeetingItem?> MeetNowAsync() => Task.FromResult<MeetingItem?>(null);
    public Task<bool> CtiDialAsync(string number, string? callerId = null) => Task.FromResult(false);
    public Task<PbxMe?> GetMyNumbersAsync() => Task.FromResult<PbxMe?>(null);
    public Task<PbxQueueState?> GetQueueStateAsync() => Task.FromResult<PbxQueueState?>(null);
    public Task<PbxQueueState?> SetQueueLoggedInAsync(bool loggedIn) => Task.FromResult<PbxQueueState?>(null);
    public Task<IReadOnlyList<PbxAbandonedCall>?> GetAbandonedCallsAsync() => Task.FromResult<IReadOnlyList<PbxAbandonedCall>?>(null);
}
