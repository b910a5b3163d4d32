namespace Welranex.Mobile.Services;

/// <summary>
/// Shared Live Call cache; empty state means At rest.
/// </summary>
public sealed class CallStateCache
{
    private readonly object _lock = new();
    /// <summary>
    /// This is not readonly because Baseline swaps in a whole new dictionary under the lock.
    /// </summary>
    private Dictionary<string, string> _states = new(StringComparer.Ordinal);

    public event Action? Changed;

    /// <summary>Live call state for an extension, or null when at rest.</summary>
    public string? GetState(string extension)
    {
        lock (_lock)
        {
            return _states.TryGetValue(extension, out var state) ? state : null;
        }
    }

    /// <summary>Fold one event into the cache.</summary>
    public void Apply(CallStateEvent e)
    {
        // An empty extension is ignored and never raises Changed.
        if (e.Extension.Length == 0)
            return;
        var live = Live(e.State);
        bool changed;
        lock (_lock)
        {
            if (live is null)
                changed = _states.Remove(e.Extension);
            else
            {
                // Changed is raised only when the value differs. Removing an extension that is not
                // cached reports no change.
                changed = !_states.TryGetValue(e.Extension, out var existing) || existing != live;
                _states[e.Extension] = live;
            }
        }
        // Changed is raised after the lock is released, so handlers never run while holding it.
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>Replace wholesale with the server-shaped baseline.</summary>
    public void Baseline(IEnumerable<PresenceCallEntry> entries)
    {
        // The dictionary is built outside the lock. For a duplicate extension, the last entry
        // wins, and an at-rest duplicate does not remove an earlier live one.
        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry.Extension.Length == 0)
                continue;
            var live = Live(entry.State);
            if (live is not null)
                next[entry.Extension] = live;
        }
        bool changed;
        lock (_lock)
        {
            // Equal counts plus every new key matching means the contents are identical.
            changed = next.Count != _states.Count
                || next.Any(kv => !_states.TryGetValue(kv.Key, out var existing) || existing != kv.Value);
            _states = next;
        }
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Changed is raised only if something was cached.
    /// </summary>
    public void Clear() => Baseline(Array.Empty<PresenceCallEntry>());

    /// <summary>A live, trimmed, lower-cased state; <c>idle</c>/empty means At rest (null).</summary>
    private static string? Live(string state)
    {
        // For example, " Ringing " becomes "ringing", and "IDLE" becomes null.
        var value = state.Trim().ToLowerInvariant();
        return value.Length == 0 || value == "idle" ? null : value;
    }
}
