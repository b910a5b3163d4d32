/*
 * Walks the sign-in and pairing flows the way a user would, through HostScreen's text rendering of
 * the app. Each element on screen has a bracketed number, and commands such as type, tap and scan
 * act on that number. Do finds an element by its visible text, and SeesAsync polls the rendered
 * screen until a text appears. Later tests start on a stored config and check that taps reach
 * controls in popovers, list footers and list rows.
 */
using System.Text.RegularExpressions;
using MauiHost;
using Welranex.Mobile.Services;
using Welranex.Tests.Server;

namespace Welranex.Tests.App;

[Collection("App")]
public class StartTests(ServerFixture server)
{
    /// <summary>Does what a person does on the text screen: finds the numbered element by its text and acts on it.</summary>
    private static string Do(HostScreen screen, string command, string element, string? text = null)
    {
        var shown = screen.Execute(["screen"]);
        // Takes the first element whose number in brackets is followed by the text; the text is
        // escaped, so quotes match literally, and it may be a prefix such as row 'Bob Brennan.
        var match = Regex.Match(shown, @"\[(\d+)\] " + Regex.Escape(element));
        Assert.True(match.Success, $"'{element}' is not on screen:\n{shown}");
        // The number is passed with the command, plus the text for typing, and the command's
        // textual result is returned for callers to inspect.
        return screen.Execute(text is null ? [command, match.Groups[1].Value] : [command, match.Groups[1].Value, text]);
    }

    /// <summary>Looks at the screen until it shows the text, as a person waits for a page.</summary>
    private static async Task SeesAsync(HostScreen screen, string text)
    {
        // Polls every 100 ms for up to 15 s; on timeout the message carries the screen as it last
        // looked.
        for (var until = DateTime.UtcNow.AddSeconds(15); !screen.Screen().Contains(text); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < until, $"never showed '{text}':\n{screen.Screen()}");
    }

    [Fact]
    public async Task A_new_user_signs_in_from_the_start_and_reaches_a_registered_desktop_shell()
    {
        var app = AppHarness.Start("desktop");
        var screen = new HostScreen(app);
        Assert.Contains("SystemUrlPage", screen.Screen());
        // The address entry is found by its placeholder text; typing the server URL moves on to
        // sign-in.
        Do(screen, "type", "entry 'https://pbx.example.com'", server.BaseUrl);
        await SeesAsync(screen, "SignInPage");
        Do(screen, "type", "entry 'Username'", "alice");
        Do(screen, "type", "entry 'Password'", "wrong");
        // A wrong password leaves an error on the sign-in page; the right one is then typed into
        // the same entry.
        await SeesAsync(screen, "Sign-in failed");
        Do(screen, "type", "entry 'Password'", "alice-pass");

        var session = app.Get<TunnelSession>();
        // Registration can trail the shell switch, so both are polled together for up to 30 s.
        await AppHarness.WaitUntilAsync(() => app.Window.Page is Welranex.Mobile.DesktopShell && session.IsRegistered, 30);
        Assert.Contains("DesktopHostPage", screen.Screen());
        Assert.Equal("201", (await app.Get<ConfigStore>().LoadAsync())!.Config.Extension);

        Do(screen, "tap", "button 'Settings'");
        Do(screen, "tap", "button 'Sign out'");
        // The second Sign out is matched again on the screen the first tap produced.
        Do(screen, "tap", "button 'Sign out'");
        await SeesAsync(screen, "SystemUrlPage");
        // After sign-out there is no stored config and the session is no longer connected.
        Assert.False(app.Get<ConfigStore>().HasConfig || session.IsConnected);
    }

