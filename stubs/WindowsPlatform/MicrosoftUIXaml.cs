// Stand-in for WinUI 3 (Microsoft.UI.Xaml): the native Window with its AppWindow, Thickness,
// TextBox and SolidColorBrush, as far as 004's WinUI files touch them.
namespace Microsoft.UI.Xaml
{
    /// <summary>The native window MAUI hosts a page in. Here nothing is drawn.</summary>
    public class Window
    {
        public Microsoft.UI.Windowing.AppWindow AppWindow { get; } = new();
    }

    public struct Thickness
    {
        public Thickness(double uniformLength)
        {
            Left = Top = Right = Bottom = uniformLength;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class TextBox
    {
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }

        /// <summary>Local resources; a key set here overrides the theme's resource of the same key.</summary>
        public IDictionary<object, object> Resources { get; } = new Dictionary<object, object>();
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public class SolidColorBrush
    {
        public SolidColorBrush(global::Windows.UI.Color color)
        {
            Color = color;
        }

        public global::Windows.UI.Color Color { get; set; }
    }
}
