// Stand-in for WinRT's Windows.Management.Deployment: installing an app package from an
// .appinstaller feed. Nothing can be deployed on this machine.
namespace Windows.Management.Deployment;

[Flags]
public enum AddPackageByAppInstallerOptions
{
    None = 0,
    ForceTargetAppShutdown = 64,
}

public sealed class PackageVolume
{
    internal PackageVolume()
    {
    }
}

public sealed class DeploymentResult
{
    internal DeploymentResult()
    {
    }

    public bool IsRegistered { get; }

    public string ErrorText { get; } = string.Empty;
}

public class PackageManager
{
    public PackageVolume GetDefaultPackageVolume() => new();

    public Task<DeploymentResult> AddPackageByAppInstallerFileAsync(
        Uri appInstallerFileUri, AddPackageByAppInstallerOptions options, PackageVolume targetVolume) =>
        Task.FromException<DeploymentResult>(new PlatformNotSupportedException("Packages cannot be deployed on this machine."));
}
