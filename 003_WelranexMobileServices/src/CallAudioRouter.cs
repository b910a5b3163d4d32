/*
 * Shares one ICallAudio engine among several ports, each of which looks like a full engine to its
 * caller. Only the live port receives captured PCM and may play. The engine starts when the first
 * port starts and stops once the last port is removed. All port bookkeeping happens under _gate,
 * while engine calls run outside it.
 */
using System.Threading.Tasks;

namespace Welranex.Mobile.Services;

internal sealed class CallAudioRouter
{
    private readonly ICallAudio _engine;
    private readonly System.Collections.Generic.List<Port> _ports = new();
    private readonly object _gate = new();
    private Port? _live;
    private bool _engineStarted;

    public CallAudioRouter(ICallAudio engine) => _engine = engine;

    public ICallAudio CreatePort()
    {
        var port = new Port(this);
        lock (_gate)
        {
            _ports.Add(port);
            // The first port created becomes live; later ones wait until SetLive picks them.
            _live ??= port;
        }
        return port;
    }

    public void SetLive(ICallAudio port)
    {
        lock (_gate)
        {
            // Ports from another router, or ones already stopped and removed, are ignored.
            if (port is Port owned && _ports.Contains(owned)) _live = owned;
        }
    }

    private void OnEnginePcm(byte[] pcm)
    {
        System.Action<byte[]>? target;
        // The delegate is read under the lock but invoked after it, so the capture callback never
        // runs while _gate is held.
        lock (_gate) target = _live?.Capture;
        target?.Invoke(pcm);
    }

    private Task StartPortAsync(System.Threading.CancellationToken ct)
    {
        bool first;
        lock (_gate) { first = !_engineStarted; _engineStarted = true; }
        return first ? _engine.StartAsync(OnEnginePcm, ct) : Task.CompletedTask;
    }

    private Task StopPortAsync(Port port)
    {
        bool last;
        lock (_gate)
        {
            _ports.Remove(port);
            if (ReferenceEquals(_live, port))
                _live = _ports.Count > 0 ? _ports[^1] : null;
            // The engine stops only when the list is empty, even if some remaining ports never
            // started.
            last = _engineStarted && _ports.Count == 0;
            if (last) _engineStarted = false;
        }
        return last ? _engine.StopAsync() : Task.CompletedTask;
    }

    private void PlayFrom(Port port, byte[] pcm)
    {
        bool live;
        lock (_gate) live = ReferenceEquals(_live, port);
        if (live) _engine.Play(pcm);
    }

    private sealed class Port(CallAudioRouter owner) : ICallAudio
    {
        public System.Action<byte[]>? Capture;

        public Task StartAsync(System.Action<byte[]> onCapturedPcm16Mono16k,
            System.Threading.CancellationToken ct = default)
        {
            Capture = onCapturedPcm16Mono16k;
            return owner.StartPortAsync(ct);
        }

        public void Play(byte[] pcm16Mono16k) => owner.PlayFrom(this, pcm16Mono16k);

        public Task StopAsync() => owner.StopPortAsync(this);

        /// <summary>
        /// Key tones and ringing go straight to the engine whether or not this port is live.
        /// </summary>
        public void PlayKeyTone(char key) => owner._engine.PlayKeyTone(key);

        public Task StartRingingAsync() => owner._engine.StartRingingAsync();

        public Task StopRingingAsync() => owner._engine.StopRingingAsync();
    }
}
