/*
 * Builds the in-call page's styles in code as fresh Style objects, one per call, for digit and
 * caption labels, rounded chrome tiles, accent icon paths and labels, and chrome buttons with a
 * focus ring. Each factory adds setters for fonts, sizes, alignment and colours. Most colours come
 * from LookupStaticResource, which reads the value once when the style is built. Because of this,
 * the keys must already be present in page or application resources before any factory runs, or
 * the call throws.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Path = Microsoft.Maui.Controls.Shapes.Path;

#nullable disable

namespace Welranex.Mobile.Pages
{
	public partial class InCallPage : ContentPage, IQueryAttributable
	{
		/// <summary>
		/// Searches the page's own Resources first and then the application's, so a page-level key
		/// overrides an app-wide one. If Application.Current is null, only the page is searched. A
		/// missing key throws KeyNotFoundException instead of returning null, so a missing colour
		/// fails at style creation rather than rendering as a default.
		/// </summary>
		object LookupStaticResource(string key)
		{
			if (Resources.TryGetValue(key, out var value))
				return value;
			if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			throw new KeyNotFoundException($"StaticResource not found for key {key}");
		}

		Style CreateDigitLabelStyle()
		{
			var style = new Style(typeof(Label));
			style.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "GeistMono" });
			style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 22.0 });
			// The colour is copied into the setter now, so later changes to the "OpSurface"
			// resource do not reach labels that already use this style.
			style.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = LookupStaticResource("OpSurface") });
			style.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
			style.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
			return style;
		}

		Style CreateCaptionLabelStyle()
		{
			var style = new Style(typeof(Label));
			style.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "GeistMono" });
			style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 10.0 });
			style.Setters.Add(new Setter { Property = Label.CharacterSpacingProperty, Value = 1.2 });
			style.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = LookupStaticResource("OpChromeIcon") });
			style.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
			return style;
		}

		Style CreateChromeTileStyle()
		{
			var style = new Style(typeof(Border));
			style.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 48.0 });
			// The converter parses the markup string, so this yields a RoundRectangle with a
			// corner radius of 10 on every corner.
			style.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new StrokeShapeTypeConverter().ConvertFromInvariantString("RoundRectangle 10") });
			// A stroke thickness of zero hides the outline, leaving only the rounded background
			// fill to show the tile shape.
			style.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 0.0 });
			style.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = LookupStaticResource("OpChromeAlt") });
			return style;
		}

		Style CreateAccentIconPathStyle()
		{
			var style = new Style(typeof(Path));
			style.Setters.Add(new Setter { Property = Shape.StrokeProperty, Value = LookupStaticResource("OpOnAccentBrush") });
			style.Setters.Add(new Setter { Property = Shape.StrokeThicknessProperty, Value = 1.6 });
			style.Setters.Add(new Setter { Property = Shape.StrokeLineCapProperty, Value = PenLineCap.Round });
			style.Setters.Add(new Setter { Property = Shape.StrokeLineJoinProperty, Value = PenLineJoin.Round });
			style.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 18.0 });
			style.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 18.0 });
			// Uniform stretch scales the path geometry to fit the 18 by 18 box without distortion,
			// whatever coordinate range the path data uses.
			style.Setters.Add(new Setter { Property = Shape.AspectProperty, Value = Stretch.Uniform });
			style.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
			return style;
		}

		Style CreateAccentIconLabelStyle()
		{
			var style = new Style(typeof(Label));
			style.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "Poppins" });
			style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 9.5 });
			style.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = LookupStaticResource("OpOnAccent") });
			style.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.9 });
			style.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
			return style;
		}

		Style CreateChromeButtonStyle()
		{
			var style = new Style(typeof(Button));
			style.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 40.0 });
			// Button.CornerRadiusProperty is an int property, so the value is given as 9 rather
			// than 9.0.
			style.Setters.Add(new Setter { Property = Button.CornerRadiusProperty, Value = 9 });
			style.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(0) });
			style.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 0.0 });
			style.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = LookupStaticResource("OpChromeAlt") });
			style.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = LookupStaticResource("OpOnAccent") });
			style.Setters.Add(new Setter { Property = Button.FontFamilyProperty, Value = "GeistMono" });
			style.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 17.0 });

			var normal = new VisualState { Name = "Normal" };
			// Resets the border width to zero, so the ring drawn by the Focused state disappears
			// when the button returns to Normal.
			normal.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 0.0 });

			// Unlike the colours fetched through LookupStaticResource, this is a DynamicResource
			// reference, so the focus border follows any later change to "OpFocus".
			var focusColor = new DynamicResource("OpFocus");
			var focused = new VisualState { Name = "Focused" };
			focused.Setters.Add(new Setter { Property = Button.BorderColorProperty, Value = focusColor });
			focused.Setters.Add(new Setter { Property = Button.BorderWidthProperty, Value = 2.0 });

			var commonStates = new VisualStateGroup { Name = "CommonStates" };
			commonStates.States.Add(normal);
			commonStates.States.Add(focused);

			var groups = new VisualStateGroupList();
			groups.Add(commonStates);
			// The visual state groups are installed through a style setter, so every button that
			// uses this style receives the Normal and Focused states.
			style.Setters.Add(new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = groups });
			return style;
		}
	}
}