    /// <summary>A one-time pairing code from the system's authorize page, as its user would get one.</summary>
    private async Task<string> PairingCodeAsync(string user, string password)
    {
        using var http = new HttpClient();
        var page = await http.PostAsync(server.BaseUrl + "/app/authorize", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["username"] = user, ["password"] = password }));
        // Takes the digits inside the element with id pairing-code in the returned HTML.
        return Regex.Match(await page.Content.ReadAsStringAsync(), "id=\"pairing-code\">(\\d+)<").Groups[1].Value;
    }

    [Fact]
    public async Task A_phone_pairs_by_scanning_the_pairing_link()
    {
        var app = AppHarness.Start("tablet");
        var screen = new HostScreen(app);
        Assert.Contains("QrScanPage", screen.Screen());
        // Scanning the provisioning URL with a fresh code takes the tablet to PadShell and
        // registration.
        screen.Execute(["scan", $"{server.BaseUrl}/api/provision/{await PairingCodeAsync("alice", "alice-pass")}"]);
        await AppHarness.WaitUntilAsync(() => app.Window.Page is Welranex.Mobile.PadShell && app.Get<TunnelSession>().IsRegistered, 30);
    }

    [Fact]
    public async Task A_phone_pairs_with_a_code_and_reconnects_after_a_restart_without_onboarding()
    {
        // The code is fetched from the server before the app starts.
        var code = await PairingCodeAsync("carol", "carol-pass");

        var folder = AppHarness.NewDataFolder();
        var app = AppHarness.Start("phone", folder);
        var screen = new HostScreen(app);
        Assert.Contains("QrScanPage", screen.Screen());
        Do(screen, "tap", "link 'Enter the system address instead'");
        Do(screen, "type", "entry 'https://pbx.example.com'", server.BaseUrl);
        await SeesAsync(screen, "SignInPage");
        Do(screen, "tap", "button 'Sign in with a pairing code instead'");
        Do(screen, "type", "entry 'XXXX-XXXX-XXXX-XXXX'", code);
        await AppHarness.WaitUntilAsync(() => app.Window.Page is Welranex.Mobile.AppShell && app.Get<TunnelSession>().IsRegistered, 30);

        // A second start on the same folder finds the stored config, opens on the dialer without
        // onboarding and registers again.
        var again = AppHarness.Start("phone", folder);
        Assert.Contains("DialerPage", new HostScreen(again).Screen());
        await AppHarness.WaitUntilAsync(() => again.Get<TunnelSession>().IsRegistered, 30);
    }

    /// <summary>The app started on a stored config, as after a sign-in, on its text screen.</summary>
    private async Task<HostScreen> SignedInAsync(string idiom)
    {
        var folder = AppHarness.NewDataFolder();
        // Install first, so the new ConfigStore saves into the folder the app then starts on.
        HostPlatform.Install(folder, idiom);
        await new ConfigStore().SaveAsync(await server.EnrolAsync("alice", "alice-pass"), server.BaseUrl);
        return new HostScreen(AppHarness.Start(idiom, folder));
    }

    [Fact]
    public async Task The_phone_tab_bar_opens_the_tapped_tab()
    {
        var screen = await SignedInAsync("phone");
        Assert.Contains("tab 'Dialer' (shown)", screen.Screen());
        // The tap's own result already names HistoryPage; its Missed filter may render later, so
        // the test waits for it.
        Assert.Contains("| HistoryPage", Do(screen, "tap", "tab 'History'"));
        await SeesAsync(screen, "tap 'Missed'");
    }

    [Fact]
    public async Task A_control_inside_a_tappable_popover_is_reached()
    {
        var screen = await SignedInAsync("desktop");
        Do(screen, "tap", "button 'Meet and recordings'");
        Do(screen, "tap", "button 'Meet'");
        await SeesAsync(screen, "Weekly planning");
    }

    [Fact]
    public async Task A_list_footer_button_is_reached()
    {
        var screen = await SignedInAsync("desktop");
        Do(screen, "tap", "button 'Chat'");
        Do(screen, "tap", "button 'Browse channels'");
        await SeesAsync(screen, "row 'Support desk");
    }

    [Fact]
    public async Task A_tappable_part_of_a_list_row_is_reached()
    {
        // The server's voicemail object is kept so its Saved flag can be checked after the tap.
        var voicemail = server.App.State.AddVoicemail("201", "202", "Bob Brennan", new byte[44], 5);
        var screen = await SignedInAsync("phone");
        Do(screen, "tap", "tab 'Voicemail'");
        await SeesAsync(screen, "row 'Bob Brennan");
        Do(screen, "tap", "row 'Bob Brennan");
        // The four spaces must follow the number as well, matching the indented line of the Save
        // target inside the row.
        Do(screen, "tap", "    row tap 'Save'");
        await SeesAsync(screen, "row tap 'Unsave'");
        // Saving from the row changes the voicemail held by the server.
        Assert.True(voicemail.Saved);
    }
}
