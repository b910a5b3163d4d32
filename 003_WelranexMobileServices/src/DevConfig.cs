using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Welranex.Mobile.Services;

/// <summary>
/// Throwaway connection settings consumed by the mobile shell. The whole input
/// form is just Host/Port/Domain/Extension/SipPassword/CaCertPem/CertPem/KeyPem.
/// </summary>
/// <remarks>
/// <para>
/// Bring-up aid only. The cert path is: <c>CreateFromPem</c> →
/// PKCS12 round-trip → <c>LoadPkcs12</c> (CreateFromPem carries no
/// private-key provider).
/// </para>
/// </remarks>
public sealed record DevConfig
{
    /// <summary>
    /// Host and the other required members must be present in the JSON, or Parse throws
    /// JsonException.
    /// </summary>
    public required string Host { get; init; }

    /// <summary>The server port; 5090 unless set.</summary>
    public int Port { get; init; } = 5090;

    public required string Domain { get; init; }

    public required string Extension { get; init; }

    public required string SipPassword { get; init; }

    /// <summary>PEM of the account's mTLS CA chain.</summary>
    public required string CaCertPem { get; init; }

    /// <summary>PEM of the account's client certificate.</summary>
    public required string CertPem { get; init; }

    /// <summary>PEM of the certificate's private key.</summary>
    public required string KeyPem { get; init; }

    /// <summary>
    /// Tenant id prefix (<c>{tenantId}.{local}</c>) used for dialing context;
    /// "1" unless the config sets it.
    /// </summary>
    public string Tenant { get; init; } = "1";

    /// <summary>"First Last" account display name; null when absent.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Devices API account token; null when absent.</summary>
    public string? ApiToken { get; init; }

    /// <summary>The account's dialing-relevant switches, as the host exports them.</summary>
    public DialSettings? Dial { get; init; }

    /// <summary>
    /// A JSON literal null yields InvalidOperationException; malformed text yields JsonException.
    /// </summary>
    public static DevConfig Parse(string json)
        => JsonSerializer.Deserialize(json, DevConfigJsonContext.Default.DevConfig)
           ?? throw new InvalidOperationException("Empty config.");

    public string Serialize()
        => JsonSerializer.Serialize(this, DevConfigJsonContext.Default.DevConfig);

    /// <summary>
    /// Client identity: the PEM pair re-framed as PKCS12 and re-imported so the
    /// key has a private-key provider for the TLS handshake.
    /// </summary>
    public X509Certificate2 ClientCertificate()
    {
        using X509Certificate2 pem = X509Certificate2.CreateFromPem(this.CertPem.AsSpan(), this.KeyPem.AsSpan());
        // The blob is re-imported on the next line and never leaves this method, so one iteration
        // and an empty password are enough; the password must match the one passed to LoadPkcs12.
        byte[] pkcs12 = pem.ExportPkcs12(
            new PbeParameters(PbeEncryptionAlgorithm.Aes128Cbc, HashAlgorithmName.SHA256, 1), "");
        // Loading from PKCS12 gives the key a provider usable for the client-certificate TLS
        // handshake, which the CreateFromPem result lacks.
        return X509CertificateLoader.LoadPkcs12(pkcs12, "", X509KeyStorageFlags.DefaultKeySet, null);
    }

    /// <summary>The CA certificate from <see cref="CaCertPem"/>.</summary>
    public X509Certificate2 CaCertificate()
        => X509Certificate2.CreateFromPem(this.CaCertPem.AsSpan());
}

/// <summary>Dialing-relevant switches as the host exports them; none is read yet.</summary>
public sealed record DialSettings;

/// <summary>The stored device config.</summary>
public sealed class DevConfigJsonContext : ReflectionJsonContext
{
    public static DevConfigJsonContext Default { get; } = new();

    public JsonTypeInfo<DevConfig> DevConfig => Info<DevConfig>();
}
