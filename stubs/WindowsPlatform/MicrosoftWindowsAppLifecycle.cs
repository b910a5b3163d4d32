// Stand-in for the Windows App SDK's Microsoft.Windows.AppLifecycle: how this app instance was
// activated. Here it is always a plain launch.
namespace Microsoft.Windows.AppLifecycle;

public enum ExtendedActivationKind
{
    Launch = 0,
    StartupTask = 1020,
}

public sealed class AppActivationArguments
{
    internal AppActivationArguments()
    {
    }

    public ExtendedActivationKind Kind { get; } = ExtendedActivationKind.Launch;
}

public sealed class AppInstance
{
    private static readonly AppInstance Current = new();

    private AppInstance()
    {
    }

    public static AppInstance GetCurrent() => Current;

    public AppActivationArguments GetActivatedEventArgs() => new();
}
