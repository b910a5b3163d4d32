using Welranex.Mobile.Services;
using Windows.ApplicationModel;

namespace Welranex.Mobile.WinUI;

/// <summary>
/// Start at sign-in through the package's startup task. Windows keeps the task's state:
/// the user can turn it off in Settings and policy can pin it, and then the switch here
/// cannot change it.
///
/// Not supported without package identity.
/// </summary>
internal sealed class StartOnSignInService : IStartOnSignIn
{
    /// <summary>The startup task's id in the package manifest.</summary>
    private const string TaskId = "WelranexStartup";

    public bool IsSupported => WindowsAppContext.HasPackageIdentity;

    public bool IsEnabled => State() is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;

    public string? DisabledReason => State() switch
    {
        StartupTaskState.DisabledByUser => "Turned off in Windows Settings > Apps > Startup. Turn it on there first.",
        StartupTaskState.DisabledByPolicy => "Turned off by your organization.",
        StartupTaskState.EnabledByPolicy => "Turned on by your organization.",
        _ => null,
    };

    public void SetEnabled(bool enabled)
    {
        if (!IsSupported)
        {
            return;
        }
        try
        {
            StartupTask task = GetTask();
            if (enabled && task.State == StartupTaskState.Disabled)
            {
                // Windows may still decline; IsEnabled reads back what it accepted.
                task.RequestEnableAsync().GetAwaiter().GetResult();
            }
            else if (!enabled && task.State == StartupTaskState.Enabled)
            {
                task.Disable();
            }
        }
        catch (Exception)
        {
            /* The state stays as Windows has it. */
        }
    }

    /// <summary>The task's state as Windows has it now, or null when there is no task to read.</summary>
    private StartupTaskState? State()
    {
        if (!IsSupported)
        {
            return null;
        }
        try
        {
            return GetTask().State;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static StartupTask GetTask() => StartupTask.GetAsync(TaskId).GetAwaiter().GetResult();
}
