/*
 * Result records for fetching sign-in options, signing in and redeeming, each pairing an optional
 * payload with an optional error message.
 */
using Welranex.Tunnel.Protocol;
namespace Welranex.Mobile.Services;
public sealed record SsoProviderOption
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Color { get; init; } = "";
    public string IconSvg { get; init; }
}
public sealed record AuthOptions
{
    public string SystemName { get; init; } = "Welranex";
    /// <summary>
    /// Password sign-in is on unless the source turns it off.
    /// </summary>
    public bool Password { get; init; } = true;
    public List<SsoProviderOption> Providers { get; init; } = [];
}
public sealed record AuthOptionsResult(AuthOptions? Options, string? Error)
{
    public AuthOptions? Options { get; } = Options;
    public string? Error { get; } = Error;
    /// <summary>
    /// Success means Options is present; Error is not checked.
    /// </summary>
    public bool Ok => Options is not null;
}
public sealed record SignInResult(SignInStatus Status, DevConfig? Config = null, string? Error = null)
{
    /// <summary>
    /// There is no Ok flag here; callers read Status for the outcome.
    /// </summary>
    public SignInStatus Status { get; } = Status;
    public DevConfig? Config { get; } = Config;
    public string? Error { get; } = Error;
}
public sealed record RedeemResult(DevConfig? Config, string? Error)
{
    public DevConfig? Config { get; } = Config;
    public string? Error { get; } = Error;
    /// <summary>
    /// A non-null Config alone marks success.
    /// </summary>
    public bool Ok => Config is not null;
}
