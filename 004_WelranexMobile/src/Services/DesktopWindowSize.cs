namespace Welranex.Mobile.Services;

/// <summary>The desktop window's size, kept so the next launch opens at the last one.</summary>
public static class DesktopWindowSize
{
    private const string WidthKey = "welranex.desktop.windowWidth";
    private const string HeightKey = "welranex.desktop.windowHeight";

    /// <summary>The last saved width and height; the default phone-sized window before any save.</summary>
    public static (double Width, double Height) Load() =>
        (Preferences.Default.Get(WidthKey, 420d), Preferences.Default.Get(HeightKey, 760d));

    public static void Save(double width, double height)
    {
        Preferences.Default.Set(WidthKey, width);
        Preferences.Default.Set(HeightKey, height);
    }
}
