/*
 * Defines the frame vocabulary and the six-byte header codec that the reader and writer share.
 * TunnelFrame holds one decoded frame. Its factory helpers put control and SIP frames on stream 0
 * and media frames on a caller-chosen stream. FrameHeader converts between the header bytes and
 * its four fields.
 */
using System.Buffers.Binary;

namespace Welranex.Tunnel.Protocol;

/// <summary>
/// Each value is the header's first byte; the numbering skips 14.
/// </summary>
public enum TunnelFrameType : byte
{
    Hello = 1,
    HelloAck = 2,
    Ping = 3,
    Pong = 4,
    Sip = 5,
    MediaOpen = 6,
    Media = 7,
    MediaClose = 8,
    Resume = 9,
    ResumeAck = 10,
    Bye = 11,
    SbcStatus = 12,
    MediaStats = 13,
    Error = 15,
    TcpOpen = 16,
    TcpData = 17,
    TcpClose = 18,
    FileRequest = 19,
    FileData = 20,
    FileClose = 21,
    SbcAdminCommand = 22,
    SbcAdminResult = 23,
    SbcLogBatch = 24,
    SbcLogAck = 25,
}

[Flags]
public enum FrameFlags : byte
{
    None = 0,
}

public readonly record struct TunnelFrame(
    TunnelFrameType Type,
    ushort StreamId,
    ReadOnlyMemory<byte> Payload,
    FrameFlags Flags = FrameFlags.None)
{
    public static TunnelFrame Control(TunnelFrameType type, ReadOnlyMemory<byte> payload = default)
        => new(type, 0, payload);

    public static TunnelFrame Sip(ReadOnlyMemory<byte> sipMessage)
        => new(TunnelFrameType.Sip, 0, sipMessage);

    public static TunnelFrame Media(ushort streamId, ReadOnlyMemory<byte> packet)
        => new(TunnelFrameType.Media, streamId, packet);
}

/// <summary>
/// The 6-byte frame header [type u8][flags u8][streamId u16][length u16], in network byte order.
/// A type the enum does not name still parses.
/// </summary>
public readonly record struct FrameHeader(TunnelFrameType Type, FrameFlags Flags, ushort StreamId, ushort Length)
{
    public const int Size = 6;

    /// <summary>
    /// The buffer must hold at least Size bytes. For example, the bytes 07 00 00 03 00 A0 parse as
    /// Media on stream 3 with a length of 160.
    /// </summary>
    public static FrameHeader Parse(ReadOnlySpan<byte> buffer)
        => new((TunnelFrameType)buffer[0], (FrameFlags)buffer[1],
            BinaryPrimitives.ReadUInt16BigEndian(buffer[2..]), BinaryPrimitives.ReadUInt16BigEndian(buffer[4..]));

    /// <summary>
    /// Writes exactly Size bytes. Length is a 16-bit field, so payloads top out at 65535 bytes, and
    /// the writer checks this before building a header.
    /// </summary>
    public void WriteTo(Span<byte> buffer)
    {
        buffer[0] = (byte)Type;
        buffer[1] = (byte)Flags;
        BinaryPrimitives.WriteUInt16BigEndian(buffer[2..], StreamId);
        BinaryPrimitives.WriteUInt16BigEndian(buffer[4..], Length);
    }
}
