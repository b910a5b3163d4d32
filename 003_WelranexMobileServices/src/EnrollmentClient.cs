using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Welranex.Mobile.Services;

/// <summary>
/// Talks to the Welranex dialing service on behalf of the pairing screen: it
/// normalises the base URL a person typed, fetches the sign-in methods the
/// system offers (<c>GET {base}/api/app/auth-options</c>) and then signs in with
/// a password (+ optional authenticator code) (<c>POST {base}/api/app/sign-in</c>,
/// which enrols this device in the same call) or redeems a pairing code
/// (<c>GET {base}/api/provision/{code}</c>) for this device's config.
/// It has no Android or UI dependencies, so it runs (and unit-tests) anywhere.
/// </summary>
public sealed class EnrollmentClient : IDisposable
{
    private readonly HttpClient _http;

    /// <param name="handler">Optional message handler (used by tests to stub HTTP).</param>
    public EnrollmentClient(HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Applies to every request made through this client.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Also disposes a handler passed to the constructor, because HttpClient(handler) owns it by
    /// default.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Normalise what the user typed for their system into a bare base URL.
    /// Accepts "pbx.example.com", "https://x", "http://host:port/" etc.;
    /// returns the canonical <c>scheme://host[:port]</c>
    /// with no trailing slash. Rejects anything that isn't a valid http(s) URL.
    /// </summary>
    public static bool TryNormalizeBaseUrl(string? input, out string baseUrl, out string error)
    {
        baseUrl = "";
        error = "";
        var text = (input ?? "").Trim();
        if (text.Length == 0) { error = "Enter your system's address."; return false; }

        if (!text.Contains("://", StringComparison.Ordinal))
            text = "https://" + text;

        // Rejects other schemes such as ftp, and URIs without a host.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrEmpty(uri.Host))
        {
            error = "That doesn't look like a valid address. Try something like pbx.example.com.";
            return false;
        }

        baseUrl = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return true;
    }

    /// <summary>
    /// Fetch the sign-in methods this dialing service offers from
    /// <c>GET {base}/api/app/auth-options</c>. Pre auth and read-only.
    /// </summary>
    public async Task<AuthOptionsResult> GetAuthOptionsAsync(string baseUrl, CancellationToken ct = default)
    {
        HttpResponseMessage response;
        // A timeout (15 s) surfaces as OperationCanceledException while ct is still uncancelled,
        // so it is reported as unreachable. Cancellation by the caller's own token is not caught
        // and propagates.
        try
        {
            response = await _http.GetAsync(baseUrl + "/api/app/auth-options", ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(null, "Couldn't reach the system. Check the address and your network connection.");
        }
        catch (HttpRequestException)
        {
            return new(null, "Couldn't reach the system. Check the address and your network connection.");
        }

        // Disposes the response on every return path below.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Not an Welranex dialing service (wrong address or a different site
                // on that host).
                return new(null, "That address doesn't look like an Welranex system.");
            }

            try
            {
                var json = await response.Content.ReadAsStringAsync(ct);
                var options = JsonSerializer.Deserialize(json, EnrollmentJsonContext.Default.AuthOptions);
                // The JSON literal null deserialises to null rather than throwing, so it needs its
                // own check.
                return options is null
                    ? new(null, "That address doesn't look like an Welranex system.")
                    : new(options, null);
            }
            catch (JsonException)
            {
                return new(null, "That address doesn't look like an Welranex system.");
            }
        }
    }

