using Welranex.Mobile.Models;

namespace Welranex.Mobile.Services;

/// <summary>
/// Read access to the PBX data the mobile client needs, plus the commands it
/// sends back to the PBX.
/// </summary>
public interface IPbxData
{
    /// <summary>
    /// Raised when a live feed pushes changed data. The shell listens and
    /// refreshes the open page.
    /// </summary>
    event Action? FeedRefreshed;

    /// <summary>
    /// Contacts for this extension. The list is read-only, so callers that need to sort or filter
    /// copy it first.
    /// </summary>
    Task<IReadOnlyList<ContactItem>> GetContactsAsync();

    /// <summary>
    /// The shared phonebook, which is separate from the extension's own contacts.
    /// </summary>
    Task<IReadOnlyList<PhonebookItem>> GetPhonebookAsync();

    /// <summary>
    /// The extension's call history. The shell re-reads it when FeedRefreshed fires.
    /// </summary>
    Task<IReadOnlyList<CallHistoryItem>> GetCallHistoryAsync();

    /// <summary>
    /// The voicemails for this extension. Mark-heard, save and delete calls take the id strings
    /// from these items.
    /// </summary>
    Task<IReadOnlyList<VoicemailItem>> GetVoicemailsAsync();

    /// <summary>
    /// Speed-dial keys for the extension. This data can change through the live feed, so a cached
    /// list can go stale after FeedRefreshed.
    /// </summary>
    Task<IReadOnlyList<BlfKeyItem>> GetBlfKeysAsync();

    /// <summary>Mark a voicemail as heard. Returns false if the update didn't go through.</summary>
    Task<bool> MarkVoicemailHeardAsync(string id);

    /// <summary>Delete a voicemail.</summary>
    Task<bool> DeleteVoicemailAsync(string id);

    /// <summary>Bulk delete — returns the ids the service actually removed.</summary>
    Task<IReadOnlyList<string>> DeleteVoicemailsAsync(IReadOnlyList<string> ids);

    /// <summary>Ask the hub to merge two active calls.</summary>
    Task<bool> MergeCallsAsync();

    /// <summary>One voicemail's audio for in-app playback.</summary>
    Task<PbxVoicemailAudio> GetVoicemailAudioAsync(string id);

    /// <summary>Save (saved:true) or un-save a voicemail. False if the PBX
    /// didn't confirm.</summary>
    Task<bool> SetVoicemailSavedAsync(string id, bool saved);

    /// <summary>Whether the live feeds are available.</summary>
    Task<bool> HasLiveFeedsAsync();

    /// <summary>Set this extension's presence on the PBX. The profile is what
    /// callers see; the note is the free-text line. Returns the profile
    /// presence actually landed on, so the page re-syncs to the truth.</summary>
    Task<string> SetPresenceAsync(string profile, string note, int? noteClearAfterMinutes = null);

    /// <summary>This extension's recordings.</summary>
    Task<RecordingsFeed> GetRecordingsAsync();

    /// <summary>One recording's audio for the in-app player.</summary>
    Task<PbxVoicemailAudio> GetRecordingAudioAsync(int id);

    /// <summary>
    /// Delete a recording. Returned distinctly so the page can tell
    /// "refused" from "tried and failed".
    /// </summary>
    Task<RecordingDeleteOutcome> DeleteRecordingAsync(int id);

    /// <summary>
    /// Start or stop recording the extension's current call. Null on a
    /// transport/PBX failure.
    /// </summary>
    Task<bool?> SetCallRecordingAsync(bool start);

    /// <summary>
    /// Scheduled meetings for this extension. MeetNowAsync returns one more MeetingItem of the same
    /// type, which carries the JoinUrl.
    /// </summary>
    Task<IReadOnlyList<MeetingItem>> GetMeetingsAsync();

    /// <summary>
    /// Start a "Meet now" — a video conference begins immediately and is
    /// shareable by the returned <see cref="MeetingItem.JoinUrl"/>. Null on failure.
    /// </summary>
    Task<MeetingItem> MeetNowAsync();

    /// <summary>
    /// Ask the hub to place an outbound call to a full dial string.
    /// <paramref name="callerId"/> requests a caller id (the hub
    /// allows/denies). False if CTI isn't available.
    /// </summary>
    Task<bool> CtiDialAsync(string number, string callerId = null);

    /// <summary>The caller's own assigned numbers and caller-id rights.</summary>
    Task<PbxMe> GetMyNumbersAsync();

    /// <summary>
    /// The extension's call-queue state.
    /// </summary>
    Task<PbxQueueState> GetQueueStateAsync();

    /// <summary>
    /// Log the extension into or out of its queue membership.
    /// </summary>
    Task<PbxQueueState> SetQueueLoggedInAsync(bool loggedIn);

    /// <summary>The abandoned-call history.</summary>
    Task<IReadOnlyList<PbxAbandonedCall>> GetAbandonedCallsAsync();
}
