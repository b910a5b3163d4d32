/*
 * Passes the number from each parsed phone link to one attached handler on the main thread, and
 * holds it until Attach if no handler is attached.
 */
namespace Welranex.Mobile.Services;

/// <summary>Hands phone numbers from opened phone links to the attached handler, holding one until a handler attaches.</summary>
public static class PhoneLinks
{
    private static readonly object Gate = new();
    private static string? _pending;
    private static Action<string>? _handler;

    public static void Open(string? link)
    {
        var target = PhoneLink.Parse(link);
        if (target is null) return;

        Action<string>? handler;
        lock (Gate)
        {
            handler = _handler;
            if (handler is null)
            {
                // Overwrites any earlier pending number, so only the newest unhandled link is
                // delivered.
                _pending = target.Number;
                return;
            }
        }
        MainThread.BeginInvokeOnMainThread(() => handler(target.Number));
    }

    public static void Attach(Action<string> handler)
    {
        string? pending;
        lock (Gate) { _handler = handler; pending = _pending; _pending = null; }
        if (pending is not null) MainThread.BeginInvokeOnMainThread(() => handler(pending));
    }

    public static void Detach(Action<string> handler)
    {
        // Clears only when the handler matches, so a late Detach of a replaced handler leaves the
        // newer one attached.
        lock (Gate) if (_handler == handler) _handler = null;
    }
}
