/*
 * Drives the client end of a framed duplex tunnel. ConnectAsync writes a HELLO control frame,
 * reads exactly one reply frame before any loop runs, and copies the HELLO_ACK settings onto the
 * connection. RunAsync then starts two loops on one linked token. The read loop hands each frame
 * to DispatchAsync, which raises an event or answers it, and the keepalive loop sends pings and
 * watches the last-pong time that the read loop records. Each way of ending cancels _cts: BYE,
 * pong timeout, EOF, a failed read or write, or disposal. The read loop's exit then raises Closed.
 */
using System.Threading.Channels;

namespace Welranex.Tunnel.Protocol;

/// <summary>
/// Client-side tunnel connection: owns one framed duplex stream,
/// performs the HELLO handshake, demultiplexes inbound frames to events, and
/// runs the keepalive ping loop.
/// </summary>
public sealed class TunnelConnection : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly TunnelFrameReader _reader;
    private readonly TunnelFrameWriter _writer;
    /// <summary>
    /// Internal stop signal shared by both loops. It is cancelled on BYE, on pong timeout, on a
    /// keepalive failure, when the read loop exits, and on disposal.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Created by RunAsync so that either the caller's token or _cts stops the loops. It stays null
    /// until then, and DisposeAsync allows for that.
    /// </summary>
    private CancellationTokenSource? _linkedCts;
    /// <summary>
    /// Both loop tasks start as completed tasks, so DisposeAsync can await them even if RunAsync
    /// was never called.
    /// </summary>
    private Task _readLoop = Task.CompletedTask;
    private Task _keepalive = Task.CompletedTask;
    /// <summary>
    /// Starts at construction time, so the first pong deadline counts from when the connection was
    /// built. The read loop writes it and the keepalive loop reads it, both through Volatile.
    /// </summary>
    private long _lastPongTicks = Environment.TickCount64;

    public string? SessionId { get; private set; }
    /// <summary>
    /// This default is kept when the ack carries a heartbeat of zero or less (see ApplyAck).
    /// </summary>
    public int HeartbeatSeconds { get; private set; } = 20;
    private bool ServerAcceptsSbcLogs { get; set; }
    private string? ResumeToken { get; set; }
    private MediaKeying? MediaKeying { get; set; }

    /// <summary>
    /// Every event is raised synchronously on the read loop. A slow handler holds up reading, and a
    /// handler that throws ends the connection through the read loop's catch.
    /// </summary>
    public event Action<ReadOnlyMemory<byte>>? SipReceived;
    public event Action<ushort, ReadOnlyMemory<byte>>? MediaReceived;
    public event Action<MediaOpen>? MediaOpened;
    public event Action<MediaClose>? MediaClosed;
    private Action<TunnelError>? ErrorReceived;
    private Action<SbcStatus>? SbcStatusReceived;
    private Action<MediaStats>? MediaStatsReceived;
    private Action<TcpOpen>? TcpOpened;
    private Action<ushort, ReadOnlyMemory<byte>>? TcpDataReceived;
    private Action<TcpClose>? TcpClosed;
    private Action<FileRequest>? FileRequested;
    private Action<ushort, ReadOnlyMemory<byte>>? FileDataReceived;
    private Action<FileClose>? FileClosed;
    private Action<SbcAdminCommand>? SbcAdminCommandReceived;
    private Action<SbcAdminResult>? SbcAdminResultReceived;
    private Action<SbcLogBatch>? SbcLogBatchReceived;
    private Action<SbcLogAck>? SbcLogAckReceived;
    public event Action? Closed;

    private TunnelConnection(Stream stream)
    {
        _stream = stream;
        _reader = new TunnelFrameReader(stream);
        _writer = new TunnelFrameWriter(stream);
    }

    /// <summary>
    /// Sends HELLO and waits for HELLO_ACK. Throws <see cref="TunnelException"/>
    /// on a rejected handshake or server ERROR.
    /// </summary>
    public static async Task<TunnelConnection> ConnectAsync(Stream stream, HelloMessage hello, CancellationToken ct = default)
    {
        var conn = new TunnelConnection(stream);
        await conn.SendControlAsync(TunnelFrameType.Hello, hello, ct).ConfigureAwait(false);

        // The reply is read before RunAsync starts any loop, so no other reader competes for this
        // frame.
        TunnelFrame response = await conn.ReadHandshakeFrameAsync(ct).ConfigureAwait(false);
        if (response.Type == TunnelFrameType.Error)
        {
            throw conn.HandshakeError(response);
        }
        if (response.Type != TunnelFrameType.HelloAck)
        {
            throw new TunnelException($"Expected HELLO_ACK, got {response.Type}.");
        }
        // Deserialize returns null for malformed JSON, and that null is turned into an exception
        // here instead of being applied.
        var ack = TunnelControl.Deserialize<HelloAck>(response.Payload.Span)
                  ?? throw new TunnelException("Malformed HELLO_ACK.");
        if (!ack.Ok)
        {
            throw new TunnelException("Handshake rejected: " + ack.Error);
        }
        conn.ApplyAck(ack);
        return conn;
    }

    private async ValueTask<TunnelFrame> ReadHandshakeFrameAsync(CancellationToken ct)
    {
        TunnelFrame? response = await _reader.ReadAsync(ct).ConfigureAwait(false);
        // A null from the reader means EOF at a frame boundary. Before the ack arrives, that
        // counts as a failure, not a clean close.
        return response ?? throw new TunnelException("Connection closed during handshake.");
    }

    private TunnelException HandshakeError(TunnelFrame frame)
    {
        // If the ERROR payload does not parse, err is null and the message carries an empty code
        // and text instead of failing a second time.
        var err = TunnelControl.Deserialize<TunnelError>(frame.Payload.Span);
        return new TunnelException("Handshake error: " + err?.Code + " " + err?.Message);
    }

    private void ApplyAck(HelloAck ack)
    {
        SessionId = ack.SessionId;
        ResumeToken = ack.ResumeToken;
        // For example, an ack with HeartbeatSec 0 leaves HeartbeatSeconds at 20, while an ack with
        // 5 sets it to 5.
        if (ack.HeartbeatSec > 0)
        {
            HeartbeatSeconds = ack.HeartbeatSec;
        }
        MediaKeying = ack.Media;
        ServerAcceptsSbcLogs = ack.AcceptsSbcLogs;
    }

    /// <summary>Starts the read + keepalive loops. Returns when the read loop ends.</summary>
    public Task RunAsync(CancellationToken ct = default)
    {
        // Cancelling either the caller's token or _cts cancels loopCt, and both loops observe
        // loopCt.
        _linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        CancellationToken loopCt = _linkedCts.Token;

        // The keepalive loop reads HeartbeatSeconds once when it starts, so ApplyAck must already
        // have run, as ConnectAsync ensures.
        _keepalive = KeepaliveAsync(loopCt);
        _readLoop = ReadLoopAsync(loopCt);
        return _readLoop;
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                TunnelFrame? frame = await _reader.ReadAsync(ct).ConfigureAwait(false);
                if (frame is null)
                {
                    break; // clean EOF
                }
                await DispatchAsync(frame.Value, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception)
        {
            // connection broke; treat as closed
        }
        finally
        {
            // Cancelling _cts here also stops the keepalive loop, so pings stop once reading has
            // ended. Closed is raised once per read-loop run, whatever ended it.
            _cts.Cancel();
            Closed?.Invoke();
        }
    }

    /// <summary>
    /// Control payloads that fail to parse are dropped with no reply. Frame types that have no case
    /// here, such as HELLO or RESUME, are ignored.
    /// </summary>
    private async ValueTask DispatchAsync(TunnelFrame frame, CancellationToken ct)
    {
        switch (frame.Type)
        {
            case TunnelFrameType.Sip:
                // The payload is a buffer the reader allocated for this frame alone, so a handler
                // may keep it after returning.
                SipReceived?.Invoke(frame.Payload);
                break;
            case TunnelFrameType.Media:
                MediaReceived?.Invoke(frame.StreamId, frame.Payload);
                break;
            case TunnelFrameType.MediaOpen:
            {
                var open = TunnelControl.Deserialize<MediaOpen>(frame.Payload.Span);
                if (open is not null)
                {
                    MediaOpened?.Invoke(open);
                }
                break;
            }
            case TunnelFrameType.MediaClose:
            {
                var close = TunnelControl.Deserialize<MediaClose>(frame.Payload.Span);
                if (close is not null)
                {
                    MediaClosed?.Invoke(close);
                }
                break;
            }
            case TunnelFrameType.Ping:
                // The ping payload is echoed back unchanged in the pong. This write goes through
                // the same writer gate as application sends.
                await _writer.WriteAsync(TunnelFrame.Control(TunnelFrameType.Pong, frame.Payload), ct).ConfigureAwait(false);
                break;
            case TunnelFrameType.Pong:
                // Only the arrival time is recorded; pong payloads are not matched against pings.
                Volatile.Write(ref _lastPongTicks, Environment.TickCount64);
                break;
            case TunnelFrameType.SbcStatus:
            {
                var status = TunnelControl.Deserialize<SbcStatus>(frame.Payload.Span);
                if (status is not null)
                {
                    SbcStatusReceived?.Invoke(status);
                }
                break;
            }
            case TunnelFrameType.MediaStats:
            {
                var stats = TunnelControl.Deserialize<MediaStats>(frame.Payload.Span);
                if (stats is not null)
                {
                    MediaStatsReceived?.Invoke(stats);
                }
                break;
            }
            case TunnelFrameType.TcpOpen:
            {
                var open = TunnelControl.Deserialize<TcpOpen>(frame.Payload.Span);
                if (open is not null)
                {
                    TcpOpened?.Invoke(open);
                }
                break;
            }
            case TunnelFrameType.TcpData:
                TcpDataReceived?.Invoke(frame.StreamId, frame.Payload);
                break;
            case TunnelFrameType.TcpClose:
            {
                var close = TunnelControl.Deserialize<TcpClose>(frame.Payload.Span);
                if (close is not null)
                {
                    TcpClosed?.Invoke(close);
                }
                break;
            }
            case TunnelFrameType.FileRequest:
            {
                var req = TunnelControl.Deserialize<FileRequest>(frame.Payload.Span);
                if (req is not null)
                {
                    FileRequested?.Invoke(req);
                }
                break;
            }
            case TunnelFrameType.FileData:
                FileDataReceived?.Invoke(frame.StreamId, frame.Payload);
                break;
            case TunnelFrameType.FileClose:
            {
                var close = TunnelControl.Deserialize<FileClose>(frame.Payload.Span);
                if (close is not null)
                {
                    FileClosed?.Invoke(close);
                }
                break;
            }
            case TunnelFrameType.SbcAdminCommand:
            {
                var cmd = TunnelControl.Deserialize<SbcAdminCommand>(frame.Payload.Span);
                if (cmd is not null)
                {
                    SbcAdminCommandReceived?.Invoke(cmd);
                }
                break;
            }
            case TunnelFrameType.SbcAdminResult:
            {
                var res = TunnelControl.Deserialize<SbcAdminResult>(frame.Payload.Span);
                if (res is not null)
                {
                    SbcAdminResultReceived?.Invoke(res);
                }
                break;
            }
            case TunnelFrameType.SbcLogBatch:
            {
                var batch = TunnelControl.Deserialize<SbcLogBatch>(frame.Payload.Span);
                if (batch is not null)
                {
                    SbcLogBatchReceived?.Invoke(batch);
                }
                break;
            }
            case TunnelFrameType.SbcLogAck:
            {
                var ack = TunnelControl.Deserialize<SbcLogAck>(frame.Payload.Span);
                if (ack is not null)
                {
                    SbcLogAckReceived?.Invoke(ack);
                }
                break;
            }
            case TunnelFrameType.Error:
            {
                var err = TunnelControl.Deserialize<TunnelError>(frame.Payload.Span);
                if (err is not null)
                {
                    ErrorReceived?.Invoke(err);
                }
                break;
            }
            case TunnelFrameType.Bye:
                // Cancelling _cts cancels the read loop's next read, so the loop ends through its
                // finally and raises Closed.
                _cts.Cancel();
                break;
        }
    }

    private async Task KeepaliveAsync(CancellationToken ct)
    {
        // Math.Max keeps at least one second between pings even if HeartbeatSeconds were zero or
        // negative.
        var interval = TimeSpan.FromSeconds(Math.Max(1, HeartbeatSeconds));
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(interval, ct).ConfigureAwait(false);
                await _writer.WriteAsync(TunnelFrame.Control(TunnelFrameType.Ping), ct).ConfigureAwait(false);

                // If three intervals pass with no pong, the link is silently dead.
                if (Environment.TickCount64 - Volatile.Read(ref _lastPongTicks) > interval.TotalMilliseconds * 3)
                {
                    _cts.Cancel();
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // A failed ping write cancels _cts, which also ends the read loop.
            _cts.Cancel();
        }
    }

    /// <summary>
    /// Application sends share the writer's gate with pings and pongs, so they do not interleave
    /// with the loops' writes.
    /// </summary>
    public ValueTask SendSipAsync(ReadOnlyMemory<byte> sipMessage, CancellationToken ct = default)
        => _writer.WriteAsync(TunnelFrame.Sip(sipMessage), ct);

    public ValueTask SendMediaAsync(ushort streamId, ReadOnlyMemory<byte> packet, CancellationToken ct = default)
        => _writer.WriteAsync(TunnelFrame.Media(streamId, packet), ct);

    /// <summary>
    /// Control messages are serialized to JSON by TunnelControl and sent on stream 0.
    /// </summary>
    private ValueTask SendControlAsync<T>(TunnelFrameType type, T message, CancellationToken ct)
        where T : class
        => _writer.WriteAsync(TunnelFrame.Control(type, TunnelControl.Serialize(message)), ct);

    public async ValueTask DisposeAsync()
    {
        // Cancel first so that both loops see shutdown. Then dispose the stream so that a read
        // blocked inside the stream also ends.
        _cts.Cancel();
        await _stream.DisposeAsync().ConfigureAwait(false);
        // Failures from either loop are swallowed here so that disposal always runs to the end.
        try { await _readLoop.ConfigureAwait(false); } catch { }
        try { await _keepalive.ConfigureAwait(false); } catch { }
        _linkedCts?.Dispose();
        // The writer's gate is disposed only after both loops, which write through it, have
        // completed.
        _writer.Dispose();
        _cts.Dispose();
    }
}
