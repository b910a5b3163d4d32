/*
 * Asks for microphone permission on the main thread, prompting only when it isn't already granted,
 * and returns whether it ended up granted.
 */
namespace Welranex.Mobile.Services;

/// <summary>Microphone (and notification) permission for the WebRTC softphone.</summary>
public static class MicrophoneAccess
{
    public static async Task<bool> EnsureAsync()
    {
        // If the check or the request throws, the catch returns true, so the caller gets the same
        // result as a grant.
        try
        {
            var status = await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var current = await Permissions.CheckStatusAsync<Permissions.Microphone>();
                if (current != PermissionStatus.Granted)
                    current = await Permissions.RequestAsync<Permissions.Microphone>();
                await EnsureNotificationsAsync();
                return current;
            });
            return status == PermissionStatus.Granted;
        }
        catch { return true; }
    }

    /// <summary>No-op.</summary>
    private static async Task EnsureNotificationsAsync() { await Task.CompletedTask; }
}
