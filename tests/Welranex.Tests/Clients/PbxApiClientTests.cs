/*
 * Unit tests for PbxApiClient, with answers from StubHandler. HTTP error codes must map to
 * FeedStatus values with Ok false, and a feed request must carry the token as a bearer header and
 * read camelCase JSON. An unparsable body, a thrown HttpRequestException and a 204 reply each get
 * their own result, and audio downloads keep or default the content type.
 */
using System.Net;
using Welranex.Mobile.Services;

namespace Welranex.Tests.Clients;

public class PbxApiClientTests
{
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, FeedStatus.Unauthorized)]
    [InlineData(HttpStatusCode.Forbidden, FeedStatus.Forbidden)]
    [InlineData(HttpStatusCode.NotFound, FeedStatus.NotFound)]
    [InlineData(HttpStatusCode.Conflict, FeedStatus.Conflict)]
    [InlineData(HttpStatusCode.InternalServerError, FeedStatus.BadResponse)]
    public async Task Http_failures_map_to_a_status(HttpStatusCode code, FeedStatus expected)
    {
        // Every request gets a bare response with the tested code; 500 is expected to map to
        // BadResponse.
        var api = new PbxApiClient(new StubHandler((_, _) => new HttpResponseMessage(code)));
        var result = await api.GetDirectoryAsync("http://pbx", "tok");
        Assert.Equal((expected, false), (result.Status, result.Ok));
    }

    [Fact]
    public async Task A_feed_sends_the_bearer_token_and_reads_camel_case_json()
    {
        var handler = new StubHandler((_, _) => StubHandler.Json("""[{"extension":"202","displayName":"Bob"}]"""));
        var result = await new PbxApiClient(handler).GetDirectoryAsync("http://pbx", "tok");
        Assert.True(result.Ok);
        // Presence is missing from the JSON and reads as "offline".
        Assert.Equal(("202", "Bob", "offline"), (result.Value![0].Extension, result.Value[0].DisplayName, result.Value[0].Presence));
        Assert.Equal("Bearer tok", handler.Seen[0].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task Unparsable_body_unreachable_host_and_no_content_success()
    {
        var garbage = new PbxApiClient(new StubHandler((_, _) => StubHandler.Json("<html>")));
        // A non-JSON body on a successful reply gives BadResponse.
        Assert.Equal(FeedStatus.BadResponse, (await garbage.GetBlfAsync("http://pbx", "t")).Status);

        var down = new PbxApiClient(new StubHandler((_, _) => throw new HttpRequestException("refused")));
        // The transport exception is reported as NetworkError instead of escaping the call.
        Assert.Equal(FeedStatus.NetworkError, (await down.GetMeAsync("http://pbx", "t")).Status);

        var noContent = new PbxApiClient(new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.NoContent)));
        // A 204 with no body still counts as success for a delete.
        Assert.True((await noContent.DeleteVoicemailAsync("http://pbx", "t", "v1")).Ok);
    }

    [Fact]
    public async Task Audio_keeps_the_servers_content_type_or_defaults_to_wav()
    {
        var typed = new PbxApiClient(new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent([1, 2, 3]) { Headers = { ContentType = new("audio/mpeg") } },
        }));
        var audio = await typed.GetVoicemailAudioAsync("http://pbx", "t", "v 1");
        Assert.Equal(("audio/mpeg", 3), (audio.Value!.ContentType, audio.Value.Bytes.Length));

        var untyped = new PbxApiClient(new StubHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([9]) }));
        // With no Content-Type header the audio is labelled audio/wav.
        Assert.Equal("audio/wav", (await untyped.GetRecordingAudioAsync("http://pbx", "t", 4)).Value!.ContentType);
    }
}
