namespace Welranex.Mobile.Services;

/// <summary>
/// The coarse outcome of a feed request.
/// </summary>
public enum FeedStatus
{
    Ok,
    /// <summary>
    /// Unauthorized means the session must be renewed by signing in again.
    /// </summary>
    Unauthorized,   // 401 - needs signing in again
    NetworkError,   // upstream couldn't be reached
    BadResponse,    // upstream answered but not with something we can use
    Conflict,       // 409 - the resource moved on elsewhere
    /// <summary>
    /// Unlike Unauthorized, signing in again does not help with Forbidden.
    /// </summary>
    Forbidden,      // 403 - not permitted, no point retrying
    NotFound,       // 404 - the resource is gone
    NoConfig,       // no device config or token to ask with
}
