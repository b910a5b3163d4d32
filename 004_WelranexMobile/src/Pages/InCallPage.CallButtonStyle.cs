/*
 * Builds the style for the in-call buttons: transparent, borderless and unpadded, with corners
 * rounded at 32 and filling their layout slot. A visual state group gives the button a translucent
 * white background while it is pressed.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Welranex.Mobile.Pages;

public partial class InCallPage : ContentPage, IQueryAttributable
{
    /// <summary>
    /// Each call builds a new Style object, so every caller gets its own setters and state group.
    /// </summary>
    private static Style CreateCallButtonStyle()
    {
        var normalState = new VisualState();
        var pressedState = new VisualState();
        var commonStates = new VisualStateGroup();
        var visualStateGroups = new VisualStateGroupList();
        var style = new Style(typeof(Button));

        style.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = Colors.Transparent
        });
        style.Setters.Add(new Setter
        {
            Property = Button.BorderWidthProperty,
            Value = 0.0
        });
        // With Fill sizing, the shape depends on the slot: a button 64 units high gets fully
        // rounded ends.
        style.Setters.Add(new Setter
        {
            Property = Button.CornerRadiusProperty,
            Value = 32
        });
        style.Setters.Add(new Setter
        {
            Property = Button.PaddingProperty,
            Value = new Microsoft.Maui.Thickness(0.0)
        });
        style.Setters.Add(new Setter
        {
            Property = View.HorizontalOptionsProperty,
            Value = LayoutOptions.Fill
        });
        style.Setters.Add(new Setter
        {
            Property = View.VerticalOptionsProperty,
            Value = LayoutOptions.Fill
        });

        // The group and state names must match what VisualStateManager uses; any other spelling
        // means the state never applies.
        commonStates.Name = "CommonStates";

        normalState.Name = "Normal";
        // Normal repeats the transparent background so that leaving Pressed sets it back
        // explicitly.
        normalState.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = Colors.Transparent
        });
        commonStates.States.Add(normalState);

        pressedState.Name = "Pressed";
        pressedState.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = new Color(1f, 1f, 1f, 0.2509804f)
        });
        commonStates.States.Add(pressedState);

        visualStateGroups.Add(commonStates);

        style.Setters.Add(new Setter
        {
            Property = VisualStateManager.VisualStateGroupsProperty,
            Value = visualStateGroups
        });

        return style;
    }
}
