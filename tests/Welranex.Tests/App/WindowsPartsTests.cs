using System.Reflection;
using MauiHost;
using Welranex.Mobile.Services;
using Welranex.Tests.Server;

namespace Welranex.Tests.App;

[Collection("App")]
public class WindowsPartsTests(ServerFixture server)
{
    [Fact]
    public async Task Desktop_services_start_without_windows_and_a_hotkey_press_reaches_the_dispatcher()
    {
        _ = server;
        var app = AppHarness.Start();
        Assert.False(app.Get<IAppUpdates>().IsSupported);
        Assert.False(app.Get<ISystemTray>().IsSupported);
        Assert.False(app.Get<IStartOnSignIn>().IsSupported);
        var headset = app.Get<IHeadsetControls>();
        HostPlatform.RunOnMain(headset.Initialize);

        var hotkeys = app.Get<IGlobalHotkeys>();
        var opened = new TaskCompletionSource();
        app.Get<HotkeyDispatcher>().OpenDialerRequested += () => opened.TrySetResult();
        var wndProc = hotkeys.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!;
        wndProc.Invoke(hotkeys, [(nint)0, 0x0312u, (nint)((int)HotkeyAction.OpenDialer + 1), (nint)0]);
        await opened.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
