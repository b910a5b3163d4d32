// Part of the MAUI platform host stand-in: the program's start here. It installs the platform
// layer under --data, starts the app for --idiom and runs the text screen on standard input.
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
        var host = HostPlatform.RunOnMain(HostApp.Start);
        Console.WriteLine($"Welranex started: data={Path.GetFullPath(data)} idiom={HostPlatform.Idiom}. Type 'help'.");
        new HostScreen(host).Run(Console.In, Console.Out);
        return 0;
    }
}
