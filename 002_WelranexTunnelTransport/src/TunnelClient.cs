/*
 * Dials a tunnel server over TCP, runs mutual TLS 1.3 in which the server certificate must chain
 * to the given CA, then runs the protocol hello exchange on the encrypted stream to yield a
 * TunnelConnection. ConnectAsync wraps the hello in a delegate and hands it to HandshakeAsync,
 * which owns the socket, the deadline and the cleanup. All three stages share one 15-second
 * budget, and progress is reported to the optional Trace sink.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Welranex.Tunnel.Protocol;

namespace Welranex.Tunnel.Transport;

public static class TunnelClient
{
    /// <summary>Whole connect/mTLS/handshake budget, seconds.</summary>
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Diagnostics sink. Null = silent.</summary>
    public static Action<string>? Trace { get; set; }

    /// <summary>
    /// The hello exchange is passed as a lambda, so HandshakeAsync handles sockets and TLS without
    /// knowing the message contents.
    /// </summary>
    public static Task<TunnelConnection> ConnectAsync(
        string host,
        int port,
        X509Certificate2 clientCertificate,
        X509Certificate2 ca,
        HelloMessage hello,
        CancellationToken ct = default) =>
        HandshakeAsync(host, port, clientCertificate, ca, ssl => TunnelConnection.ConnectAsync(ssl, hello, ct), ct);

    private static async Task<TunnelConnection> HandshakeAsync(
        string host,
        int port,
        X509Certificate2 clientCertificate,
        X509Certificate2 ca,
        Func<SslStream, Task<TunnelConnection>> handshake,
        CancellationToken ct)
    {
        Trace?.Invoke("dial: starting");
        // The linked source fires on either caller cancellation or the deadline, and that one
        // budget covers all three stages: if TCP takes 10 seconds, TLS and the hello share the
        // remaining 5.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ConnectTimeout);

        // NoDelay turns off Nagle batching, so small handshake frames go out at once.
        var client = new TcpClient { NoDelay = true };
        var succeeded = false;
        try
        {
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            Trace?.Invoke("dial: TCP connected");

            var ssl = new SslStream(client.GetStream());
            var options = new SslClientAuthenticationOptions
            {
                TargetHost = host,
                ClientCertificates = [clientCertificate],
                ClientCertificateContext = SslStreamCertificateContext.Create(clientCertificate, additionalCertificates: null, offline: false),
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls13,
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    Trace?.Invoke("dial: server cert received, validating");
                    // A null certificate, or one that is not an X509Certificate2, is rejected.
                    // The name check, the chain check and the EKU check must all pass; chain errors
                    // from the platform are left to the chain check against the account CA.
                    var ok = cert is X509Certificate2 leaf
                             && (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0
                             && CertChain.ChainsTo(leaf, ca)
                             && CertChain.IsValidForServerAuth(leaf);
                    Trace?.Invoke("dial: server cert validated");
                    return ok;
                },
            };

            // The validation callback runs inside this call, and a false result makes it throw
            // into the catch below.
            await ssl.AuthenticateAsClientAsync(options, cts.Token).ConfigureAwait(false);
            Trace?.Invoke("dial: TLS established");
            // Surfaces caller cancellation that arrives just as the TLS step completes, instead of
            // carrying on to the hello.
            ct.ThrowIfCancellationRequested();

            // WaitAsync only stops waiting at the deadline; the finally block then disposes the
            // socket under the abandoned task.
            var connection = await handshake(ssl).WaitAsync(cts.Token).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            Trace?.Invoke("dial: handshake done");
            succeeded = true;
            return connection;
        }
        catch (Exception ex)
        {
            // Logs the exception type and message, then rethrows it unchanged with its stack
            // trace.
            Trace?.Invoke($"dial: failed ({ex.GetType().Name}: {ex.Message})");
            throw;
        }
        finally
        {
            // Only closes on the failure path — on success ownership has transferred to the
            // returned TunnelConnection.
            if (!succeeded)
            {
                client.Dispose();
            }
        }
    }
}
