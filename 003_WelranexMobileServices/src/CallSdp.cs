using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using SIPSorcery.Net;

namespace Welranex.Mobile.Services;

/// <summary>
/// One audio codec to negotiate with the voice bridge: name (as it appears in SDP),
/// RTP payload type, clock rate. <see cref="DtmfPayloadType"/> is the payload type
/// for telephone-event on this call, with its clock rate.
/// </summary>
public sealed record CodecChoice(string Name, byte PayloadType, int ClockRate,
    byte DtmfPayloadType, int DtmfClockRate);

/// <summary>
/// Build and negotiate the call SDP locally (no SIPSorcery parser round-trip).
/// </summary>
public static class CallSdp
{
    /// <summary>Preference order when both peers offer (PCMU third so it stays usable as a quality fallback).</summary>
    private static readonly string[] Preference = ["OPUS", "G722", "PCMU"];

    /// <summary>
    /// G722 and PCMU share telephone-event 101 at 8000, while Opus uses 102 at 48000. A full offer
    /// therefore carries two telephone-event formats.
    /// </summary>
    private static readonly CodecChoice[] Offered =
    [
        new("opus", 111, 48000, 102, 48000),
        new("G722", 9, 8000, 101, 8000),
        new("PCMU", 0, 8000, 101, 8000),
    ];

    /// <summary>Offers all supported codecs, or only the current one when given.</summary>
    public static SDP BuildOffer(MediaStreamStatusEnum direction = MediaStreamStatusEnum.None,
        CodecChoice? current = null) =>
        Build(current is null ? Offered : [current], direction);

    /// <summary>Exactly one audio codec.</summary>
    public static SDP BuildAnswer(CodecChoice choice, MediaStreamStatusEnum direction = MediaStreamStatusEnum.None) =>
        Build([choice], direction);

