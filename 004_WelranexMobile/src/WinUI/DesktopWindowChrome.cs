/*
 * Adjusts the native title bar of a desktop window. Apply turns off maximizing when the presenter
 * allows it and paints the caption buttons from named operator colors. It also hooks
 * ThemeService.Changed, so the same painting runs again on the main thread after each theme
 * change. On a non-desktop idiom, or without an AppWindow, nothing is changed.
 */
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Platform;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using Welranex.Mobile.Services;
using Welranex.Mobile.ViewModels;

namespace Welranex.Mobile.WinUI;

/// <summary>
/// On the desktop the window is the floating phone, not a resizable application.
/// Minimize stays; maximize is disabled.
/// </summary>
internal static class DesktopWindowChrome
{
    public static void Apply(Microsoft.UI.Xaml.Window platformWindow)
    {
        if (DeviceInfo.Current.Idiom != DeviceIdiom.Desktop)
        {
            return;
        }

        Microsoft.UI.Windowing.AppWindow? appWindow = platformWindow.AppWindow;
        if (appWindow is null)
        {
            return;
        }

        if (appWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
        }

        ApplyCaptionColors(appWindow);

        /* Repaint the caption buttons when the theme changes. */
        ThemeService? theme = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService(typeof(ThemeService)) as ThemeService;
        if (theme is not null)
        {
            // Each Apply call adds its own handler holding this appWindow, and the repaint is
            // posted to the main thread rather than run inside the event.
            theme.Changed += () => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => ApplyCaptionColors(appWindow));
        }
    }

    /// <summary>
    /// The caption buttons take the operator palette over clear backgrounds.
    /// </summary>
    private static void ApplyCaptionColors(Microsoft.UI.Windowing.AppWindow appWindow)
    {
        Microsoft.UI.Windowing.AppWindowTitleBar? titleBar = appWindow.TitleBar;
        if (titleBar is null)
        {
            return;
        }

        // Alpha 0 leaves the button backgrounds fully transparent so the caption area shows
        // through, and only hover and press get a fill.
        titleBar.ButtonBackgroundColor = ColorHelper.FromArgb(0, 0, 0, 0);
        titleBar.ButtonInactiveBackgroundColor = ColorHelper.FromArgb(0, 0, 0, 0);
        titleBar.ButtonForegroundColor = ToNative(OperatorColors.Get("OpInk2"));
        titleBar.ButtonInactiveForegroundColor = ToNative(OperatorColors.Get("OpMutedSoft"));
        titleBar.ButtonHoverBackgroundColor = ToNative(OperatorColors.Get("OpHover"));
        titleBar.ButtonHoverForegroundColor = ToNative(OperatorColors.Get("OpInk"));
        titleBar.ButtonPressedBackgroundColor = ToNative(OperatorColors.Get("OpPress"));
        titleBar.ButtonPressedForegroundColor = ToNative(OperatorColors.Get("OpInk"));
    }

    /// <summary>
    /// MAUI channels run from 0 to 1 and are scaled to bytes with truncation, so 0.5 × 255 = 127.5
    /// becomes 127.
    /// </summary>
    private static Windows.UI.Color ToNative(Microsoft.Maui.Graphics.Color color) =>
        ColorHelper.FromArgb(
            (byte)(color.Alpha * 255),
            (byte)(color.Red * 255),
            (byte)(color.Green * 255),
            (byte)(color.Blue * 255));
}
