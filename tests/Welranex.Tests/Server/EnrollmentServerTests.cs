using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Welranex.Mobile.Services;
using Welranex.Tunnel.Transport;

namespace Welranex.Tests.Server;

public class EnrollmentServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Password_sign_in_with_and_without_two_factor_and_a_wrong_password()
    {
        using var client = new EnrollmentClient();
        // The name comes from the seeded system.
        Assert.Equal("Welranex Stand-in PBX", (await client.GetAuthOptionsAsync(server.BaseUrl)).Options!.SystemName);
        Assert.Equal(SignInStatus.InvalidCredentials, (await client.SignInAsync(server.BaseUrl, "alice", "nope")).Status);
        // Bob's password alone is not enough, because his account asks for a code.
        Assert.Equal(SignInStatus.TwoFactorRequired, (await client.SignInAsync(server.BaseUrl, "bob", "bob-pass")).Status);
        // A wrong code counts as bad credentials, not as another code request.
        Assert.Equal(SignInStatus.InvalidCredentials, (await client.SignInAsync(server.BaseUrl, "bob", "bob-pass", "111111")).Status);
        var bob = await client.SignInAsync(server.BaseUrl, "bob", "bob-pass", "246810");
        Assert.Equal((SignInStatus.Success, "202"), (bob.Status, bob.Config!.Extension));
        var alice = await client.SignInAsync(server.BaseUrl, "alice", "alice-pass");
        // The config points at the tunnel port on loopback, not at the HTTP port.
        Assert.Equal(("201", "127.0.0.1", server.App.TunnelPort), (alice.Config!.Extension, alice.Config.Host, alice.Config.Port));
        // Each sign-in gets its own API token.
        Assert.NotEqual(alice.Config.ApiToken, bob.Config.ApiToken);
    }

    [Fact]
    public async Task A_pairing_code_from_the_authorize_page_redeems_once()
    {
        using var http = new HttpClient();
        var page = await http.PostAsync(server.BaseUrl + "/app/authorize", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["username"] = "carol", ["password"] = "carol-pass" }));
        // The code is read from the page element with id pairing-code.
        var code = Regex.Match(await page.Content.ReadAsStringAsync(), "id=\"pairing-code\">(\\d+)<").Groups[1].Value;
        using var client = new EnrollmentClient();
        Assert.Equal("203", (await client.RedeemCodeAsync(server.BaseUrl, code)).Config?.Extension);
        // A code redeems only once.
        Assert.False((await client.RedeemCodeAsync(server.BaseUrl, code)).Ok);
    }

    [Fact]
    public async Task The_device_certificate_chains_to_the_ca_the_config_carries()
    {
        var config = await server.EnrolAsync("alice", "alice-pass");
        using var cert = config.ClientCertificate();
        using var ca = config.CaCertificate();
        // The device certificate comes with its private key for client TLS.
        Assert.True(cert.HasPrivateKey);
        Assert.True(CertChain.ChainsTo(cert, ca));
        // The CA in the config is the server's own CA.
        Assert.Equal(server.App.CaCertificate.Thumbprint, ca.Thumbprint);
        Assert.True(CertChain.IsValidForServerAuth(server.App.ServerCertificate));
    }
}
