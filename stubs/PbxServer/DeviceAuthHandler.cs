// Part of the stand-in phone system server (stubs/PbxServer): authenticates /api/app/* and the chat
// hub by the API token a device got at sign-in or pairing; unknown or revoked tokens get 401.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace PbxServer;

public sealed class DeviceAuthHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
    UrlEncoder encoder, PbxState state) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "DeviceToken";
    public const string TokenClaim = "pbx:token";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        string? token = null;
        var header = Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = header[7..].Trim();
        else if (Request.Path.StartsWithSegments("/hubs")) token = Request.Query["access_token"];
        if (string.IsNullOrEmpty(token)) return Task.FromResult(AuthenticateResult.NoResult());
        if (state.FindDevice(token) is not { } device) return Task.FromResult(AuthenticateResult.Fail("Unknown or revoked token."));
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, device.User.Extension),
            new Claim(ClaimTypes.Name, device.User.Username),
            new Claim(TokenClaim, token),
        ], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
