// Part of the MAUI platform host stand-in: installs local working MAUI Essentials and the main-thread dispatcher.
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace MauiHost;

public static class HostPlatform
{
    static readonly Lazy<HostDispatcher> main = new(() => new HostDispatcher("main"));
    static readonly object installLock = new();
    static readonly Lazy<HostDispatcherProvider> provider = new(() => new HostDispatcherProvider(main.Value));

    /// <summary>The one main (UI) thread of this process.</summary>
    public static HostDispatcher Main => main.Value;

    /// <summary>The folder the Essentials keep their data in (set by Install).</summary>
    public static string? DataDirectory { get; private set; }

    /// <summary>"desktop", "phone" or "tablet" (set by Install).</summary>
    public static string Idiom { get; private set; } = "desktop";

    /// <summary>URIs opened through Launcher since the last Install. Lock on it to read it from another thread.</summary>
    public static ObservableCollection<string> Launched { get; } = new();

    public static void Install(string dataDirectory, string idiom = "desktop")
    {
        lock (installLock)
        {
            var dir = Path.GetFullPath(dataDirectory);
            Directory.CreateDirectory(dir);
            idiom = (idiom ?? "desktop").Trim().ToLowerInvariant();
            DataDirectory = dir;
            Idiom = idiom;
            lock (Launched) Launched.Clear();

            var d = Main;
            DispatcherProvider.SetCurrent(provider.Value);
            CallInternal(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => d.IsMainThread), (Action<Action>)(a => d.Dispatch(a)));

            CallInternal(typeof(Preferences), "SetDefault", new HostPreferences(Path.Combine(dir, "preferences.json")));
            CallInternal(typeof(SecureStorage), "SetDefault", new HostSecureStorage(Path.Combine(dir, "securestorage.json")));
            CallInternal(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo(idiom));
            CallInternal(typeof(AppInfo), "SetCurrent", new HostAppInfo());
            CallInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem(dir));
            CallInternal(typeof(Launcher), "SetDefault", new HostLauncher(Path.Combine(dir, "launched.txt")));
            CallInternal(typeof(Clipboard), "SetDefault", new HostClipboard());
            CallInternal(typeof(Connectivity), "SetCurrent", new HostConnectivity());
        }
    }

    internal static void RecordLaunch(string uri)
    {
        lock (Launched) Launched.Add(uri);
    }

    /// <summary>Runs an async function on the main thread and waits for its task there.</summary>
    public static Task RunOnMainAsync(Func<Task> func) => RunOnMainAsync(async () => { await func(); return true; });

    public static Task<T> RunOnMainAsync<T>(Func<Task<T>> func)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        async void Run()
        {
            try { tcs.SetResult(await func()); }
            catch (Exception e) { tcs.SetException(e); }
        }
        if (Main.IsMainThread) Run(); else Main.Dispatch(Run);
        return tcs.Task;
    }

    /// <summary>Runs a function on the main thread, blocking the caller until it is done.</summary>
    public static T RunOnMain<T>(Func<T> func)
    {
        if (Main.IsMainThread) return func();
        return RunOnMainAsync(() => Task.FromResult(func())).GetAwaiter().GetResult();
    }

    public static void RunOnMain(Action action) => RunOnMain(() => { action(); return true; });

    static void CallInternal(Type type, string name, params object[] args)
    {
        var method = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
            ?? throw new MissingMethodException(type.FullName, name);
        method.Invoke(null, args);
    }
}
