/*
 * Unit tests for EnrollmentClient, with HTTP answered by StubHandler. They cover base URL
 * normalisation, the mapping of sign-in responses to SignInStatus, and redeeming a pairing code.
 * Config is a minimal provisioning JSON used as the server's answer.
 */
using System.Net;
using Welranex.Mobile.Services;

namespace Welranex.Tests.Clients;

public class EnrollmentClientTests
{
    /// <summary>
    /// Port and tenant are absent here, so the 5090 and "1" checked below come from the client's
    /// handling of the missing fields.
    /// </summary>
    private const string Config = """{"host":"127.0.0.1","domain":"d","extension":"201","sipPassword":"p","caCertPem":"c","certPem":"c","keyPem":"k"}""";

    [Theory]
    [InlineData("pbx.example.com", true, "https://pbx.example.com")]
    [InlineData(" http://host:8080/path/ ", true, "http://host:8080")]
    [InlineData("ftp://host", false, "")]
    [InlineData("", false, "")]
    public void Base_url_is_normalised_to_scheme_host_and_port(string input, bool ok, string expected)
    {
        Assert.Equal(ok, EnrollmentClient.TryNormalizeBaseUrl(input, out var url, out var error));
        Assert.Equal(expected, url);
        Assert.Equal(ok, error.Length == 0);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"status":"ok","config":CONFIG}""", SignInStatus.Success)]
    [InlineData(HttpStatusCode.OK, """{"status":"2fa_required"}""", SignInStatus.TwoFactorRequired)]
    [InlineData(HttpStatusCode.Unauthorized, "", SignInStatus.InvalidCredentials)]
    [InlineData(HttpStatusCode.OK, """{"status":"ok"}""", SignInStatus.Failed)]
    public async Task Sign_in_maps_the_servers_answer(HttpStatusCode status, string body, SignInStatus expected)
    {
        // The CONFIG marker in the test data is replaced by the provisioning JSON before the stub
        // answers.
        var handler = new StubHandler((_, _) => StubHandler.Json(body.Replace("CONFIG", Config), status));
        using var client = new EnrollmentClient(handler);
        var result = await client.SignInAsync("http://pbx", "alice", "pw", "123456");
        Assert.Equal(expected, result.Status);
        // Only a successful sign-in yields a config; an ok status without a config maps to Failed.
        Assert.Equal(expected == SignInStatus.Success, result.Config is { Extension: "201", Port: 5090, Tenant: "1" });
        var (request, sent) = handler.Seen.Single();
        Assert.Equal("http://pbx/api/app/sign-in", request.RequestUri!.ToString());
        // The security code travels in the JSON request body.
        Assert.Contains("\"securityCode\":\"123456\"", sent);
    }

    [Fact]
    public async Task Pairing_code_redeems_to_a_config_and_an_unknown_code_fails()
    {
        // The space in the code is escaped to %20 in the request path; any other path gets a 404.
        var handler = new StubHandler((req, _) => req.RequestUri!.AbsolutePath == "/api/provision/AB%2012"
            ? StubHandler.Json(Config)
            : new HttpResponseMessage(HttpStatusCode.NotFound));
        using var client = new EnrollmentClient(handler);
        Assert.Equal("201", (await client.RedeemCodeAsync("http://pbx", "AB 12")).Config?.Extension);
        var missing = await client.RedeemCodeAsync("http://pbx", "nope");
        Assert.False(missing.Ok);
        Assert.False(string.IsNullOrEmpty(missing.Error));
    }
}
