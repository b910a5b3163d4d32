using Welranex.Mobile.Services;

namespace Welranex.Mobile.Controls;

/// <summary>
/// The desktop window's title bar: the app's name, and the host of the connected phone
/// system under it (empty before one is set up).
/// </summary>
public sealed class DesktopTitleBar : TitleBar
{
    private readonly ConfigStore _store;

    public DesktopTitleBar(ConfigStore store)
    {
        _store = store;
        Title = "Welranex";
        this.SetDynamicResource(HeightRequestProperty, "OpTitleBarHeight");
        this.SetDynamicResource(BackgroundColorProperty, "OpBg");
        this.SetDynamicResource(ForegroundColorProperty, "OpInk2");
        RefreshHost();
    }

    /// <summary>Shows the host of the system now configured; called after sign-in and after a reset.</summary>
    public void RefreshHost()
    {
        Subtitle = _store.HasConfig ? ConfigStore.HostOf(_store.BaseUrl) : string.Empty;
    }
}
