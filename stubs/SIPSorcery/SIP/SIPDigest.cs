// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 TunnelSession.cs). Not the real SIPSorcery code.
// HTTP Digest authentication for SIP (RFC 2617 / RFC 3261 section 22), MD5, with or without qop=auth.
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP;

public static class SIPDigest
{
    /// <summary>Parses 'Digest realm="x", nonce="y", algorithm=MD5' into lower-case keys (quotes removed).</summary>
    public static Dictionary<string, string> ParseParameters(string headerValue)
    {
        var s = headerValue.Trim();
        if (s.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) s = s[6..];
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in SIPHeader.SplitOutsideQuotes(s, ','))
        {
            int eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var value = part[(eq + 1)..].Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') value = value[1..^1];
            result[part[..eq].Trim()] = value;
        }
        return result;
    }

    /// <summary>The request-digest: MD5(HA1:nonce:HA2), or MD5(HA1:nonce:nc:cnonce:auth:HA2) with qop=auth.</summary>
    public static string ComputeResponse(string username, string realm, string password, string method, string uri,
        string nonce, string? qop = null, string? nc = null, string? cnonce = null)
    {
        var ha1 = Md5($"{username}:{realm}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        return qop is null ? Md5($"{ha1}:{nonce}:{ha2}") : Md5($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}");
    }

    /// <summary>A WWW-Authenticate value: Digest realm="..", nonce="..", algorithm=MD5[, qop="auth"].</summary>
    public static string CreateChallenge(string realm, string nonce, bool qopAuth = false) =>
        $"Digest realm=\"{realm}\", nonce=\"{nonce}\", algorithm=MD5" + (qopAuth ? ", qop=\"auth\"" : "");

    /// <summary>
    /// The Authorization value answering <paramref name="challenge"/> for a request to <paramref name="uri"/>;
    /// null when the challenge is not Digest/MD5.
    /// </summary>
    public static string? Authorize(string challenge, string username, string password, string method, string uri)
    {
        if (!challenge.TrimStart().StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) return null;
        var p = ParseParameters(challenge);
        if (p.TryGetValue("algorithm", out var alg) && !alg.Equals("MD5", StringComparison.OrdinalIgnoreCase)) return null;
        var realm = p.GetValueOrDefault("realm") ?? "";
        var nonce = p.GetValueOrDefault("nonce") ?? "";
        string? qop = p.TryGetValue("qop", out var q) &&
                      q.Split(',').Any(x => x.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase)) ? "auth" : null;
        string? cnonce = qop is null ? null : Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        const string nc = "00000001";
        var response = ComputeResponse(username, realm, password, method, uri, nonce, qop, nc, cnonce);
        var sb = new StringBuilder();
        sb.Append($"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", response=\"{response}\", algorithm=MD5");
        if (qop is not null) sb.Append($", qop={qop}, nc={nc}, cnonce=\"{cnonce}\"");
        if (p.TryGetValue("opaque", out var opaque)) sb.Append($", opaque=\"{opaque}\"");
        return sb.ToString();
    }

    /// <summary>Server side: true when the Authorization value carries the right response for this password.</summary>
    public static bool Verify(string authorization, string password, string method, string? expectedNonce = null)
    {
        var p = ParseParameters(authorization);
        if (!p.TryGetValue("username", out var user) || !p.TryGetValue("response", out var given)) return false;
        var nonce = p.GetValueOrDefault("nonce") ?? "";
        if (expectedNonce is not null && nonce != expectedNonce) return false;
        var expected = ComputeResponse(user, p.GetValueOrDefault("realm") ?? "", password, method,
            p.GetValueOrDefault("uri") ?? "", nonce, p.GetValueOrDefault("qop"), p.GetValueOrDefault("nc"),
            p.GetValueOrDefault("cnonce"));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected),
            Encoding.ASCII.GetBytes(given.ToLowerInvariant()));
    }

    private static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
}
