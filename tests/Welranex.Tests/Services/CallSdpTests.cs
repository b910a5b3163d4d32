using SIPSorcery.Net;
using Welranex.Mobile.Services;

namespace Welranex.Tests.Services;

public class CallSdpTests
{
    [Fact]
    public void OfferCarriesAllCodecsAndNegotiatesToOpus()
    {
        var offer = CallSdp.BuildOffer().ToString();
        // Codec order is opus 111, G722 9, PCMU 0, then telephone-event at 48 kHz (102) and 8 kHz
        // (101).
        Assert.Contains("m=audio 40000 RTP/AVP 111 9 0 102 101\r\n", offer);
        // Negotiating our own offer picks opus with the 48 kHz event type.
        Assert.Equal(new CodecChoice("opus", 111, 48000, 102, 48000), CallSdp.Negotiate(offer));
    }

    [Fact]
    public void AnswerCarriesOnlyTheSharedCodec()
    {
        // The remote lists PCMU first, yet G722 wins: local preference decides, not remote order.
        var choice = CallSdp.Negotiate("m=audio 5000 RTP/AVP 0 9 101\r\na=rtpmap:101 telephone-event/8000\r\n");
        Assert.Equal(new CodecChoice("G722", 9, 8000, 101, 8000), choice);
        var answer = CallSdp.BuildAnswer(choice!, MediaStreamStatusEnum.SendRecv).ToString();
        // The answer carries only the chosen codec and its DTMF type.
        Assert.Contains("m=audio 40000 RTP/AVP 9 101\r\n", answer);
        Assert.Contains("a=sendrecv\r\n", answer);
    }

    [Theory]
    [InlineData("m=audio 5000 RTP/AVP 101 96 102\na=rtpmap:96 OPUS/48000/2\na=rtpmap:101 telephone-event/8000\na=rtpmap:102 telephone-event/48000", "OPUS", 96, 48000, 102, 48000)]
    [InlineData("m=audio 5000 RTP/AVP 9 110\na=rtpmap:110 telephone-event/48000", "G722", 9, 8000, 110, 48000)]
    [InlineData("m=audio 5000 RTP/AVP 96 0\na=rtpmap:96 opus/16000", "PCMU", 0, 8000, 101, 8000)]
    public void NegotiateUsesRemotePayloadTypesAndDtmfFallbacks(string sdp, string name, byte pt, int rate, byte dtmfPt, int dtmfRate) =>
        Assert.Equal(new CodecChoice(name, pt, rate, dtmfPt, dtmfRate), CallSdp.Negotiate(sdp));

    /// <summary>
    /// The current PCMU is kept at type 0 over opus. Once PCMU moves to type 96 it is dropped and
    /// G722 chosen.
    /// </summary>
    [Theory]
    [InlineData("m=audio 5000 RTP/AVP 111 0\na=rtpmap:111 opus/48000/2", "PCMU", 0)]
    [InlineData("m=audio 5000 RTP/AVP 9 96\na=rtpmap:96 PCMU/8000", "G722", 9)]
    public void NegotiateKeepsCurrentCodecOnlyAtSamePayloadType(string sdp, string name, byte pt) =>
        Assert.Equal((name, pt), CallSdp.Negotiate(sdp, new CodecChoice("PCMU", 0, 8000, 101, 8000)) is { } c ? (c.Name, c.PayloadType) : default);

    /// <summary>
    /// Cases: no supported codec, video only, and a second audio line that is never considered.
    /// </summary>
    [Theory]
    [InlineData("m=audio 5000 RTP/AVP 8 18\na=rtpmap:18 G729/8000")]
    [InlineData("v=0\nm=video 5000 RTP/AVP 96\na=rtpmap:96 opus/48000/2")]
    [InlineData("m=audio 5000 RTP/AVP 8\nm=audio 5002 RTP/AVP 0")]
    public void NegotiateReturnsNullWhenNoCodecIsShared(string sdp) => Assert.Null(CallSdp.Negotiate(sdp));
}
