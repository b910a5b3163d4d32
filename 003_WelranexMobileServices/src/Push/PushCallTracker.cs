namespace Welranex.Mobile.Services.Push;

/// <summary>
/// Parks the call a push notification announced until whatever handles incoming calls
/// claims it, and remembers the calls that were declined.
/// </summary>
public sealed class PushCallTracker
{
    private readonly object _gate = new();
    private readonly RecentIds _seen = new();
    private readonly RecentIds _declined = new();

    private PushedCall? _pending;

    /// <summary>What's in hand now, without spending it.</summary>
    public PushedCall? Pending
    {
        get { lock (_gate) return _pending; }
    }

    /// <summary>Fires each time the parked notification is spent.</summary>
    public event Action? Settled;

    /// <summary>
    /// Spends the parked notification if it is the one the invite carries.
    /// </summary>
    public PushedCall? TakeFor(IncomingCallInfo info)
        => info.PushId is { } pushId ? ClearIf(pushId) : null;

    /// <summary>
    /// Spends the parked notification if <paramref name="callId"/> is it, checked and
    /// taken under the lock.
    /// </summary>
    public PushedCall? ClearIf(string callId)
    {
        PushedCall? found;
        lock (_gate)
        {
            // A null _pending never matches, so ClearIf on an empty tracker returns null and does
            // not fire Settled.
            if (_pending?.CallId != callId)
                return null;

            found = _pending;
            _pending = null;
        }

        // Settled is raised outside the lock, so handlers can call back into the tracker without
        // deadlocking.
        Settled?.Invoke();
        return found;
    }

    /// <summary>
    /// Marks the parked notification to be answered on arrival; false if nothing is parked
    /// or it belongs to another call.
    /// </summary>
    public bool TryAnswerOnArrival(string? callId = null)
    {
        lock (_gate)
        {
            // A null callId matches whatever is parked.
            if (_pending is null || (callId is not null && _pending.CallId != callId))
                return false;
            _pending.AnswerOnArrival = true;
            return true;
        }
    }

    /// <summary>
    /// Remembers the call as declined and spends it if it is the one parked.
    /// </summary>
    public void MarkDeclined(string callId)
    {
        lock (_gate)
            _declined.Add(callId);
        // The declined id is recorded even when it is not the parked call, so a later invite
        // carrying it can still be recognised.
        ClearIf(callId);
    }

    public bool WasDeclined(IncomingCallInfo info)
    {
        lock (_gate)
            return info.PushId is { } pushId && _declined.Contains(pushId);
    }

    /// <summary>
    /// Bounded FIFO of recent ids.
    /// </summary>
    private sealed class RecentIds
    {
        /// <summary>
        /// Only the 32 most recent ids are kept; adding a 33rd forgets the oldest one.
        /// </summary>
        private const int Cap = 32;

        private readonly HashSet<string> _set = new(StringComparer.Ordinal);
        private readonly Queue<string> _order = new();

        public bool Contains(string id) => _set.Contains(id);

        public bool Add(string id)
        {
            // Adding a duplicate leaves its place in the queue unchanged.
            if (!_set.Add(id)) return false;
            _order.Enqueue(id);
            while (_order.Count > RecentIds.Cap)
                _set.Remove(_order.Dequeue());
            return true;
        }
    }
}
