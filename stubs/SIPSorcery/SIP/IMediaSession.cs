// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 TunnelMediaSession.cs). Not the real SIPSorcery code.
using System.Net;
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App;

/// <summary>Whether a session description is an offer or an answer.</summary>
public enum SdpType
{
    answer,
    offer,
}

/// <summary>The media side of a call as the SIP user agent drives it.</summary>
public interface IMediaSession
{
    bool HasAudio { get; }
    bool HasVideo { get; }
    bool HasText { get; }
    bool IsClosed { get; }

    SDP? RemoteDescription { get; }

    event Action<string>? OnRtpClosed;
    event Action<IPEndPoint, RTPEvent, RTPHeader>? OnRtpEvent;
    event Action<SDPMediaTypesEnum>? OnTimeout;

    SDP CreateOffer(IPAddress? connectionAddress = null);
    SDP CreateAnswer(IPAddress? connectionAddress = null);
    SetDescriptionResultEnum SetRemoteDescription(SdpType sdpType, SDP sessionDescription);

    Task Start();
    void SetMediaStreamStatus(SDPMediaTypesEnum kind, MediaStreamStatusEnum status);
    Task SendDtmf(byte tone, CancellationToken ct);
    void Close(string? reason);
}