    private static SDP Build(IReadOnlyList<CodecChoice> codecs, MediaStreamStatusEnum direction)
    {
        var formats = new List<SDPAudioVideoMediaFormat>();
        foreach (var c in codecs)
        {
            // Opus is always declared as 48000 with 2 channels and in-band FEC. Other codecs are
            // declared as 8000 mono whatever their ClockRate is.
            formats.Add(c.Name.Equals("opus", System.StringComparison.OrdinalIgnoreCase)
                ? new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, c.PayloadType, "opus", 48000, 2, "useinbandfec=1")
                : new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, c.PayloadType, c.Name, 8000, 1, null));
        }

        // Only one telephone-event is added per distinct (payload type, rate) pair, so codecs that
        // share 101/8000 do not repeat it.
        foreach (var dtmf in codecs.Select(c => (c.DtmfPayloadType, c.DtmfClockRate)).Distinct())
            formats.Add(new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, dtmf.DtmfPayloadType, "telephone-event", dtmf.DtmfClockRate, 1, "0-15"));

        var sdp = new SDP(IPAddress.Loopback)
        {
            SessionId = "0",
            SessionName = "-",
            Connection = new SDPConnectionInformation(IPAddress.Loopback),
        };

        var media = new SDPMediaAnnouncement(SDPMediaTypesEnum.audio, 40000, formats)
        {
            MediaStreamStatus = direction,
        };
        // RTCP shares the RTP port.
        media.AddExtra("a=rtcp-mux");
        sdp.Media.Add(media);

        return sdp;
    }

    /// <summary>
    /// Pick the call's codec out of a remote SDP: prefer the current codec (so
    /// renegotiation is a no-op), else Opus → G.722 → PCMU; dynamic payload types matter —
    /// both directions use the offered value. Null if the remote offers none of ours.
    /// </summary>
    public static CodecChoice? Negotiate(string sdp, CodecChoice? current = null)
    {
        var formats = ParseAudioFormats(sdp);
        // This returns null when there is no m=audio section or none of its payload types could be
        // named.
        if (formats.Count == 0)
            return null;

        (byte Pt, string Name, int Rate)? FirstMatch(System.Func<(byte Pt, string Name, int Rate), bool> match)
        {
            foreach (var f in formats)
            {
                if (match(f))
                    return f;
            }
            return null;
        }

        (byte Pt, string Name, int Rate)? codec =
            (current is null ? null : FirstMatch(f => Matches(f, current.Name) && f.Pt == current.PayloadType))
            ?? Preference.Select(name => FirstMatch(f => Matches(f, name))).FirstOrDefault(f => f is not null);
        // The current codec is kept only if the remote uses the same name and payload type.
        // Otherwise the local preference decides, not the remote's order. For example, a remote
        // offering PCMU then G722 yields G722.
        if (codec is not { } chosen)
            return null;

        // DTMF prefers a telephone-event at the chosen codec's rate, then any telephone-event,
        // then 101 at that rate. For example, Opus plus only telephone-event/8000 at 101 gives
        // (101, 8000).
        var dtmf = FirstMatch(f => f.Name.Equals("telephone-event", System.StringComparison.OrdinalIgnoreCase) && f.Rate == chosen.Rate)
            ?? FirstMatch(f => f.Name.Equals("telephone-event", System.StringComparison.OrdinalIgnoreCase))
            ?? ((byte)101, "telephone-event", chosen.Rate);

        // The name keeps the remote's spelling, such as "OPUS". Build compares it
        // case-insensitively.
        return new CodecChoice(chosen.Name, chosen.Pt, chosen.Rate, dtmf.Pt, dtmf.Rate);
    }

    /// <summary>
    /// Opus counts only at 48000. Other names match at any rate.
    /// </summary>
    private static bool Matches((byte Pt, string Name, int Rate) f, string name) =>
        f.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase)
        && (!name.Equals("opus", System.StringComparison.OrdinalIgnoreCase) || f.Rate == 48000);

    /// <summary>
    /// Offered audio formats from the SDP's first <c>m=audio</c> section only (up to the
    /// next <c>m=</c>) — rtpmap lines get attached to the section that precedes them.
    /// </summary>
    internal static List<(byte Pt, string Name, int Rate)> ParseAudioFormats(string sdp)
    {
        // This accepts both LF and CRLF line endings.
        var lines = sdp.Split('\n').Select(l => l.TrimEnd('\r').Trim()).ToList();
        var start = lines.FindIndex(l => l.StartsWith("m=audio ", System.StringComparison.Ordinal));
        if (start < 0)
            return [];
        var next = lines.FindIndex(start + 1, l => l.StartsWith("m=", System.StringComparison.Ordinal));
        var section = lines.Skip(start).Take((next < 0 ? lines.Count : next) - start).ToList();

        var rtpmap = new Dictionary<byte, (string Name, int Rate)>();
        foreach (var line in section.Where(l => l.StartsWith("a=rtpmap:", System.StringComparison.Ordinal)))
        {
            var body = line["a=rtpmap:".Length..];
            var sp = body.IndexOf(' ');
            // Lines with a missing or non-byte payload type (above 255) are skipped.
            if (sp <= 0 || !byte.TryParse(body[..sp], out var pt))
                continue;
            // For example, "opus/48000/2" splits into name, rate and channels, and the channels
            // are ignored. A later rtpmap for the same payload type overwrites an earlier one.
            var codec = body[(sp + 1)..].Split('/');
            if (codec.Length >= 2 && int.TryParse(codec[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rate))
                rtpmap[pt] = (codec[0], rate);
        }

        var formats = new List<(byte Pt, string Name, int Rate)>();
        // The result follows the m-line order, not the rtpmap order.
        foreach (var token in section[0].Split(' ').Skip(3)) // "m=audio <port> <proto> <pt>…"
        {
            if (!byte.TryParse(token, out var pt))
                continue;
            // Without an rtpmap, only the static types 0, 8 and 9 get default names. Other
            // unmapped types are dropped.
            if (rtpmap.TryGetValue(pt, out var codec))
                formats.Add((pt, codec.Name, codec.Rate));
            else if (pt == 0)
                formats.Add((0, "PCMU", 8000));
            else if (pt == 8)
                formats.Add((8, "PCMA", 8000));
            else if (pt == 9)
                formats.Add((9, "G722", 8000));
        }

        return formats;
    }
}
