// Part of the stand-in phone system server (stubs/PbxServer): sign-in options, password (+ code)
// sign-in that pairs the device, the browser authorize page that hands out pairing codes, and
// pairing-code redemption.
using System.Net;
using Welranex.Mobile.Services;

namespace PbxServer;

public static class AuthEndpoints
{
    public static void MapAuth(this WebApplication app)
    {
        app.MapGet("/api/app/auth-options", (PbxState s) => new AuthOptions
        {
            SystemName = s.Seed.SystemName,
            Password = true,
            Providers = s.Seed.SsoProviders.Select(p => new SsoProviderOption
            {
                Id = p.Id, Label = p.Label, Color = p.Color ?? "", IconSvg = p.IconSvg ?? "",
            }).ToList(),
        });

        app.MapPost("/api/app/sign-in", (AppSignInRequest req, PbxState s) => s.CheckSignIn(req.Username, req.Password, req.SecurityCode) switch
        {
            (SignInCheck.Ok, { } user) => Results.Ok(new SignInEnvelope { Status = "ok", Config = s.EnrollDevice(user, req.DeviceLabel, req.Platform) }),
            (SignInCheck.CodeRequired, _) => Results.Ok(new SignInEnvelope { Status = "2fa_required" }),
            _ => Results.Unauthorized(),
        });

        app.MapGet("/app/authorize", (PbxState s) => Page(s, "", null, null, 200));
        app.MapPost("/app/authorize", async (HttpContext ctx, PbxState s) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            string username = form["username"].ToString(), password = form["password"].ToString(), code = form["code"].ToString();
            return s.CheckSignIn(username, password, code) switch
            {
                (SignInCheck.Ok, { } user) => Page(s, username, null, s.CreatePairingCode(user), 200),
                (SignInCheck.CodeRequired, _) => Page(s, username, "Enter the security code from your authenticator.", null, 200),
                _ => Page(s, username, "Sign-in failed. Check your details and try again.", null, 401),
            };
        });

        app.MapGet("/api/provision/{code}", (string code, string? platform, string? label, PbxState s)
            => s.RedeemPairingCode(code) is { } user ? Results.Ok(s.EnrollDevice(user, label, platform)) : Results.NotFound());
    }

    private static IResult Page(PbxState s, string username, string? error, string? pairingCode, int status)
    {
        static string E(string? v) => WebUtility.HtmlEncode(v ?? "");
        var body = pairingCode is not null
            ? $"""
               <p>Signed in as {E(username)}. Your pairing code:</p>
               <p style="font-size:2em;letter-spacing:.1em"><b id="pairing-code">{pairingCode}</b></p>
               <p>Enter it in the app within 10 minutes. It works once.</p>
               """
            : $"""
               {(error is null ? "" : $"<p style=\"color:#b00020\">{E(error)}</p>")}
               <form method="post" action="/app/authorize">
                 <p><label>Username <input name="username" value="{E(username)}" autocomplete="username"></label></p>
                 <p><label>Password <input name="password" type="password" autocomplete="current-password"></label></p>
                 <p><label>Security code (if you use one) <input name="code" inputmode="numeric" autocomplete="one-time-code"></label></p>
                 <p><button type="submit">Sign in and get a pairing code</button></p>
               </form>
               """;
        var html = $"""
                    <!doctype html>
                    <html><head><meta charset="utf-8"><title>{E(s.Seed.SystemName)}: pair a device</title></head>
                    <body><h1>{E(s.Seed.SystemName)}</h1>
                    {body}
                    </body></html>
                    """;
        return Results.Content(html, "text/html; charset=utf-8", statusCode: status);
    }
}
