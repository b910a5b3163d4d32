using Microsoft.Maui.Handlers;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
namespace Welranex.Mobile.WinUI;

/// <summary>
/// Strips the Fluent field chrome from every Entry: border and padding go to zero,
/// and every resource that paints the TextBox field is remapped to transparent.
/// </summary>
internal static class EntryFieldChrome
{
    public static void Apply()
    {
        // Appended to the shared mapper, so it reaches every Entry created after Apply runs.
        EntryHandler.Mapper.AppendToMapping("WelranexChromelessField", (handler, _) =>
        {
            global::Microsoft.UI.Xaml.Controls.TextBox field = (global::Microsoft.UI.Xaml.Controls.TextBox)handler.PlatformView;
            global::Microsoft.UI.Xaml.Media.SolidColorBrush clear = new(global::Microsoft.UI.Colors.Transparent);
            field.BorderThickness = new(0);
            field.Padding = new(0);
            foreach (string resource in new[]
            {
                "TextControlBackground", "TextControlBackgroundPointerOver",
                "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
                "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
                "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled",
            })
            {
                // Setting these as local resources overrides the theme brushes for each visual
                // state, so hover, focus and disabled stay transparent too.
                field.Resources[resource] = clear;
            }
        });
    }
}
