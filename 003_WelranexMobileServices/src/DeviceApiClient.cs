/*
 * Sends authenticated HTTP requests for derived clients and turns each outcome into a FeedResult.
 * SendAsync builds the request with a bearer header. It returns either a successful response that
 * the caller must dispose, or a failure status: transport exceptions become NetworkError and
 * non-success codes map to a FeedStatus. The protected helpers then read the body as JSON or as
 * bytes, or ignore it. Cancellation through the caller's token is not converted to a status and
 * surfaces as an exception.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Welranex.Mobile.Services;

/// <summary>
/// The shared HTTP plumbing of the device-facing REST clients: every call sends the device's API
/// token as a bearer token and returns a <see cref="FeedResult{T}"/>; HTTP and network failures
/// become a status, never an exception.
/// </summary>
public abstract class DeviceApiClient
{
    /// <summary>
    /// Created once in the constructor and reused for every request this client sends.
    /// </summary>
    private readonly HttpClient _http;

    protected DeviceApiClient(HttpMessageHandler? handler = null)
    {
        // A supplied handler becomes the client's transport; otherwise HttpClient uses its default
        // handler.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
    }

    protected Task<FeedResult<T>> GetJsonAsync<T>(string url, string apiToken, JsonTypeInfo<T> parse, CancellationToken ct)
        where T : class
        => FetchJsonAsync(HttpMethod.Get, url, apiToken, null, parse, ct);

    protected async Task<FeedResult<T>> FetchJsonAsync<T>(HttpMethod method, string url, string apiToken,
        HttpContent? body, JsonTypeInfo<T> parse, CancellationToken ct)
        where T : class
    {
        // SendAsync gives exactly one of the two values, so failure always has a value when
        // response is null.
        var (response, failure) = await SendAsync(method, url, apiToken, body, ct).ConfigureAwait(false);
        if (response is null) return FeedResult<T>.Fail(failure!.Value.Status, failure.Value.Error);
        using (response)
        {
            try
            {
                // The whole body is read before parsing, and the JSON shape and naming come only
                // from the supplied type info.
                var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var value = JsonSerializer.Deserialize(json, parse);
                // A body of the JSON literal null deserializes to null and becomes BadResponse
                // "Empty response.". An empty or malformed body throws JsonException and is caught
                // below.
                return value is null ? FeedResult<T>.Fail(FeedStatus.BadResponse, "Empty response.") : FeedResult<T>.Success(value);
            }
            catch (Exception ex) when (ex is JsonException or HttpRequestException or IOException)
            {
                // Read errors after a success status count as BadResponse here, while
                // FetchBytesAsync reports the same errors as NetworkError.
                return FeedResult<T>.Fail(FeedStatus.BadResponse, ex.Message);
            }
        }
    }

    /// <summary>Success carries a placeholder object, since <see cref="FeedResult{T}.Ok"/> needs a value.</summary>
    protected async Task<FeedResult<object>> SendNoContentAsync(HttpMethod method, string url, string apiToken, CancellationToken ct)
    {
        var (response, failure) = await SendAsync(method, url, apiToken, null, ct).ConfigureAwait(false);
        if (response is null) return FeedResult<object>.Fail(failure!.Value.Status, failure.Value.Error);
        // Only the status matters here, so the successful response is released at once without
        // reading its body.
        response.Dispose();
        return FeedResult<object>.Success(new object());
    }

    /// <summary>The body's bytes and its content type, or <paramref name="defaultContentType"/> when none is given.</summary>
    protected async Task<FeedResult<T>> FetchBytesAsync<T>(string url, string apiToken, string defaultContentType,
        Func<byte[], string, T> build, CancellationToken ct)
        where T : class
    {
        var (response, failure) = await SendAsync(HttpMethod.Get, url, apiToken, null, ct).ConfigureAwait(false);
        if (response is null) return FeedResult<T>.Fail(failure!.Value.Status, failure.Value.Error);
        using (response)
        {
            try
            {
                var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                // MediaType drops header parameters, so "image/png; q=1" yields "image/png".
                // Exceptions thrown by build are not caught.
                return FeedResult<T>.Success(build(bytes, response.Content.Headers.ContentType?.MediaType ?? defaultContentType));
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                return FeedResult<T>.Fail(FeedStatus.NetworkError, ex.Message);
            }
        }
    }

    /// <summary>
    /// StringContent labels the body as application/json with a utf-8 charset.
    /// </summary>
    protected static HttpContent JsonContent<T>(T value, JsonTypeInfo<T> typeInfo)
        => new StringContent(JsonSerializer.Serialize(value, typeInfo), System.Text.Encoding.UTF8, "application/json");

    /// <summary>A successful response, or the status its failure maps to.</summary>
    private async Task<(HttpResponseMessage?, (FeedStatus Status, string Error)?)> SendAsync(
        HttpMethod method, string url, string apiToken, HttpContent? body, CancellationToken ct)
    {
        // Disposing the request also disposes its Content, so a body passed in cannot be reused
        // after this call.
        using var request = new HttpRequestMessage(method, url) { Content = body };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken);
        HttpResponseMessage response;
        // A TaskCanceledException while ct is not cancelled is HttpClient's own timeout, so it
        // counts as NetworkError. A malformed or relative url also lands here, through
        // UriFormatException or InvalidOperationException. Cancellation of ct itself propagates to
        // the caller.
        try
        {
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UriFormatException or InvalidOperationException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return (null, (FeedStatus.NetworkError, ex.Message));
        }
        // The caller takes ownership of a successful response and disposes it.
        if (response.IsSuccessStatusCode) return (response, null);
        // Example: 409 maps to Conflict, while 500 or 400 fall to BadResponse.
        var status = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => FeedStatus.Unauthorized,
            HttpStatusCode.Forbidden => FeedStatus.Forbidden,
            HttpStatusCode.NotFound => FeedStatus.NotFound,
            HttpStatusCode.Conflict => FeedStatus.Conflict,
            _ => FeedStatus.BadResponse,
        };
        // The failure text is only the numeric code, for example "HTTP 404". The body of a failed
        // response is never read.
        var error = $"HTTP {(int)response.StatusCode}";
        response.Dispose();
        return (null, (status, error));
    }
}
