namespace Welranex.Mobile.Services;

/// <summary>
/// A meeting the user can join, from GET /api/me/meetings. The server flattens a
/// meeting, its conference room, and its video room into one entry so the app
/// never has to resolve extensions: <see cref="DialInCode"/> is the exact string
/// to place an intercom call to (video extension, else a best-guess room dial-in),
/// and <see cref="JoinUrl"/> is the browser fallback for meetings with no PBX
/// extension (iDesk "internal/predefined" join links).
/// </summary>
public sealed record PbxMeetingEntry
{
    public int Id { get; init; }

    public string Title { get; init; } = "";

    /// <summary>Graph-style: audioConference | videoConference | instantConference.</summary>
    public string Kind { get; init; } = "";

    /// <summary>
    /// Null when the response gives no scheduled time.
    /// </summary>
    public DateTime? ScheduledAtUtc { get; init; }

    /// <summary>
    /// Zero when the response omits the duration.
    /// </summary>
    public int DurationMinutes { get; init; }

    /// <summary>
    /// Empty when the response omits it. Use DialTarget, not this, to choose between a phone call
    /// and the browser JoinUrl.
    /// </summary>
    public string DialInCode { get; init; } = "";

    public string JoinUrl { get; init; } = "";

    /// <summary>
    /// Raw server-side dial target ("5370"), or "" when this meeting has no
    /// dial-in extension — in which case clients must show the browser join
    /// fallback instead of placing a phone call.
    /// </summary>
    public string DialTarget { get; init; } = "";

    /// <summary>True when the signed-in user created the meeting.</summary>
    public bool Mine { get; init; }
}
