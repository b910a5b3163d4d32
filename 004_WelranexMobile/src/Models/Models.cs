/*
 * Immutable records hold meeting, call recording and voicemail data; the recordings feed bundles
 * its items with flags for whether recordings are enabled and may be deleted.
 */
namespace Welranex.Mobile.Models
{
    public record MeetingItem(int Id, string Title, string Kind, DateTimeOffset? ScheduledAt, int DurationMinutes, string? DialInCode, string? JoinUrl, string? DialTarget, bool Mine);

    public record RecordingItem(int Id, CallDirection Direction, string Number, string? DisplayName, DateTimeOffset When, int DurationSeconds, long? SizeBytes);

    public record RecordingsFeed(bool Enabled, bool CanDelete, IReadOnlyList<RecordingItem> Items);

    /// <summary>
    /// Transcript and Saved default to null and false, so callers may omit them.
    /// </summary>
    public record VoicemailItem(string Id, string From, string? DisplayName, DateTimeOffset When, int DurationSeconds, bool Heard, string? Transcript = null, bool Saved = false);
}
