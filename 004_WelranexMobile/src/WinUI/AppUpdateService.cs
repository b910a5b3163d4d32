using System.IO;
using System.Net.Http;
using System.Xml.Linq;
using Welranex.Mobile.Services;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.Core;

namespace Welranex.Mobile.WinUI;

/// <summary>
/// Updates over the .appinstaller feed from the inside: the feed is read for the
/// offered version, and the install is handed to the PackageManager.
///
/// Not supported without package identity.
/// </summary>
internal sealed class AppUpdateService : IAppUpdates
{
    private static readonly Uri Feed = new("https://updates.example/download/app.appinstaller");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public bool IsSupported => WindowsAppContext.HasPackageIdentity;

    public async Task<Version?> CheckAsync(CancellationToken ct = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, Feed);
        /* Ask past any cache for the current feed. */
        request.Headers.CacheControl = new() { NoCache = true };
        using HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(false);
        // A failed fetch throws rather than reporting "no update".
        response.EnsureSuccessStatusCode();

        string xml = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The element is matched by local name so the feed's XML namespace doesn't matter.
        string? version = XDocument.Parse(xml).Root
            ?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "MainPackage")
            ?.Attribute("Version")?.Value;
        if (!Version.TryParse(version, out Version? offered))
        {
            // A missing or unparsable Version is treated as a broken feed, not as "up to date".
            throw new InvalidDataException("The update feed has no version.");
        }

        PackageVersion installed = Package.Current.Id.Version;
        Version current = new(installed.Major, installed.Minor, installed.Build, installed.Revision);
        // Only a strictly newer version is returned; an equal or older one gives null.
        return offered > current ? offered : null;
    }

    /// <summary>
    /// Installs what the feed offers and returns the outcome as text — on failure
    /// Windows' own error text when it gives one.
    /// </summary>
    public async Task<string?> InstallAsync()
    {
        try
        {
            // Registered before the install so Windows restarts the app after
            // ForceTargetAppShutdown closes it; the result is ignored.
            _ = RegisterApplicationRestart(null, 0);

            PackageManager manager = new();
            DeploymentResult result = await manager.AddPackageByAppInstallerFileAsync(
                Feed,
                AddPackageByAppInstallerOptions.ForceTargetAppShutdown,
                manager.GetDefaultPackageVolume());

            return result.IsRegistered
                ? "Installed — restart Welranex to finish."
                : string.IsNullOrWhiteSpace(result.ErrorText)
                    ? "The update didn't install."
                    : result.ErrorText.Trim();
        }
        catch (Exception x)
        {
            // Every exception becomes text, so callers never see InstallAsync throw.
            return "The update didn't install: " + x.Message;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLine, int flags);
}
