using Welranex.Mobile.Pages;
using Welranex.Mobile.Services.Push;
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Services;

/// <summary>
/// How the incoming-call, connecting and in-call stages appear and how they go
/// away, no matter who initiated: the operator in the app, or accepting/declining
/// the system call alert.
///
/// The stages can sit at the top of the modal stack; closing them pops the whole
/// run of stages there in one navigation, so they leave together.
/// </summary>
public static class CallStages
{
    static bool IsStage(Page page)
    {
        // A stage may be wrapped in a NavigationPage; its current page decides whether it counts.
        var top = page is NavigationPage n ? n.CurrentPage : page;
        return top is IncomingCallPage or ConnectingPage or InCallPage;
    }

    /// <summary>
    /// Show the "calling…" stage the moment Answer is tapped, so the screen
    /// reflects the answer right away rather than waiting for the call to connect.
    /// </summary>
    public static Task ShowConnectingAsync(string name, string number) =>
        Shell.Current?.GoToAsync(
            $"connecting?name={Uri.EscapeDataString(name ?? "")}&number={Uri.EscapeDataString(number ?? "")}")
        ?? Task.CompletedTask;

    /// <summary>
    /// Accept the call that is ringing and show the "calling…" screen. When the
    /// session has no pending call yet, the tracker is asked to answer the call
    /// as soon as it arrives; otherwise the session answers it directly.
    /// Returns whether the answer was left to the tracker, in which case the
    /// caller does not answer again.
    /// </summary>
    public static bool AnswerRinging(TunnelSession? session, PushCallTracker? tracker,
        string? pushId, string? name, string? number)
    {
        // The answer is left to the tracker only when the session has no pending call and the
        // tracker accepts the push id; then the session must not answer again.
        var waiting = session?.PendingIncomingCall is null
                      && (tracker?.TryAnswerOnArrival(pushId) ?? false);

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Navigation failures are swallowed so the answer still goes through when the
            // connecting screen cannot be shown.
            try { await ShowConnectingAsync(name ?? "", number ?? ""); } catch { }
            if (!waiting && session is not null)
                await session.AnswerAsync();
        });
        return waiting;
    }

    /// <summary>
    /// End a ringing call without anyone having tapped Decline in the app:
    /// the system decline gesture, or a decline notification that named the
    /// call. The session's pending call is declined when there is one; otherwise
    /// the tracker marks the pushed call (by id, or the one it holds pending)
    /// as declined.
    /// </summary>
    public static void DeclineRinging(TunnelSession? session, PushCallTracker? tracker, string? pushId)
    {
        // A pending session call takes priority; the tracker is only used when the call has not
        // reached the session yet.
        if (session?.PendingIncomingCall is not null)
        {
            _ = session.DeclineAsync();
            return;
        }
        if (pushId is not null) tracker?.MarkDeclined(pushId);
        else if (tracker?.Pending is { } p) tracker.MarkDeclined(p.CallId);
    }

    /// <summary>
    /// Close the call stages: pop every stage at the top of the modal stack in
    /// one pass, or, with none there, one level back when the current route is
    /// a call stage.
    /// </summary>
    public static async Task LeaveAsync()
    {
        var shell = Shell.Current;
        if (shell is null) return;

        // Count only the contiguous run of STAGES at the top of the modal
        // stack, and pop exactly that many in one navigation, so Shell removes
        // the whole run together rather than one page at a time.
        var modals = shell.Navigation.ModalStack;
        var run = 0;
        // Counting stops at the first page from the top that is not a stage, so pages below the
        // run are never popped.
        for (var i = modals.Count - 1; i >= 0 && IsStage(modals[i]); i--) run++;
        if (run == 0)
        {
            // No stage on the modal stack: the current route decides, and
            // only a call stage is popped.
            var cur = shell.CurrentState.Location.OriginalString;
            // These are matched as substrings of the route, so "incall" also matches any location
            // containing that text.
            if (!cur.Contains("incall", StringComparison.OrdinalIgnoreCase)
                && !cur.Contains("incomingcall", StringComparison.OrdinalIgnoreCase)
                && !cur.Contains("connecting", StringComparison.OrdinalIgnoreCase))
                return;
            run = 1;
        }
        // For example, a run of 3 navigates to "../../..", which pops all three in one step;
        // navigation errors are ignored.
        try { await shell.GoToAsync(string.Join('/', Enumerable.Repeat("..", run))); }
        catch (Exception) { }
    }
}
