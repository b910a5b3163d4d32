using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using Welranex.Tests.Server;

namespace Welranex.Tests.App;

/// <summary>App tests share the process-wide MAUI Essentials and main thread, so they run one at a time.</summary>
[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection : ICollectionFixture<ServerFixture>;

/// <summary>Starts the app as the host does, on a fresh (or given) data folder.</summary>
public static class AppHarness
{
    public static string NewDataFolder() => Directory.CreateTempSubdirectory("welranex-test-").FullName;

    /// <summary>
    /// With a stored config the app loads it in the background to start its connection; the start
    /// waits for that, so it never reads the next test's data folder.
    /// </summary>
    public static HostApp Start(string idiom = "desktop", string? data = null)
    {
        HostPlatform.Install(data ?? NewDataFolder(), idiom);
        var app = HostPlatform.RunOnMain(HostApp.Start);
        if (app.Get<Welranex.Mobile.Services.ConfigStore>().HasConfig)
            WaitUntilAsync(() => app.Get<Welranex.Mobile.Services.TunnelReconnectSupervisor>().IsSupervising).GetAwaiter().GetResult();
        return app;
    }

    public static T Get<T>(this HostApp app) where T : notnull => app.Services.GetRequiredService<T>();

    /// <summary>Polls until the condition holds, on the main thread.</summary>
    public static async Task WaitUntilAsync(Func<bool> condition, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!HostPlatform.RunOnMain(condition))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not reached");
            await Task.Delay(50);
        }
    }
}
