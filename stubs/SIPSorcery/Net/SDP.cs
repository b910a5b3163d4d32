// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 CallSdp.cs, TunnelMediaSession.cs, TunnelSession.cs). Not the real SIPSorcery code.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum
{
    audio,
}

/// <summary>Stream direction; <see cref="None"/> writes no direction attribute.</summary>
public enum MediaStreamStatusEnum
{
    SendRecv,
    SendOnly,
    RecvOnly,
    Inactive,
    None,
}

public enum SetDescriptionResultEnum
{
    OK,
    AudioIncompatible,
}

/// <summary>An RTP telephone event (no members are read by the callers).</summary>
public sealed class RTPEvent;

/// <summary>An RTP packet header (no members are read by the callers).</summary>
public sealed class RTPHeader;

/// <summary>The c= line: where the media is sent.</summary>
public sealed class SDPConnectionInformation(IPAddress connectionAddress)
{
    internal IPAddress ConnectionAddress { get; } = connectionAddress;
}

/// <summary>One payload format of a media section: its m= payload id, a=rtpmap and optional a=fmtp.</summary>
public sealed class SDPAudioVideoMediaFormat(
    SDPMediaTypesEnum kind, int id, string name, int clockRate, int channels, string? fmtp)
{
    internal SDPMediaTypesEnum Kind { get; } = kind;
    internal int ID { get; } = id;
    internal string Name { get; } = name;
    internal int ClockRate { get; } = clockRate;
    internal int Channels { get; } = channels;
    internal string? Fmtp { get; } = fmtp;
}

/// <summary>One m= section.</summary>
public sealed class SDPMediaAnnouncement(SDPMediaTypesEnum media, int port, List<SDPAudioVideoMediaFormat> formats)
{
    private readonly List<string> _extras = [];

    public MediaStreamStatusEnum MediaStreamStatus { internal get; set; } = MediaStreamStatusEnum.SendRecv;

    /// <summary>Adds a whole attribute line, e.g. "a=rtcp-mux", written after the formats.</summary>
    public void AddExtra(string attribute) => _extras.Add(attribute);

    internal void Write(StringBuilder sb)
    {
        sb.Append("m=").Append(media).Append(' ').Append(port.ToString(CultureInfo.InvariantCulture)).Append(" RTP/AVP");
        foreach (var f in formats)
            sb.Append(' ').Append(f.ID.ToString(CultureInfo.InvariantCulture));
        sb.Append(SDP.CRLF);

        foreach (var f in formats)
        {
            sb.Append("a=rtpmap:").Append(f.ID.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(f.Name).Append('/').Append(f.ClockRate.ToString(CultureInfo.InvariantCulture));
            // Channel count is only written for multi-channel audio (RFC 4566 section 6).
            if (f.Kind == SDPMediaTypesEnum.audio && f.Channels > 1)
                sb.Append('/').Append(f.Channels.ToString(CultureInfo.InvariantCulture));
            sb.Append(SDP.CRLF);
            if (!string.IsNullOrEmpty(f.Fmtp))
                sb.Append("a=fmtp:").Append(f.ID.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(f.Fmtp).Append(SDP.CRLF);
        }

        foreach (var extra in _extras)
            sb.Append(extra).Append(SDP.CRLF);

        var direction = MediaStreamStatus switch
        {
            MediaStreamStatusEnum.SendRecv => "a=sendrecv",
            MediaStreamStatusEnum.SendOnly => "a=sendonly",
            MediaStreamStatusEnum.RecvOnly => "a=recvonly",
            MediaStreamStatusEnum.Inactive => "a=inactive",
            _ => null,
        };
        if (direction is not null)
            sb.Append(direction).Append(SDP.CRLF);
    }
}

/// <summary>A session description; <see cref="ToString"/> gives its SDP text (RFC 4566).</summary>
public sealed class SDP(IPAddress address)
{
    internal const string CRLF = "\r\n";

    public string SessionId { get; set; } = Random.Shared.Next(1, int.MaxValue).ToString(CultureInfo.InvariantCulture);
    public string SessionName { get; set; } = "-";
    public SDPConnectionInformation? Connection { get; set; }
    public List<SDPMediaAnnouncement> Media { get; } = [];

    /// <summary>Set for a parsed description: its text, returned verbatim by <see cref="ToString"/>.</summary>
    private string? _text;

    /// <summary>
    /// Wraps received SDP text. Only the text and the stream direction are read back (callers
    /// negotiate from the text), so <see cref="Media"/> stays empty.
    /// </summary>
    public static SDP ParseSDPDescription(string sdpText)
    {
        if (!sdpText.TrimStart().StartsWith("v=", StringComparison.Ordinal))
            throw new FormatException("Not an SDP description.");
        return new SDP(IPAddress.Any) { _text = sdpText };
    }

    /// <summary>
    /// The direction of the first audio stream: its a=sendrecv/sendonly/recvonly/inactive, else the
    /// session-level one, else SendRecv; a c= address of 0.0.0.0 (RFC 2543 hold) reads as Inactive.
    /// </summary>
    public MediaStreamStatusEnum GetMediaStreamStatus(SDPMediaTypesEnum kind = SDPMediaTypesEnum.audio)
    {
        if (_text is null)
        {
            var m = Media.FirstOrDefault();
            return m is null || m.MediaStreamStatus == MediaStreamStatusEnum.None ? MediaStreamStatusEnum.SendRecv : m.MediaStreamStatus;
        }
        MediaStreamStatusEnum? session = null, media = null;
        bool inAudio = false, seenMedia = false, nullAddress = false;
        foreach (var raw in _text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                if (inAudio) break;
                seenMedia = true;
                inAudio = line.StartsWith("m=" + kind + " ", StringComparison.Ordinal);
                continue;
            }
            if (seenMedia && !inAudio) continue;
            if (line.StartsWith("c=", StringComparison.Ordinal) && line.EndsWith(" 0.0.0.0", StringComparison.Ordinal)) nullAddress = true;
            MediaStreamStatusEnum? dir = line switch
            {
                "a=sendrecv" => MediaStreamStatusEnum.SendRecv,
                "a=sendonly" => MediaStreamStatusEnum.SendOnly,
                "a=recvonly" => MediaStreamStatusEnum.RecvOnly,
                "a=inactive" => MediaStreamStatusEnum.Inactive,
                _ => null,
            };
            if (dir is null) continue;
            if (inAudio) media = dir; else session = dir;
        }
        return nullAddress ? MediaStreamStatusEnum.Inactive : media ?? session ?? MediaStreamStatusEnum.SendRecv;
    }

    public override string ToString()
    {
        if (_text is not null) return _text;
        var sb = new StringBuilder();
        sb.Append("v=0").Append(CRLF);
        sb.Append("o=- ").Append(SessionId).Append(" 0 IN ").Append(AddressType(address)).Append(' ').Append(address).Append(CRLF);
        sb.Append("s=").Append(string.IsNullOrEmpty(SessionName) ? "-" : SessionName).Append(CRLF);
        if (Connection is not null)
            sb.Append("c=IN ").Append(AddressType(Connection.ConnectionAddress)).Append(' ').Append(Connection.ConnectionAddress).Append(CRLF);
        sb.Append("t=0 0").Append(CRLF);
        foreach (var m in Media)
            m.Write(sb);
        return sb.ToString();
    }

    private static string AddressType(IPAddress a) =>
        a.AddressFamily == AddressFamily.InterNetworkV6 ? "IP6" : "IP4";
}
