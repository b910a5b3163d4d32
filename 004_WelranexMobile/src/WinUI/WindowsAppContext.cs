using Microsoft.Windows.AppLifecycle;
using Windows.ApplicationModel;

namespace Welranex.Mobile.WinUI;

/// <summary>
/// How this Windows process runs: installed from its package or not, and whether Windows
/// started it at sign-in through the startup task.
/// </summary>
internal static class WindowsAppContext
{
    private static readonly Lazy<bool> PackageIdentity = new(() =>
    {
        try
        {
            _ = Package.Current.Id;
            return true;
        }
        catch (Exception)
        {
            // Package.Current throws for a process without package identity.
            return false;
        }
    });

    /// <summary>True when the app runs from its installed package (updates and the startup task need it).</summary>
    public static bool HasPackageIdentity => PackageIdentity.Value;

    /// <summary>True when Windows launched this instance through the sign-in startup task.</summary>
    public static bool IsStartupTaskActivation
    {
        get
        {
            if (!HasPackageIdentity)
            {
                return false;
            }
            try
            {
                return AppInstance.GetCurrent().GetActivatedEventArgs().Kind == ExtendedActivationKind.StartupTask;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
