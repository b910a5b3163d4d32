/*
 * Three immutable records hold contact, call history and Blf feed entries; init-only properties
 * mean values are set only when an entry is created or copied with a with-expression.
 */
namespace Welranex.Mobile.Services;

public sealed record PbxContactEntry
{
    /// <summary>
    /// Non-nullable strings default to empty, so an unset value reads as "" rather than null.
    /// </summary>
    public string Scope { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string Number { get; init; } = "";

    public string? Company { get; init; }
}

public sealed record PbxHistoryEntry
{
    public Guid Id { get; init; }

    public string Direction { get; init; } = "";

    public string Number { get; init; } = "";

    public string? DisplayName { get; init; }

    public string? Route { get; init; }

    public DateTimeOffset StartedUtc { get; init; }

    public int DurationSeconds { get; init; }

    public int RingSeconds { get; init; }
}

public sealed record PbxBlfEntry
{
    public int Position { get; init; }

    public string Label { get; init; } = "";

    public string Number { get; init; } = "";

    public string Kind { get; init; } = "";

    /// <summary>
    /// Nullable, so a missing presence stays distinct from an empty one.
    /// </summary>
    public string? Presence { get; init; }
}
