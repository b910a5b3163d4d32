using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Welranex.Mobile.Controls;

// Mail-style hover affordance. Shows the hidden trailing action (phone handset)
// only while the pointer is over the row — the call affordance. The row wires Pointer
// Entered/Exited to these handlers; the views are resolved by StyleId ("CallAffordance")
// in the enclosing XAML tree (Grid.Children would only search the Grid itself).
public static class RowAffordance {
    public static void OnPointerEntered(object? sender, PointerEventArgs e) => Set(sender, 1);
    public static void OnPointerExited(object? sender, PointerEventArgs e) => Set(sender, 0);

    private static void Set(object? sender, double opacity) {
        var element = sender as Element;
        // Checks the sender and at most two ancestors; the nearest level whose subtree holds the
        // tagged view wins, and if none does, nothing changes.
        for (int i = 0; element is not null && i < 3; element = element.Parent, i++) {
            var view = Find(element);
            if (view is not null) { view.Opacity = opacity; return; }
        }
    }

    private static View? Find(Element root) {
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren()) {
            if (child is View v && v.StyleId == "CallAffordance") return v;
            // Searches depth-first, so the first match in child order is returned.
            if (child is Element el && Find(el) is { } found) return found;
        }
        return null;
    }
}
