namespace Welranex.Mobile.Services;

/// <summary>
/// Result of merging a consult (held) call into the active conference:
/// POST /api/me/conference/merge.
/// </summary>
public sealed record PbxMergeResult
{
    /// <summary>
    /// False unless the response sets it, so a missing field reads as not merged.
    /// </summary>
    public bool Merged { get; init; }
}

/// <summary>Body for POST /api/me/voicemail/delete.</summary>
public sealed record PbxVoicemailDeleteRequest(List<string> Ids);

/// <summary>Result of POST /api/me/voicemail/delete.</summary>
public sealed record PbxVoicemailDeleteResult
{
    /// <summary>
    /// Starts empty when the response omits this field, so callers can iterate it without a null
    /// check.
    /// </summary>
    public List<string> Deleted { get; init; } = [];
}

/// <summary>Result of POST /api/me/voicemail/{id}/save (permanent save).</summary>
public sealed record PbxVoicemailSavedResult
{
    public string Id { get; init; } = "";

    public bool Saved { get; init; }
}

/// <summary>Body for POST /api/me/presence — set presence state + optional note.</summary>
public sealed record PbxPresenceRequest(
    string? Presence,
    string? Note,
    int? NoteClearAfterMinutes = null);
