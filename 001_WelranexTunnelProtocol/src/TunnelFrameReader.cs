/*
 * Turns a byte stream into TunnelFrame values. It reads a fixed header, then exactly the payload
 * length that header declares, looping over short reads. EOF counts as clean only before the first
 * byte of a header; anywhere else it throws EndOfStreamException.
 */
using System.Buffers.Binary;

namespace Welranex.Tunnel.Protocol;

/// <summary>
/// Reads frames from the tunnel stream: a 6-byte header
/// [type][flags][streamId][length] followed by the payload.
/// </summary>
public sealed class TunnelFrameReader(Stream stream)
{
    /// <summary>
    /// This buffer is reused for every header, so ReadAsync must not run concurrently on one
    /// reader.
    /// </summary>
    private readonly byte[] _headerBuf = new byte[FrameHeader.Size];

    public async ValueTask<TunnelFrame?> ReadAsync(CancellationToken ct = default)
    {
        if (!await ReadExactlyAsync(_headerBuf, allowEof: true, ct).ConfigureAwait(false))
        {
            return null; // clean EOF at a frame boundary
        }
        FrameHeader header = FrameHeader.Parse(_headerBuf);
        if (header.Length == 0)
        {
            return new TunnelFrame(header.Type, header.StreamId, ReadOnlyMemory<byte>.Empty, header.Flags);
        }
        // Each payload gets a fresh array, so a frame stays valid after the next read.
        byte[] payload = new byte[header.Length];
        await ReadExactlyAsync(payload, allowEof: false, ct).ConfigureAwait(false);
        return new TunnelFrame(header.Type, header.StreamId, payload, header.Flags);
    }

    private async ValueTask<bool> ReadExactlyAsync(Memory<byte> buffer, bool allowEof, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = await stream.ReadAsync(buffer[read..], ct).ConfigureAwait(false);
            if (n == 0)
            {
                // Only EOF before any byte of a header is clean. A partial header or payload
                // throws.
                if (read == 0 && allowEof)
                {
                    return false;
                }
                throw new EndOfStreamException("Tunnel stream ended mid-frame.");
            }
            read += n;
        }
        return true;
    }
}
