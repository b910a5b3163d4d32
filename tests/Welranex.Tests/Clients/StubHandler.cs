/*
 * An HttpMessageHandler for the client tests. Each request's body is read as text and recorded
 * with the request in Seen, then the answer function builds the response from both.
 */
using System.Net;
using System.Text;

namespace Welranex.Tests.Clients;

/// <summary>Answers each request through a function of the request, and keeps the requests seen.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content is recorded with an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Seen.Add((request, body));
        return answer(request, body);
    }

    /// <summary>
    /// Builds a UTF-8 application/json response with status 200 unless another status is given.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
