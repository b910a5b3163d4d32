// Stand-in for the Windows App SDK's Microsoft.UI.Windowing: the AppWindow behind a WinUI window,
// its overlapped presenter and its title bar caption colours.
namespace Microsoft.UI.Windowing;

public class AppWindow
{
    internal AppWindow()
    {
    }

    public OverlappedPresenter Presenter { get; } = new();

    public AppWindowTitleBar TitleBar { get; } = new();
}

public class OverlappedPresenter
{
    internal OverlappedPresenter()
    {
    }

    public bool IsMaximizable { get; set; } = true;
}

public class AppWindowTitleBar
{
    internal AppWindowTitleBar()
    {
    }

    public global::Windows.UI.Color? ButtonBackgroundColor { get; set; }
    public global::Windows.UI.Color? ButtonInactiveBackgroundColor { get; set; }
    public global::Windows.UI.Color? ButtonForegroundColor { get; set; }
    public global::Windows.UI.Color? ButtonInactiveForegroundColor { get; set; }
    public global::Windows.UI.Color? ButtonHoverBackgroundColor { get; set; }
    public global::Windows.UI.Color? ButtonHoverForegroundColor { get; set; }
    public global::Windows.UI.Color? ButtonPressedBackgroundColor { get; set; }
    public global::Windows.UI.Color? ButtonPressedForegroundColor { get; set; }
}
