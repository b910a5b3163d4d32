using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Welranex.Tunnel.Protocol;
using Welranex.Tunnel.Transport;

namespace Welranex.Tests.Tunnel;

public class TunnelClientTests
{
    private const string ServerAuth = "1.3.6.1.5.5.7.3.1";
    private const string ClientAuth = "1.3.6.1.5.5.7.3.2";

    /// <summary>Accepts one TLS 1.3 client on loopback and answers its HELLO with an accepting ack.</summary>
    private static async Task ServeOnceAsync(TcpListener listener, X509Certificate2 serverCert, X509Certificate2 ca)
    {
        using var tcp = await listener.AcceptTcpClientAsync();
        await using var ssl = new SslStream(tcp.GetStream());
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = serverCert,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (_, c, _, _) => c is X509Certificate2 leaf && CertChain.ChainsTo(leaf, ca),
            });
            var reader = new TunnelFrameReader(ssl);
            var writer = new TunnelFrameWriter(ssl);
            var hello = await reader.ReadAsync();
            Assert.Equal(TunnelFrameType.Hello, hello!.Value.Type);
            await writer.WriteAsync(TunnelFrame.Control(TunnelFrameType.HelloAck, """{"ok":true,"sessionId":"tls"}"""u8.ToArray()));
            await reader.ReadAsync();
        }
        catch (Exception ex) when (ex is AuthenticationException or IOException)
        {
            // the client refused the server
        }
    }

    private static async Task<TunnelConnection> DialAsync(X509Certificate2 serverCert, X509Certificate2 accountCa)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = ServeOnceAsync(listener, serverCert, accountCa);
            var clientCert = TestCerts.Issue(accountCa, "201", ClientAuth);
            var hello = new HelloMessage { Role = TunnelRole.Mobile, Identity = "201" };
            return await TunnelClient.ConnectAsync("127.0.0.1", port, clientCert, accountCa, hello);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task Server_certificate_from_the_account_ca_is_accepted()
    {
        var ca = TestCerts.CreateCa("Account CA");
        await using var conn = await DialAsync(TestCerts.Issue(ca, "127.0.0.1", ServerAuth), ca);
        Assert.Equal("tls", conn.SessionId);
    }

    [Fact]
    public async Task Server_certificate_from_another_ca_for_clients_only_or_for_another_name_is_refused()
    {
        var ca = TestCerts.CreateCa("Account CA");
        var other = TestCerts.CreateCa("Other CA");
        await Assert.ThrowsAsync<AuthenticationException>(() => DialAsync(TestCerts.Issue(other, "127.0.0.1", ServerAuth), ca));
        await Assert.ThrowsAsync<AuthenticationException>(() => DialAsync(TestCerts.Issue(ca, "127.0.0.1", ClientAuth), ca));
        await Assert.ThrowsAsync<AuthenticationException>(() => DialAsync(TestCerts.Issue(ca, "tunnel.test", ServerAuth), ca));
    }
}
