// Stand-in for the Windows App SDK's Microsoft.UI.Colors and Microsoft.UI.ColorHelper (WinUI 3).
namespace Microsoft.UI;

public static class Colors
{
    public static global::Windows.UI.Color Transparent => ColorHelper.FromArgb(0, 255, 255, 255);
}

public static class ColorHelper
{
    public static global::Windows.UI.Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
}
