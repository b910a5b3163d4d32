/*
 * Keeps a search entry, a filter picker and a trailing glyph button in step with bindable
 * properties, with each property-changed callback pushing its value into a named child control.
 * Search text and filter index flow both ways. The entry's TextChanged handler and OnFilterChanged
 * write back into SearchText and FilterIndex, and the callbacks for those properties push values
 * the other way only when they differ, which stops the two directions from feeding each other. A
 * filter index can be bound before any filter items exist; it is kept and applied once a non-empty
 * list arrives.
 */
using System.Collections;
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;

namespace Welranex.Mobile.Controls;

/// <summary>
/// Screen bar that docks beneath a page's top bar. Two modes for one
/// control: a search + filter field with no trailing action (list
/// screens), or a help-text field with an optional trailing glyph
/// button.
/// </summary>
public partial class ScreenBar : ContentView
{
    public static readonly BindableProperty PlaceholderProperty =
        BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(ScreenBar),
            string.Empty, defaultBindingMode: BindingMode.OneWay,
            propertyChanged: (b, _, v) => ((ScreenBar)b).SearchEntry.Placeholder = (string?)v ?? string.Empty);

    public static readonly BindableProperty SearchTextProperty =
        BindableProperty.Create(nameof(SearchText), typeof(string), typeof(ScreenBar),
            string.Empty, defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (b, _, v) =>
            {
                var bar = (ScreenBar)b;
                var t = (string?)v ?? string.Empty;
                // Without this equality check, the write below would raise TextChanged, which sets
                // SearchText again and would loop back into this callback.
                if (bar.SearchEntry.Text != t)
                {
                    bar.SearchEntry.Text = t;
                }
            });

    public static readonly BindableProperty FilterItemsProperty =
        BindableProperty.Create(nameof(FilterItems), typeof(IList), typeof(ScreenBar),
            default(IList), defaultBindingMode: BindingMode.OneWay,
            propertyChanged: (b, _, v) =>
            {
                var bar = (ScreenBar)b;
                bar.FilterPicker.ItemsSource = (IList?)v;
                bar.FilterPicker.IsVisible = (v is IList l) && l.Count > 0;
                // A picker with no selection reports -1. If FilterIndex was bound earlier, say to
                // 2, and a three-item list now arrives, the picker selects index 2 instead of
                // staying empty.
                if (v is IList items && items.Count > 0 && bar.FilterPicker.SelectedIndex < 0)
                {
                    bar.FilterPicker.SelectedIndex = bar.FilterIndex;
                }
            });

    public static readonly BindableProperty FilterIndexProperty =
        BindableProperty.Create(nameof(FilterIndex), typeof(int), typeof(ScreenBar),
            0, defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (b, _, v) =>
            {
                var bar = (ScreenBar)b;
                var i = (int)(v ?? 0);
                // While the picker has no items, the index is only stored in the property. The
                // FilterItems callback applies it later. The inequality check also stops a repeat
                // write when the change came from OnFilterChanged.
                if (bar.FilterPicker.ItemsSource is { Count: > 0 } && bar.FilterPicker.SelectedIndex != i)
                {
                    bar.FilterPicker.SelectedIndex = i;
                }
            });

    public static readonly BindableProperty TrailingGlyphProperty =
        BindableProperty.Create(nameof(TrailingGlyph), typeof(Geometry), typeof(ScreenBar),
            default(Geometry), defaultBindingMode: BindingMode.OneWay,
            propertyChanged: (b, _, v) =>
            {
                var bar = (ScreenBar)b;
                bar.TrailingGlyphPath.Data = (Geometry?)v;
                // Whether the trailing action shows depends only on the glyph. Setting a command
                // without a glyph leaves the button hidden.
                bar.TrailingAction.IsVisible = v is not null;
            });

    public static readonly BindableProperty TrailingCommandProperty =
        BindableProperty.Create(nameof(TrailingCommand), typeof(ICommand), typeof(ScreenBar),
            default(ICommand), defaultBindingMode: BindingMode.OneWay,
            propertyChanged: (b, _, v) => ((ScreenBar)b).TrailingButton.Command = (ICommand?)v);

    public ScreenBar()
    {
        InitializeComponent();
        // A null new text is stored as an empty string, so edits made in the entry never write
        // null into SearchText.
        SearchEntry.TextChanged += (_, e) => SearchText = e.NewTextValue ?? string.Empty;
    }

    public string? Placeholder
    {
        get => (string?)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string? SearchText
    {
        get => (string?)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    /// <summary>Filter values; an empty or null list hides the picker.</summary>
    public IList? FilterItems
    {
        get => (IList?)GetValue(FilterItemsProperty);
        set => SetValue(FilterItemsProperty, value);
    }

    public int FilterIndex
    {
        get => (int)(GetValue(FilterIndexProperty) ?? 0);
        set => SetValue(FilterIndexProperty, value);
    }

    /// <summary>Mono glyph in the trailing help button; null hides it.</summary>
    public Geometry? TrailingGlyph
    {
        get => (Geometry?)GetValue(TrailingGlyphProperty);
        set => SetValue(TrailingGlyphProperty, value);
    }

    public ICommand? TrailingCommand
    {
        get => (ICommand?)GetValue(TrailingCommandProperty);
        set => SetValue(TrailingCommandProperty, value);
    }

    private void OnFilterChanged(object? sender, EventArgs e)
    {
        // An index of -1 means the picker has no selection. Skipping it keeps the last real
        // FilterIndex instead of pushing -1 to the binding.
        if (FilterPicker.SelectedIndex >= 0)
        {
            FilterIndex = FilterPicker.SelectedIndex;
        }
    }

    // Focus ring around the search field only (the trailing button
    // shows its own ring through its Focused visual state).
    private void OnSearchFocusChanged(object? sender, FocusEventArgs e) =>
        SearchFocusRing.IsVisible = e.IsFocused;
}
