/*
 * Draws one navigation-rail slot and raises Activated when it is tapped while not dimmed. Each
 * visual property's change callback calls UpdateVisuals or UpdateBadge. Those methods rebuild the
 * named XAML elements (EdgeBar, Pill, the two glyph paths, Badge) from the current values of all
 * related properties, so the order in which properties are set does not change the result. Tooltip
 * text is copied onto both the view and HitTarget, and colors are looked up by token name through
 * OperatorColors.
 */
using Welranex.Mobile.ViewModels;
using Microsoft.Maui.Controls.Shapes;

namespace Welranex.Mobile.Controls;

/// <summary>
/// One rail destination: a 52×42 slot with an active edge-bar + accent pill,
/// a 19 points vector glyph (stroke or filled), an optional badge, and the
/// whole slot as one hit target.
/// </summary>
public partial class RailSlot : ContentView
{
    /// <summary>
    /// The geometry goes straight into whichever glyph path is visible, so a null value leaves that
    /// path with no shape.
    /// </summary>
    public static readonly BindableProperty GlyphProperty = BindableProperty.Create(
        nameof(Glyph),
        typeof(Geometry),
        typeof(RailSlot),
        propertyChanged: (b, _, _) => ((RailSlot)b).UpdateVisuals());

    public static readonly BindableProperty IsFilledGlyphProperty = BindableProperty.Create(
        nameof(IsFilledGlyph),
        typeof(bool),
        typeof(RailSlot),
        false,
        propertyChanged: (b, _, _) => ((RailSlot)b).UpdateVisuals());

    public static readonly BindableProperty IsActiveProperty = BindableProperty.Create(
        nameof(IsActive),
        typeof(bool),
        typeof(RailSlot),
        false,
        propertyChanged: (b, _, _) => ((RailSlot)b).UpdateVisuals());

    public static readonly BindableProperty IsDimmedProperty = BindableProperty.Create(
        nameof(IsDimmed),
        typeof(bool),
        typeof(RailSlot),
        false,
        propertyChanged: (b, _, _) => ((RailSlot)b).UpdateVisuals());

    /// <summary>
    /// With the default empty text the badge stays hidden even when IsBadgeVisible is true, because
    /// UpdateBadge needs both.
    /// </summary>
    public static readonly BindableProperty BadgeTextProperty = BindableProperty.Create(
        nameof(BadgeText),
        typeof(string),
        typeof(RailSlot),
        string.Empty,
        propertyChanged: (b, _, _) => ((RailSlot)b).UpdateBadge());

    public static readonly BindableProperty IsBadgeVisibleProperty = BindableProperty.Create(
        nameof(IsBadgeVisible),
        typeof(bool),
        typeof(RailSlot),
        false,
        propertyChanged: (b, _, _) => ((RailSlot)b).UpdateBadge());

    public static readonly BindableProperty BadgeIsAccentProperty = BindableProperty.Create(
        nameof(BadgeIsAccent),
        typeof(bool),
        typeof(RailSlot),
        false,
        propertyChanged: (b, _, _) => ((RailSlot)b).UpdateBadge());

    public static readonly BindableProperty TooltipProperty = BindableProperty.Create(
        nameof(Tooltip),
        typeof(string),
        typeof(RailSlot),
        string.Empty,
        propertyChanged: (b, _, v) =>
        {
            // The new value arrives typed as object, so it is coalesced to an empty string before
            // it becomes the accessibility description.
            var slot = (RailSlot)b;
            ToolTipProperties.SetText(slot, v);
            // HitTarget gets the same tooltip as the slot, so hovering over the inner hit area
            // still shows the text.
            ToolTipProperties.SetText(slot.HitTarget, v);
            SemanticProperties.SetDescription(slot.HitTarget, (v as string) ?? string.Empty);
        });

    public RailSlot() => InitializeComponent();

    public Geometry? Glyph
    {
        get => (Geometry?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public bool IsFilledGlyph
    {
        get => (bool)GetValue(IsFilledGlyphProperty);
        set => SetValue(IsFilledGlyphProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public bool IsDimmed
    {
        get => (bool)GetValue(IsDimmedProperty);
        set => SetValue(IsDimmedProperty, value);
    }

    public string BadgeText
    {
        get => (string)GetValue(BadgeTextProperty);
        set => SetValue(BadgeTextProperty, value);
    }

    public bool IsBadgeVisible
    {
        get => (bool)GetValue(IsBadgeVisibleProperty);
        set => SetValue(IsBadgeVisibleProperty, value);
    }

    public bool BadgeIsAccent
    {
        get => (bool)GetValue(BadgeIsAccentProperty);
        set => SetValue(BadgeIsAccentProperty, value);
    }

    public string Tooltip
    {
        get => (string)GetValue(TooltipProperty);
        set => SetValue(TooltipProperty, value);
    }

    public event EventHandler? Activated;

    private void OnHitTargetClicked(object? sender, EventArgs e)
    {
        // This matches the disabled HitTarget set in UpdateVisuals, so a dimmed slot never raises
        // Activated.
        if (!IsDimmed)
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    // Tokens: pill fill OpAccentSoft when active, transparent otherwise;
    // glyph tint OpAccentInk when active, OpMuted (OpMutedSoft when dimmed)
    // otherwise.
    private void UpdateVisuals()
    {
        EdgeBar.IsVisible = IsActive;
        Pill.BackgroundColor = IsActive
            ? OperatorColors.Get("OpAccentSoft")
            : Colors.Transparent;
        // A dimmed slot keeps its layout but shows its pill at 55% opacity.
        Pill.Opacity = IsDimmed ? 0.55 : 1;
        HitTarget.IsEnabled = !IsDimmed;

        // Active takes precedence over dimmed. For example, IsActive and IsDimmed both true give
        // OpAccentInk, while the pill is still faded and HitTarget is disabled.
        var tint = OperatorColors.Get(
            IsActive ? "OpAccentInk" : (IsDimmed ? "OpMutedSoft" : "OpMuted"));

        // Exactly one of the two paths is shown. The hidden path keeps its previous Data and
        // brush, because only the visible one is rewritten below.
        StrokeGlyph.IsVisible = !IsFilledGlyph;
        FillGlyph.IsVisible = IsFilledGlyph;
        if (IsFilledGlyph)
        {
            FillGlyph.Data = Glyph;
            // Each call creates a new brush from the current tint, so a theme change in
            // OperatorColors appears only after the next property change.
            FillGlyph.Fill = new SolidColorBrush(tint);
        }
        else
        {
            StrokeGlyph.Data = Glyph;
            StrokeGlyph.Stroke = new SolidColorBrush(tint);
        }
    }

    // Tokens: badge fill OpError, or OpAccent for the accent variant.
    private void UpdateBadge()
    {
        // Text of " " still counts as non-empty here and would show the badge.
        Badge.IsVisible = IsBadgeVisible && !string.IsNullOrEmpty(BadgeText);
        Badge.BackgroundColor = OperatorColors.Get(BadgeIsAccent ? "OpAccent" : "OpError");
        BadgeLabel.Text = BadgeText;
    }
}
