using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace Welranex.Mobile
{
    // Shared resource lookup helper.
    //
    // Pages, pickers and popups resolve their design tokens through these
    // helpers instead of repeating the Application.Current.Resources
    // lookup at each call site.
    // A missing/wrong-typed key resolves to the default value (TRANSPARENT
    // for colours).
    internal static class AppRes
    {
        /// <summary>
        /// Returns default when there is no current application, the key is absent, or the stored
        /// value is not a T; a present value of the wrong type looks the same as a missing key.
        /// </summary>
        public static T? Get<T>(string key)
            => Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true
                && v is T typed ? typed : default;

        public static bool TryGet<T>(string key, out T value)
        {
            if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out var v) == true
                && v is T typed)
            {
                value = typed;
                return true;
            }
            // On failure the out value is default, so callers must check the returned bool before
            // using it.
            value = default!;
            return false;
        }

        // Colour shorthand with the TRANSPARENT error path.
        public static Color GetColor(string key) => Get<Color>(key) ?? Colors.Transparent;
    }
}
