/*
 * Drives the desktop app's host services through a harness that has no real Windows parts. The
 * first test checks that app updates, the system tray and start on sign-in all report unsupported.
 * It then pushes a fake window message into the hotkey service's private WndProc and expects the
 * dispatcher to raise OpenDialerRequested. The second test enrols a device, answers a ringing call
 * by feeding a fake headset input report into a private handler, and checks the CRM page address
 * the host launched. Private members are reached by reflection through the Private binding flags.
 */
using System.Reflection;
using MauiHost;
using Welranex.Mobile.Services;
using Welranex.Tests.Calls;
using Welranex.Tests.Server;
using Windows.Devices.HumanInterfaceDevice;

namespace Welranex.Tests.App;

[Collection("App")]
public class WindowsPartsTests(ServerFixture server)
{
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public async Task Desktop_services_start_without_windows_and_a_hotkey_press_reaches_the_dispatcher()
    {
        var app = AppHarness.Start();
        Assert.False(app.Get<IAppUpdates>().IsSupported);
        Assert.False(app.Get<ISystemTray>().IsSupported);
        Assert.False(app.Get<IStartOnSignIn>().IsSupported);

        var hotkeys = app.Get<IGlobalHotkeys>();
        var opened = new TaskCompletionSource();
        app.Get<HotkeyDispatcher>().OpenDialerRequested += () => opened.TrySetResult();
        // The third argument is the OpenDialer action's numeric value plus one. The test only
        // passes if the hotkey service maps that value back to OpenDialer and forwards it to the
        // dispatcher within the five-second wait.
        hotkeys.GetType().GetMethod("WndProc", Private)!.Invoke(hotkeys, [(nint)0, 0x0312u, (nint)((int)HotkeyAction.OpenDialer + 1), (nint)0]);
        await opened.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Headset_hook_answers_the_ringing_call_and_the_crm_page_opens_on_ringing()
    {
        var folder = AppHarness.NewDataFolder();
        HostPlatform.Install(folder);
        await new ConfigStore().SaveAsync(await server.EnrolAsync("carol", "carol-pass"), server.BaseUrl);
        // The instance is discarded, so only side effects of setting these properties can carry
        // the CRM settings into the app started below.
        _ = new DesktopUiState { CrmEnabled = true, CrmUrlTemplate = "https://crm.example/lookup?n=%CallerNumber%&ext=%Extension%" };
        var app = AppHarness.Start(data: folder);
        var session = app.Get<TunnelSession>();
        await AppHarness.WaitUntilAsync(() => session.IsRegistered);

        var headset = app.Get<IHeadsetControls>();
        HostPlatform.RunOnMain(headset.Initialize);
        // Reflection gives the headset a hook control description. The report sent below carries
        // the same two values, so it is read as a hook press.
        headset.GetType().GetField("_hookDesc", Private)!.SetValue(headset, new HidBooleanControlDescription(1, 0x20));
        await using var alice = await Phone.ConnectAsync(server, "alice", "alice-pass");
        var answered = alice.Next(CallState.Answered);
        _ = alice.Session.CallAsync("203");
        await AppHarness.WaitUntilAsync(() => session.HasIncomingCall);
        await Task.Delay(300);
        headset.GetType().GetMethod("OnInputReport", Private)!.Invoke(headset, [null, new HidInputReportReceivedEventArgs(new HidInputReport(1, 0x20))]);
        await answered;
        // The template's %CallerNumber% becomes the caller's 201 and %Extension% becomes the
        // answering device's 203. Launched is read on the main thread.
        Assert.Contains("https://crm.example/lookup?n=201&ext=203", HostPlatform.RunOnMain(() => HostPlatform.Launched.ToList()));
        await session.HangupAsync();
    }
}
