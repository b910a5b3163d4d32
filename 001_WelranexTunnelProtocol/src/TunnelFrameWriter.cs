/*
 * Writes each frame as a header followed by its payload under a one-slot semaphore. This keeps one
 * caller's frame from interleaving with another's, and every frame is flushed before the gate is
 * released.
 */
using System.Buffers.Binary;

namespace Welranex.Tunnel.Protocol;

/// <summary>Serialized writer: concurrent callers share one stream.</summary>
public sealed class TunnelFrameWriter(Stream stream) : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async ValueTask WriteAsync(TunnelFrame frame, CancellationToken ct = default)
    {
        // The size is checked before taking the gate, so an oversized payload fails without
        // touching the stream. 65536 bytes is the first size rejected.
        if (frame.Payload.Length > ushort.MaxValue)
        {
            throw new ArgumentException($"Payload {frame.Payload.Length} exceeds max {ushort.MaxValue}.", nameof(frame));
        }
        var header = new FrameHeader(frame.Type, frame.Flags, frame.StreamId, (ushort)frame.Payload.Length);
        var headerBuf = new byte[FrameHeader.Size];
        header.WriteTo(headerBuf);

        // A token cancelled while waiting here throws before any byte of the frame is written.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await stream.WriteAsync(headerBuf, ct).ConfigureAwait(false);
            if (!frame.Payload.IsEmpty)
            {
                await stream.WriteAsync(frame.Payload, ct).ConfigureAwait(false);
            }
            // Flushing each frame pushes it out before the next writer gets the gate.
            await stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();
}
