using System.Text;
using Welranex.Tunnel.Protocol;

namespace Welranex.Tests.Tunnel;

public class TunnelConnectionTests
{
    private static readonly HelloMessage Hello = new() { Role = TunnelRole.Mobile, Tenant = "1", Identity = "201" };

    /// <summary>Reads the client's HELLO, answers with one frame, and returns the server's reader and writer.</summary>
    internal static async Task<(TunnelFrameReader, TunnelFrameWriter, TunnelConnection)> HandshakeAsync(
        TunnelFrameType replyType, string replyJson)
    {
        var (client, server) = TestLink.Create();
        var reader = new TunnelFrameReader(server);
        var writer = new TunnelFrameWriter(server);
        var connecting = TunnelConnection.ConnectAsync(client, Hello);
        var hello = await reader.ReadAsync();
        Assert.Equal(TunnelFrameType.Hello, hello!.Value.Type);
        var json = Encoding.UTF8.GetString(hello.Value.Payload.Span);
        Assert.Contains("\"role\":\"mobile\"", json);
        Assert.Contains("\"ver\":2", json);
        await writer.WriteAsync(TunnelFrame.Control(replyType, Encoding.UTF8.GetBytes(replyJson)));
        return (reader, writer, await connecting);
    }

    [Fact]
    public async Task Accepted_handshake_applies_session_and_heartbeat()
    {
        var (_, _, conn) = await HandshakeAsync(TunnelFrameType.HelloAck, """{"ok":true,"sessionId":"s-1","heartbeatSec":7}""");
        Assert.Equal("s-1", conn.SessionId);
        Assert.Equal(7, conn.HeartbeatSeconds);
        await conn.DisposeAsync();
    }

    [Theory]
    [InlineData(TunnelFrameType.HelloAck, """{"ok":false,"error":"unknown device"}""", "Handshake rejected: unknown device")]
    [InlineData(TunnelFrameType.Error, """{"code":"E_AUTH","message":"bad cert"}""", "Handshake error: E_AUTH bad cert")]
    [InlineData(TunnelFrameType.HelloAck, "{not json", "Malformed HELLO_ACK.")]
    [InlineData(TunnelFrameType.Pong, "", "Expected HELLO_ACK, got Pong.")]
    public async Task Refused_handshake_throws_with_the_servers_reason(TunnelFrameType type, string json, string message)
    {
        var ex = await Assert.ThrowsAsync<TunnelException>(() => HandshakeAsync(type, json));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public async Task Sip_flows_both_ways_and_pings_are_answered()
    {
        var (reader, writer, conn) = await HandshakeAsync(TunnelFrameType.HelloAck, """{"ok":true,"sessionId":"s"}""");
        var sip = new TaskCompletionSource<string>();
        conn.SipReceived += m => sip.TrySetResult(Encoding.UTF8.GetString(m.Span));
        _ = conn.RunAsync();

        await writer.WriteAsync(TunnelFrame.Sip(Encoding.UTF8.GetBytes("OPTIONS sip:201 SIP/2.0\r\n\r\n")));
        Assert.StartsWith("OPTIONS", await sip.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        await conn.SendSipAsync(Encoding.UTF8.GetBytes("REGISTER sip:x SIP/2.0\r\n\r\n"));
        var up = await reader.ReadAsync();
        Assert.Equal(TunnelFrameType.Sip, up!.Value.Type);
        Assert.StartsWith("REGISTER", Encoding.UTF8.GetString(up.Value.Payload.Span));

        await writer.WriteAsync(TunnelFrame.Control(TunnelFrameType.Ping, new byte[] { 9, 8 }));
        var pong = await reader.ReadAsync();
        Assert.Equal(TunnelFrameType.Pong, pong!.Value.Type);
        Assert.Equal(new byte[] { 9, 8 }, pong.Value.Payload.ToArray());
        await conn.DisposeAsync();
    }

    [Fact]
    public async Task A_peer_that_never_pongs_closes_the_link()
    {
        var (_, _, conn) = await HandshakeAsync(TunnelFrameType.HelloAck, """{"ok":true,"sessionId":"s","heartbeatSec":1}""");
        var closed = new TaskCompletionSource();
        conn.Closed += () => closed.TrySetResult();
        _ = conn.RunAsync();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await conn.DisposeAsync();
    }

    [Fact]
    public async Task Writer_refuses_a_payload_over_65535_bytes()
    {
        using var writer = new TunnelFrameWriter(new MemoryStream());
        await Assert.ThrowsAsync<ArgumentException>(async () => await writer.WriteAsync(TunnelFrame.Media(1, new byte[65536])));
    }

    [Fact]
    public void Control_json_keeps_defaults_and_rejects_bad_input()
    {
        var open = TunnelControl.Deserialize<MediaOpen>("""{"streamId":3,"codec":"PCMU"}"""u8);
        Assert.Equal(("audio", 20, (ushort)3), (open!.Kind, open.Ptime, open.StreamId));
        Assert.Equal(2, TunnelControl.Deserialize<HelloMessage>("""{"role":"sbc"}"""u8)!.Ver);
        Assert.Equal(5060, TunnelControl.Deserialize<SbcStatus>("{}"u8)!.LanPort);
        Assert.Equal(200, TunnelControl.Deserialize<SbcAdminCommand>("""{"id":"1","action":"journal"}"""u8)!.Lines);

        Assert.Null(TunnelControl.Deserialize<MediaOpen>("""{"streamId":3}"""u8));
        Assert.Null(TunnelControl.Deserialize<HelloMessage>("""{"role":"phone"}"""u8));
        Assert.Null(TunnelControl.Deserialize<HelloAck>("[1,"u8));
    }

    [Fact]
    public void Frame_header_is_big_endian_and_keeps_unknown_types()
    {
        var buf = new byte[6];
        new FrameHeader(TunnelFrameType.Media, FrameFlags.None, 0x0102, 0x0304).WriteTo(buf);
        Assert.Equal(new byte[] { 7, 0, 1, 2, 3, 4 }, buf);
        var parsed = FrameHeader.Parse(new byte[] { 14, 0, 0, 5, 0, 0 });
        Assert.Equal(((TunnelFrameType)14, (ushort)5), (parsed.Type, parsed.StreamId));
    }
}
