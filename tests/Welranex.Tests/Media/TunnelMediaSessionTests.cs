/*
 * Tests TunnelMediaSession over a tunnel connection from a handshake helper, where the test side
 * writes control and media frames and reads what the session sends. FakeAudio supplies 640-byte
 * silent frames every 20 ms and records the frames it plays. NextMediaAsync and DrainAsync read
 * the tunnel and skip non-media frames, so checks can wait for the next packet or for outbound
 * media to stop. The single test walks through stream selection by call id, playback, DTMF, mute
 * and a switch to SendOnly.
 */
using System.Text;
using SIPSorcery.Net;
using Welranex.Mobile.Services;
using Welranex.Tests.Tunnel;
using Welranex.Tunnel.Protocol;

namespace Welranex.Tests.Media;

public class TunnelMediaSessionTests
{
    /// <summary>Stands in for the sound card: a 20 ms capture clock while started, played frames kept.</summary>
    private sealed class FakeAudio : ICallAudio
    {
        private CancellationTokenSource? _cts;
        public readonly List<byte[]> Played = [];

        public Task StartAsync(Action<byte[]> onCaptured, CancellationToken ct = default)
        {
            var cts = _cts = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    onCaptured(new byte[640]);
                    await Task.Delay(20);
                }
            });
            return Task.CompletedTask;
        }

        public void Play(byte[] pcm) { lock (Played) Played.Add(pcm); }
        public Task StopAsync() { _cts?.Cancel(); return Task.CompletedTask; }
    }

    /// <summary>
    /// Returns the next media frame, or null when none arrives within ms milliseconds; other frame
    /// types are skipped.
    /// </summary>
    private static async Task<TunnelFrame?> NextMediaAsync(TunnelFrameReader reader, int ms)
    {
        using var cts = new CancellationTokenSource(ms);
        try
        {
            while (true)
            {
                var f = await reader.ReadAsync(cts.Token);
                if (f is { Type: TunnelFrameType.Media }) return f;
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>Reads media until none has come for a while, and returns the last packet.</summary>
    private static async Task<byte[]?> DrainAsync(TunnelFrameReader reader)
    {
        // Stops at the first 300 ms gap, and stays null if nothing came at all.
        byte[]? last = null;
        while (await NextMediaAsync(reader, 300) is { } f) last = f.Payload.ToArray();
        return last;
    }

    /// <summary>
    /// Sends a MediaOpen control frame that announces a stream id for a call id, with PCMU as the
    /// codec.
    /// </summary>
    private static ValueTask OpenAsync(TunnelFrameWriter writer, ushort stream, string callId)
        => writer.WriteAsync(TunnelFrame.Control(TunnelFrameType.MediaOpen,
            Encoding.UTF8.GetBytes($$"""{"streamId":{{stream}},"callId":"{{callId}}","codec":"PCMU"}""")));

    [Fact]
    public async Task Media_flows_on_the_stream_of_its_own_call_with_dtmf_mute_and_hold()
    {
        var (reader, writer, conn) = await TunnelConnectionTests.HandshakeAsync(TunnelFrameType.HelloAck, """{"ok":true,"sessionId":"m"}""");
        // RunAsync is started without being awaited, so the connection keeps reading frames
        // throughout the test.
        _ = conn.RunAsync();
        var audio = new FakeAudio();
        var media = new TunnelMediaSession(conn, audio) { SipCallId = "call-1" };
        // Payload type 0 is used for PCMU and 101 for DTMF events, matching the checks on the
        // second RTP header byte below.
        var pcmu = new CodecChoice("PCMU", 0, 8000, 101, 8000);
        Assert.Equal(SetDescriptionResultEnum.OK, media.SetRemoteDescription(SIPSorcery.SIP.App.SdpType.answer,
            CallSdp.BuildAnswer(pcmu, MediaStreamStatusEnum.SendRecv)));
        await media.Start();

        // A stream for another call is opened first. The session must send only on stream 4, whose
        // call id matches SipCallId.
        await OpenAsync(writer, 9, "other-call");
        await OpenAsync(writer, 4, "call-1");
        var sent = await NextMediaAsync(reader, 3000);
        Assert.Equal(4, sent!.Value.StreamId);
        // The low seven bits of RTP byte 1 are the payload type, which is 0 for PCMU.
        Assert.Equal(0, sent.Value.Payload.Span[1] & 0x7F);

        await writer.WriteAsync(TunnelFrame.Media(4, RtpUtil.BuildPacket(0, false, 1, 160, 7, new byte[160])));
        // The packet on stream 9 belongs to the other call, so only the stream 4 packet is played,
        // giving exactly one 640-byte frame.
        await writer.WriteAsync(TunnelFrame.Media(9, RtpUtil.BuildPacket(0, false, 1, 160, 8, new byte[160])));
        await DrainAsync(reader);
        Assert.Equal(640, Assert.Single(audio.Played).Length);

        var dtmf = media.SendDtmf(5, CancellationToken.None);
        byte[] tone;
        // Voice packets keep coming alongside the DTMF, so reading continues until a packet
        // carries payload type 101.
        do tone = (await NextMediaAsync(reader, 2000))!.Value.Payload.ToArray();
        while ((tone[1] & 0x7F) != 101);
        await dtmf;
        // The first DTMF packet has the marker bit (0x80) set, and its first payload byte, right
        // after the 12-byte header, holds event 5.
        Assert.Equal((0x80 | 101, 5), (tone[1], (int)tone[12]));

        media.MicrophoneMuted = true;
        // Draining first discards packets that were queued before the mute took effect.
        await DrainAsync(reader);
        Assert.Null(await NextMediaAsync(reader, 300));
        media.MicrophoneMuted = false;
        Assert.NotNull(await NextMediaAsync(reader, 2000));

        // After the switch to SendOnly and a drain, no outbound media may arrive within 300 ms,
        // and the new packet on stream 4 must not be played.
        media.SetMediaStreamStatus(SDPMediaTypesEnum.audio, MediaStreamStatusEnum.SendOnly);
        await DrainAsync(reader);
        await writer.WriteAsync(TunnelFrame.Media(4, RtpUtil.BuildPacket(0, false, 2, 320, 7, new byte[160])));
        Assert.Null(await NextMediaAsync(reader, 300));
        Assert.Single(audio.Played);

        media.Close("done");
        await conn.DisposeAsync();
    }
}
