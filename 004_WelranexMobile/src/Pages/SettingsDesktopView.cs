/*
 * Switches the settings screen between a top-level list and one sub-page at a time. While a
 * sub-page is shown, the bar and scroll view are hidden and the page appears in the host grid
 * under a titled header. Each sub-page is built from a key-to-factory table the first time it
 * opens, then cached and reused. Click handlers all route to one opening routine, and the back
 * handler undoes the visibility swap.
 */
using System.Collections.Generic;
using Welranex.Mobile.Controls;
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Pages;

public partial class SettingsDesktopView : ContentView
{
    /// <summary>
    /// Maps each key to its header title and view factory. OpenPage does nothing for a key not in
    /// this table.
    /// </summary>
    private readonly Dictionary<string, (string Title, System.Func<View> Factory)> _pages;
    /// <summary>
    /// Holds the sub-pages already built, so reopening one reuses the same instance and its state.
    /// </summary>
    private readonly Dictionary<string, View> _created = new();
    private ScreenBar ShellBar;
    private SubHeader SubHead;
    private ScrollView ShellScroll;
    private Grid SubHost;

    public SettingsDesktopView()
    {
        InitializeComponent();
        _pages = new Dictionary<string, (string, System.Func<View>)>
        {
            ["general"] = ("General", () => new SettingsGeneralView()),
            ["audio"] = ("Audio", () => new SettingsAudioView()),
            ["behavior"] = ("Behavior", () => new SettingsBehaviorView()),
            ["hotkeys"] = ("Hotkeys", () => new SettingsHotkeysView()),
            ["integration"] = ("Integration", () => new SettingsIntegrationView()),
            ["about"] = ("About", () => new AboutDesktopView())
        };
    }

    /// <summary>
    /// Opens the About page directly.
    /// </summary>
    public void OpenAbout() => OpenPage("about");

    private void OpenPage(string key)
    {
        if (!_pages.TryGetValue(key, out var page))
            return;

        if (!_created.TryGetValue(key, out var view))
        {
            view = page.Factory();
            // The binding context is copied only at creation, so a later change to this view's
            // context does not reach a page already in the cache.
            view.BindingContext = BindingContext;
            _created[key] = view;
        }

        // Re-derive the startup toggle from the real startup state every time
        // Behavior is opened.
        if (key == "behavior" && BindingContext is SettingsViewModel vm)
            vm.RefreshStartup();

        // Clearing the host before adding keeps exactly one sub-page in it.
        SubHost.Children.Clear();
        SubHost.Children.Add(view);
        SubHead.Title = page.Title;

        ShellBar.IsVisible = false;
        ShellScroll.IsVisible = false;
        SubHead.IsVisible = true;
        SubHost.IsVisible = true;
    }

    /// <summary>
    /// Only visibility is switched back. The last sub-page stays in the host and in the cache.
    /// </summary>
    private void OnBackRequested(object? sender, System.EventArgs e)
    {
        SubHead.IsVisible = false;
        SubHost.IsVisible = false;
        ShellBar.IsVisible = true;
        ShellScroll.IsVisible = true;
    }

    private void OnOpenGeneral(object? sender, System.EventArgs e) => OpenPage("general");
    private void OnOpenAudio(object? sender, System.EventArgs e) => OpenPage("audio");
    private void OnOpenBehavior(object? sender, System.EventArgs e) => OpenPage("behavior");
    private void OnOpenHotkeys(object? sender, System.EventArgs e) => OpenPage("hotkeys");
    private void OnOpenIntegration(object? sender, System.EventArgs e) => OpenPage("integration");
    private void OnAboutClicked(object? sender, System.EventArgs e) => OpenPage("about");
}
