/*
 * Draws a single row of comma-separated options as equal-width tappable segments. On iOS they sit
 * as pills in a tinted trough; on every other platform they are joined outlined cells. Changing
 * Options or SelectedIndex rebuilds the whole view from scratch. A tap only writes SelectedIndex,
 * which flows back to a binding in two-way mode and triggers that rebuild. Colors, shadow and icon
 * come from named app resources.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Welranex.Mobile.Controls;

/// <summary>
/// Native segmented filter.
///
/// iOS — a tinted trough holding equal segments, the selected one a pill with
/// a soft shadow.
///
/// Android — connected outlined segments: adjacent borders merge into a single
/// hairline with rounded outer corners only, and the selected segment fills
/// with accent soft + a check.
/// </summary>
public sealed class SegmentedFilter : ContentView
{
    /// <summary>
    /// Changing the list throws away every segment and builds new ones, so no per-segment state
    /// survives a rebuild.
    /// </summary>
    public static readonly BindableProperty OptionsProperty =
        BindableProperty.Create(nameof(Options), typeof(string), typeof(SegmentedFilter), string.Empty,
            propertyChanged: (b, _, _) => ((SegmentedFilter)b).Rebuild());

    /// <summary>
    /// The value is not clamped: with three options, -1 or 5 simply leaves no segment selected.
    /// </summary>
    public static readonly BindableProperty SelectedIndexProperty =
        BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SegmentedFilter), 0,
            BindingMode.TwoWay, propertyChanged: (b, _, _) => ((SegmentedFilter)b).Rebuild());

    public string Options
    {
        get => (string)GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    private void Rebuild()
    {
        // Example: "All, Missed ,,Inbound" yields the three options "All", "Missed" and "Inbound",
        // with blanks and padding dropped.
        var opts = Options.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // With nothing to show, the control clears its content rather than drawing an empty
        // trough.
        if (opts.Length == 0) { Content = null; return; }

        // Every platform that is not iOS, not only Android, gets the outlined layout.
        Content = DeviceInfo.Platform == DevicePlatform.iOS ? BuildIos(opts) : BuildAndroid(opts);
    }

    // ---------------------------------------------------------------- iOS
    private View BuildIos(string[] options)
    {
        var track = new Grid { ColumnSpacing = 2 };
        // The 2-unit padding and 2-unit column spacing let the trough color show around and
        // between the pills.
        var surround = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 9 },
            BackgroundColor = AppRes.GetColor("OpControl"),
            Margin = new Thickness(16, 0, 16, 10),
            Padding = 2,
            Content = track,
        };

        for (int i = 0; i < options.Length; i++)
        {
            // Star columns split the width evenly, so with three options each takes a third.
            track.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var selected = i == SelectedIndex;

            var lbl = new Label
            {
                Text = options[i],
                FontFamily = selected ? "PoppinsSemiBold" : "Poppins",
                FontSize = 13,
                TextColor = AppRes.GetColor(selected ? "OpAccentInk" : "OpInk2"),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            var pill = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 7 },
                BackgroundColor = selected ? AppRes.GetColor("OpControlPill") : Colors.Transparent,
                HeightRequest = 28,
                Content = lbl,
            };
            // The shadow is optional; if the resource is missing, the selected pill is drawn flat.
            if (selected && AppRes.TryGet<Shadow>("OpElevPill", out var elev))
                pill.Shadow = elev;

            AddTap(pill, i);
            Grid.SetColumn(pill, i);
            track.Add(pill);
        }

        return surround;
    }

    // ------------------------------------------------------------ Android
    private View BuildAndroid(string[] options)
    {
        var group = new Grid
        {
            ColumnSpacing = 0,
            Margin = new Thickness(16, 0, 16, 12),
        };

        for (int i = 0; i < options.Length; i++)
        {
            group.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            bool selected = i == SelectedIndex;
            bool first = i == 0;
            bool last = i == options.Length - 1;

            var body = new HorizontalStackLayout
            {
                Spacing = 5,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            // Only the selected cell gets a check glyph, placed before the label; its geometry and
            // style are applied only when those resources exist.
            if (selected)
            {
                var check = new Microsoft.Maui.Controls.Shapes.Path { WidthRequest = 15, HeightRequest = 15, VerticalOptions = LayoutOptions.Center };
                if (AppRes.TryGet<Microsoft.Maui.Controls.Shapes.Geometry>("IconCheck", out var ico)) check.Data = ico;
                if (AppRes.TryGet<Style>("OpIconButtonGlyph", out var gs)) check.Style = gs;
                check.Stroke = new SolidColorBrush(AppRes.GetColor("OpAccentInk"));
                body.Add(check);
            }
            body.Add(new Label
            {
                Text = options[i],
                FontFamily = selected ? "PoppinsMedium" : "Poppins",
                FontSize = 13,
                TextColor = AppRes.GetColor(selected ? "OpAccentInk" : "OpInk2"),
                VerticalOptions = LayoutOptions.Center,
            });

            // Each cell after the first is shifted 1 unit left, so its 1-unit left stroke lands on
            // its neighbour's right stroke and draws one shared hairline. Corners run top-left,
            // top-right, bottom-left, bottom-right: the first cell rounds its left side, the last
            // its right, and a single option rounds all four. 19 is half the 38 height, which
            // gives fully round ends.
            var cell = new Border
            {
                Stroke = new SolidColorBrush(AppRes.GetColor("OpHairline")),
                StrokeThickness = 1,
                Margin = first ? 0 : new Thickness(-1, 0, 0, 0),   // overlap → merged border
                StrokeShape = new RoundRectangle
                {
                    CornerRadius = new CornerRadius(first ? 19 : 0, last ? 19 : 0, first ? 19 : 0, last ? 19 : 0),
                },
                BackgroundColor = selected ? AppRes.GetColor("OpAccentSoft") : Colors.Transparent,
                HeightRequest = 38,
                Content = body,
            };
            AddTap(cell, i);
            Grid.SetColumn(cell, i);
            group.Add(cell);
        }

        return group;
    }

    /// <summary>
    /// The index arrives as a parameter, so each handler keeps its own value rather than the loop
    /// variable's final one.
    /// </summary>
    private void AddTap(View v, int index)
    {
        var tap = new TapGestureRecognizer();
        // Setting the property runs Rebuild, which replaces this view. Re-tapping the selected
        // segment leaves the value unchanged, so nothing is rebuilt.
        tap.Tapped += (_, _) => SelectedIndex = index;
        v.GestureRecognizers.Add(tap);
    }
}
