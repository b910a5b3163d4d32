/*
 * Holds one directory row, whose unset fields default to empty strings and presence to "offline",
 * plus a generic result that carries either a value or a status with error text.
 */
namespace Welranex.Mobile.Services;

/// <summary>One directory row: extension + display name + best-effort PBX presence.</summary>
public sealed record PbxDirectoryEntry
{
    public string Extension { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Email { get; init; } = "";
    public string Presence { get; init; } = "offline";
    public string Note { get; init; } = "";
}

public sealed record FeedResult<T>(T? Value, FeedStatus Status, string? Error = null) where T : class
{
    /// <summary>
    /// Ok needs both an Ok status and a non-null value, so a failure built with FeedStatus.Ok still
    /// reads as not Ok.
    /// </summary>
    public bool Ok => Status == FeedStatus.Ok && Value is not null;
    public static FeedResult<T> Success(T value) => new(value, FeedStatus.Ok);
    public static FeedResult<T> Fail(FeedStatus status, string error) => new(null, status, error);
}