    /// <summary>
    /// Sign in with a username and password against
    /// <c>POST {base}/api/app/sign-in</c>. On full password success the server
    /// returns the device's config the same way code pairing does. A successful
    /// first-line step can also come back as
    /// <see cref="SignInStatus.TwoFactorRequired"/> or
    /// <see cref="SignInStatus.EnrollmentRequired"/>.
    /// </summary>
    public async Task<SignInResult> SignInAsync(
        string baseUrl,
        string username,
        string password,
        string? securityCode = null,
        string? deviceLabel = null,
        string? platform = null,
        CancellationToken ct = default)
    {
        // Serialised outside the try, so a serialisation error is not turned into a result. A
        // blank or whitespace-only code is sent as null, and any other code is trimmed.
        var requestJson = JsonSerializer.Serialize(new AppSignInRequest
        {
            Username = username,
            Password = password,
            SecurityCode = string.IsNullOrWhiteSpace(securityCode) ? null : securityCode.Trim(),
            DeviceLabel = deviceLabel,
            Platform = platform,
        }, EnrollmentJsonContext.Default.AppSignInRequest);

        HttpResponseMessage response;
        // As in GetAuthOptionsAsync, only a timeout or a network failure becomes a Failed result;
        // caller cancellation propagates.
        try
        {
            // The content is disposed when the try block ends, which is after PostAsync has
            // completed.
            using var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            response = await _http.PostAsync(baseUrl + "/api/app/sign-in", content, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(SignInStatus.Failed, null, "Couldn't reach the system. Check the address and your network connection.");
        }
        catch (HttpRequestException)
        {
            return new(SignInStatus.Failed, null, "Couldn't reach the system. Check the address and your network connection.");
        }

        using (response)
        {
            // Checked before the general success test so wrong credentials get their own status
            // rather than the generic refusal.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new(SignInStatus.InvalidCredentials, null, "Sign-in failed. Check your details and try again.");

            if (!response.IsSuccessStatusCode)
                return new(SignInStatus.Failed, null, "The system refused the sign-in request. Try again in a moment.");

            SignInEnvelope? envelope;
            try
            {
                var json = await response.Content.ReadAsStringAsync(ct);
                envelope = JsonSerializer.Deserialize(json, EnrollmentJsonContext.Default.SignInEnvelope);
            }
            catch (JsonException)
            {
                return new(SignInStatus.Failed, null, "That address doesn't look like an Welranex system.");
            }

            // Status matching is exact and case-sensitive. A body of JSON null gives a null
            // envelope, which falls to the default arm. So does "ok" without a config whose Host
            // is non-empty.
            return envelope?.Status switch
            {
                "ok" when envelope.Config is { Host.Length: > 0 } cfg
                    => new(SignInStatus.Success, cfg, null),
                "2fa_required"
                    => new(SignInStatus.TwoFactorRequired, null, null),
                "enrollment_required"
                    => new(SignInStatus.EnrollmentRequired, null, null),
                "sso_required"
                    => new(SignInStatus.Failed, null,
                        "Couldn't sign in. This system uses single sign-on: sign in with the button below unless you're one of its administrators."),
                "admin_setup_only"
                    => new(SignInStatus.Failed, null,
                        "On this system an administrator sets up the Welranex app. Ask them for a pairing code, then choose \"Sign in with a pairing code instead\"."),
                _ => new(SignInStatus.Failed, null, "The system sent an unexpected response."),
            };
        }
    }

    /// <summary>
    /// Redeem a one-time pairing code against
    /// <c>GET {base}/api/provision/{code}?platform=…&amp;label=…</c>.
    /// </summary>
    public async Task<RedeemResult> RedeemCodeAsync(string baseUrl, string code, string? deviceLabel = null,
        string? platform = null,
        CancellationToken ct = default)
    {
        // A null code is treated like an empty one, and no request is made.
        var trimmed = (code ?? "").Trim();
        if (trimmed.Length == 0) return new(null, "Enter the pairing code.");

        // Each part is escaped separately. For example, code "AB 12" with no platform or label
        // gives "/api/provision/AB%2012?platform=&label=".
        var url = $"{baseUrl}/api/provision/{Uri.EscapeDataString(trimmed)}"
                  + $"?platform={Uri.EscapeDataString(platform ?? "")}"
                  + $"&label={Uri.EscapeDataString(deviceLabel ?? "")}";
        HttpResponseMessage response;
        // Same error mapping as the other calls: a timeout or HttpRequestException gives the
        // unreachable message.
        try { response = await _http.GetAsync(url, ct); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(null, "Couldn't reach the system. Check the address and your network connection.");
        }
        catch (HttpRequestException)
        {
            return new(null, "Couldn't reach the system. Check the address and your network connection.");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // Any refusal is the same from the user's point of view:
                // that code's no good, get a new one.
                return new(null, "That code wasn't accepted. Codes are one-time and expire quickly — "
                                 + "get a fresh one and try again.");
            }

            try
            {
                var json = await response.Content.ReadAsStringAsync(ct);
                var cfg = JsonSerializer.Deserialize(json, EnrollmentJsonContext.Default.DevConfig);
                // A config with no Host is unusable, so it counts as a failed enrolment even
                // though the server returned success.
                return cfg is null || string.IsNullOrEmpty(cfg.Host)
                    ? new(null, "The system accepted the code but couldn't enroll this device. "
                                + "Try again, or contact your administrator.")
                    : new(cfg, null);
            }
            catch (JsonException)
            {
                return new(null, "That address doesn't look like an Welranex system.");
            }
        }
    }
}

/// <summary>
/// The credentials body posted to <c>/api/app/sign-in</c>.
/// </summary>
public sealed record AppSignInRequest
{
    /// <summary>The account's username.</summary>
    public required string Username { get; init; }
    public required string Password { get; init; }
    public string? SecurityCode { get; init; }
    public string? DeviceLabel { get; init; }
    public string? Platform { get; init; }
}

/// <summary>JSON envelope returned by <c>POST /api/app/sign-in</c>.</summary>
public sealed record SignInEnvelope
{
    /// <summary>
    /// <c>"ok"</c> (config present), <c>"2fa_required"</c>,
    /// <c>"enrollment_required"</c>, <c>"sso_required"</c>, or
    /// <c>"admin_setup_only"</c>.
    /// </summary>
    public string? Status { get; init; }
    /// <summary>
    /// Read only when Status is "ok".
    /// </summary>
    public DevConfig? Config { get; init; }
}

/// <summary>The sign-in and provisioning bodies.</summary>
public sealed class EnrollmentJsonContext : ReflectionJsonContext
{
    public static EnrollmentJsonContext Default { get; } = new();

    public JsonTypeInfo<AuthOptions> AuthOptions => Info<AuthOptions>();
    public JsonTypeInfo<AppSignInRequest> AppSignInRequest => Info<AppSignInRequest>();
    public JsonTypeInfo<SignInEnvelope> SignInEnvelope => Info<SignInEnvelope>();
    public JsonTypeInfo<DevConfig> DevConfig => Info<DevConfig>();
}
