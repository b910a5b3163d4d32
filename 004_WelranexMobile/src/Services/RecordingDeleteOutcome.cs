namespace Welranex.Mobile.Services;

/// <summary>
/// Why a recording delete ended the way it did. "Not allowed" is a deliberate
/// refusal; "Failed" is a transport error or a genuine failure the UI should
/// report.
/// </summary>
public enum RecordingDeleteOutcome
{
    /// <summary>
    /// The recording was removed, so the page can drop it from the list.
    /// </summary>
    Deleted,
    /// <summary>
    /// The delete was refused on purpose, which is not an error and is reported differently from
    /// Failed.
    /// </summary>
    NotAllowed,
    /// <summary>
    /// The recording was already gone from the server.
    /// </summary>
    NotFound,
    /// <summary>
    /// A transport error or genuine failure that the page should report.
    /// </summary>
    Failed,
}
