namespace Welranex.Mobile.Controls;

/// <summary>
/// The phone lists' rounded search field: a search glyph and an entry. <see cref="Text"/> is
/// TwoWay, so every keystroke reaches the bound search text.
/// </summary>
public partial class SearchField : ContentView
{
    /// <summary>Null placeholder is shown as empty text.</summary>
    public static readonly BindableProperty PlaceholderProperty =
        BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(SearchField),
            string.Empty, defaultBindingMode: BindingMode.OneWay,
            propertyChanged: (b, _, v) => ((SearchField)b).SearchEntry.Placeholder = (string?)v ?? string.Empty);

    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(SearchField),
            string.Empty, defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (b, _, v) =>
            {
                var field = (SearchField)b;
                var t = (string?)v ?? string.Empty;
                // Equal text stops the loop: setting Entry.Text raises TextChanged, which writes
                // Text back.
                if (field.SearchEntry.Text != t)
                {
                    field.SearchEntry.Text = t;
                }
            });

    public SearchField()
    {
        InitializeComponent();
        // Null text is stored as empty so bindings never see null from here.
        SearchEntry.TextChanged += (_, e) => Text = e.NewTextValue ?? string.Empty;
    }

    public string? Placeholder
    {
        get => (string?)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
