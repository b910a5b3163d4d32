/*
 * Feeds JSON payloads straight to ChatLiveConnection's static parsers without any connection.
 * Well-formed camelCase events must map to their fields, and placeholder or incomplete payloads
 * must give null.
 */
using System.Text.Json;
using Welranex.Mobile.Services;

namespace Welranex.Tests.Clients;

public class ChatLiveConnectionTests
{
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Hub_events_are_read_from_camel_case_json()
    {
        var m = ChatLiveConnection.ParseMessagePosted(Json("""{"conversationId":7,"messageId":3,"fromExtension":"202","body":"hi","sentAt":"2026-12-13T10:00:00Z"}"""));
        Assert.Equal((7L, 3L, "202", "hi"), (m!.ConversationId, m.MessageId, m.FromExtension, m.Body));
        Assert.Equal(7, ChatLiveConnection.ParseConversationChanged(Json("""{"conversationId":7}""")));
        var call = ChatLiveConnection.ParseCallState(Json("""{"tenantId":1,"extension":"201","state":"ringing","partyNumber":"202"}"""));
        Assert.Equal(("201", "ringing", "202"), (call!.Extension, call.State, call.PartyNumber));
    }

    [Fact]
    public void Placeholder_or_malformed_payloads_are_dropped()
    {
        // A conversation id of 0, a call state with no state field, and an SMS status whose
        // chatMessageId is the string "x" all parse to null.
        Assert.Null(ChatLiveConnection.ParseConversationChanged(Json("""{"conversationId":0}""")));
        Assert.Null(ChatLiveConnection.ParseCallState(Json("""{"extension":"201"}""")));
        Assert.Null(ChatLiveConnection.ParseSmsStatus(Json("""{"conversationId":4,"chatMessageId":"x"}""")));
    }
}
