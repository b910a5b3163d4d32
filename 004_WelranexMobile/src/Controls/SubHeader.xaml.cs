/*
 * Header control that shows a title and raises BackRequested when its back handler runs.
 */
namespace Welranex.Mobile.Controls;
public partial class SubHeader : ContentView
{
    public SubHeader()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The callback writes each new title straight into TitleLabel, turning null into an empty
    /// string.
    /// </summary>
    public static readonly BindableProperty TitleProperty = BindableProperty.Create(
        nameof(Title), typeof(string), typeof(SubHeader), string.Empty,
        BindingMode.OneWay, propertyChanged: (b, _, v) => ((SubHeader)b).TitleLabel.Text = (string?)v ?? string.Empty);

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public event EventHandler? BackRequested;

    /// <summary>
    /// This raises the event with empty arguments; nothing happens if there are no subscribers.
    /// </summary>
    private void OnBackClicked(object? sender, EventArgs e)
        => BackRequested?.Invoke(this, EventArgs.Empty);
}
