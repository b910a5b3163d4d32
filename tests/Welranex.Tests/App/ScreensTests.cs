/*
 * Opens every page each shell can show, for each device idiom, first with no config and then with
 * a stored one, so a page that fails to build fails the test. OpenAll builds the shell's own
 * contents and then every page behind a route in Routing's private route table, which it reads by
 * reflection. On the desktop host the test also shows each section and each settings page through
 * their private methods.
 */
using System.Collections;
using System.Reflection;
using MauiHost;
using Welranex.Mobile.Pages;
using Welranex.Mobile.Services;
using Welranex.Tests.Server;

namespace Welranex.Tests.App;

[Collection("App")]
public class ScreensTests(ServerFixture server)
{
    /// <summary>
    /// Static is included so the same flags find Routing's private route table and its
    /// GetOrCreateContent.
    /// </summary>
    private static readonly BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>Builds every shell page and every page behind a route the shell registered.</summary>
    private static List<Page> OpenAll(HostApp app) => HostPlatform.RunOnMain(() =>
    {
        var shell = Assert.IsAssignableFrom<Shell>(app.Window.Page);
        var pages = shell.Items.SelectMany(i => i.Items).SelectMany(s => s.Items)
            .Select(c => ((IShellContentController)c).GetOrCreateContent()).ToList();
        var routes = (IDictionary)typeof(Routing).GetField("s_routes", Private)!.GetValue(null)!;
        var create = typeof(Routing).GetMethod("GetOrCreateContent", Private | BindingFlags.Public)!;
        foreach (string route in routes.Keys)
            pages.Add(Assert.IsAssignableFrom<Page>(create.Invoke(null, create.GetParameters().Length == 2 ? [route, app.Services] : [route])));
        return pages;
    });

    [Theory]
    [InlineData("desktop", typeof(DesktopHostPage), typeof(SystemUrlPage))]
    [InlineData("phone", typeof(DialerPage), typeof(QrScanPage))]
    [InlineData("tablet", typeof(PadRootPage), typeof(QrScanPage))]
    public async Task Every_page_of_each_shell_opens(string idiom, Type mainRoot, Type onboardingRoot)
    {
        // A fresh start has no config, so the first page is the idiom's onboarding root.
        var onboarding = OpenAll(AppHarness.Start(idiom));
        Assert.IsType(onboardingRoot, onboarding[0]);
        Assert.Contains(onboarding, p => p is SignInPage);

        var folder = AppHarness.NewDataFolder();
        // Install before saving, so the config lands in the folder the second start reads.
        HostPlatform.Install(folder, idiom);
        await new ConfigStore().SaveAsync(await server.EnrolAsync("alice", "alice-pass"), server.BaseUrl);
        var app = AppHarness.Start(idiom, folder);
        var pages = OpenAll(app);
        Assert.IsType(mainRoot, pages[0]);
        Assert.Contains(pages, p => p is InCallPage);
        Assert.Contains(pages, p => p is IncomingCallPage);
        Assert.Contains(pages, p => p is ConnectingPage);

        if (pages[0] is DesktopHostPage host)
        {
            HostPlatform.RunOnMain(() =>
            {
                var show = typeof(DesktopHostPage).GetMethod("ShowSection", Private)!;
                foreach (var section in new[] { "dialer", "contacts", "directory", "history", "chat", "voicemail", "meet", "recordings", "settings" })
                    show.Invoke(host, [section]);
                // The settings view is looked for inside the SectionHost layout, where showing its
                // section placed it.
                var settings = host.FindByName<View>("SectionHost") is Layout layout
                    ? layout.Children.OfType<SettingsDesktopView>().Single() : null;
                var open = typeof(SettingsDesktopView).GetMethod("OpenPage", Private)!;
                foreach (var page in new[] { "general", "audio", "behavior", "hotkeys", "integration", "about" })
                    open.Invoke(settings, [page]);
            });
        }
    }
}
