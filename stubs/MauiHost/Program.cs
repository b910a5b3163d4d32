// Part of the MAUI platform host stand-in. Minimal start for now: installs the platform layer and exits.
namespace MauiHost;

internal static class Program
{
    static int Main(string[] args)
    {
        string? data = null, idiom = "desktop";
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--data") data = args[i + 1];
            else if (args[i] == "--idiom") idiom = args[i + 1];
        }
        data ??= Path.Combine(Path.GetTempPath(), "mauihost-" + Environment.ProcessId);
        HostPlatform.Install(data, idiom);
        Console.WriteLine($"MauiHost platform installed: data={Path.GetFullPath(data)} idiom={idiom}");
        return 0;
    }
}
