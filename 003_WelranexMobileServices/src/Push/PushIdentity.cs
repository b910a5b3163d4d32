using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Welranex.Mobile.Services.Push;

/// <summary>
/// The receipt a gateway issued at registration. The secret is the bearer credential for
/// DELETE and rides as a header; the routing id names the row in the path.
/// </summary>
public sealed record PushIdentity(string Secret, string RoutingId)
{
    /// <summary>
    /// The routing id is derived from the secret rather than stored separately: a client
    /// that keeps its secret can always address its row - DELETE carries the id in the path
    /// and authenticates with the secret alone.
    /// </summary>
    public static PushIdentity FromSecret(string secret) => new(secret, RoutingIdOf(secret));

    /// <summary>
    /// Hashing the UTF-8 secret with SHA-256 and keeping the first 16 bytes gives 32 lowercase hex
    /// characters.
    /// </summary>
    public static string RoutingIdOf(string secret) =>
        // 16 bytes is 128 bits - past any realistic collision at fleet scale.
        Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(secret)).AsSpan()[..16]);
}
