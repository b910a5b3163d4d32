namespace Welranex.Mobile.Services;

/// <summary>
/// Sideload update channel.
/// </summary>
public interface IAppUpdates
{
    /// <summary>
    /// Sideloading only; other builds report false and should skip both calls.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>The newest published version, or null when up to date.</summary>
    Task<Version?> CheckAsync(CancellationToken ct = default);

    /// <summary>Downloads the new build and restarts into it. Returns null on
    /// success, otherwise a message explaining what went wrong.</summary>
    Task<string?> InstallAsync();
}
