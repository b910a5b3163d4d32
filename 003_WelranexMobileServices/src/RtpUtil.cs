using System.Buffers.Binary;

namespace Welranex.Mobile.Services;

/// <summary>RTP packet building and header parsing (RFC 3550), and RTCP detection on a muxed port (RFC 5761).</summary>
public static class RtpUtil
{
    private const int HeaderSize = 12;

    /// <summary>PayloadOffset is where the payload starts, after the CSRCs and any header extension.</summary>
    public readonly record struct RtpHeader(byte PayloadType, int PayloadOffset);

    public static byte[] BuildPacket(byte pt, bool marker, ushort seq, uint ts, uint ssrc, byte[] payload)
    {
        var packet = new byte[HeaderSize + payload.Length];
        packet[0] = 0x80; // version 2, no padding, no extension, no CSRCs
        packet[1] = (byte)((marker ? 0x80 : 0) | (pt & 0x7F));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), seq);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), ts);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), ssrc);
        payload.CopyTo(packet, HeaderSize);
        return packet;
    }

    /// <summary>RTCP packet types 200-204 sit where RTP's marker bit and payload type are.</summary>
    public static bool IsRtcp(ReadOnlySpan<byte> packet)
        => packet.Length >= 2 && packet[1] is >= 200 and <= 204;

    public static bool TryParseHeader(ReadOnlySpan<byte> packet, out RtpHeader header)
    {
        header = default;
        if (packet.Length < HeaderSize || packet[0] >> 6 != 2) return false;
        int offset = HeaderSize + 4 * (packet[0] & 0x0F);
        if ((packet[0] & 0x10) != 0)
        {
            if (packet.Length < offset + 4) return false;
            offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
        }
        if (packet.Length < offset) return false;
        header = new RtpHeader((byte)(packet[1] & 0x7F), offset);
        return true;
    }
}
