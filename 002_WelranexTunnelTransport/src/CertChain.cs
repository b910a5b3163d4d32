using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Welranex.Tunnel.Transport;

/// <summary>
/// Certificate validation helpers used by both ends of the tunnel.
/// </summary>
public static class CertChain
{
    /// <summary>
    /// Verifies that <paramref name="leaf"/> chains to <paramref name="ca"/>, using a custom
    /// trust store containing only that root and no revocation check.
    /// </summary>
    public static bool ChainsTo(X509Certificate2 leaf, X509Certificate2 ca)
    {
        using var chain = new X509Chain();
        // Revocation is not checked, so a revoked certificate still passes if its signatures and
        // validity period hold.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // CustomRootTrust ignores the machine store, so only the root added below can anchor the
        // chain.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        return chain.Build(leaf);
    }

    /// <summary>
    /// Absence of the EKU extension → always valid; otherwise the certificate must list
    /// serverAuth or anyExtendedKeyUsage.
    /// </summary>
    public static bool IsValidForServerAuth(X509Certificate2 leaf)
    {
        var ekus = leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>().ToList();
        if (ekus.Count == 0)
        {
            return true;
        }

        // Usages from several EKU extensions are merged, so a match in any one of them is enough.
        var usages = ekus.SelectMany(e => e.EnhancedKeyUsages.Cast<Oid>());
        return usages.Any(oid => oid.Value is "1.3.6.1.5.5.7.3.1" or "2.5.29.37.0");
    }
}
