/*
 * Builds the settings screen in code: a search bar over scrolling cards, with a hidden sub-header
 * and sub-page host sharing the same two grid rows.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Welranex.Mobile.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace Welranex.Mobile.Pages;

public partial class SettingsDesktopView : ContentView
{
	/// <summary>
	/// Styles are added to Resources before CreatePageRow looks them up by key, and any missing
	/// resource key throws.
	/// </summary>
	[MemberNotNull(nameof(ShellBar))]
	[MemberNotNull(nameof(SubHead))]
	[MemberNotNull(nameof(ShellScroll))]
	[MemberNotNull(nameof(SubHost))]
	private void InitializeComponent()
	{
		object FindStaticResource(string key)
		{
			if (Resources.TryGetValue(key, out var value))
				return value;
			if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			throw new KeyNotFoundException($"StaticResource not found for key {key}");
		}

		INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
		NameScope.SetNameScope(this, nameScope);

		ShellBar = new ScreenBar();
		nameScope.RegisterName("ShellBar", ShellBar);
		ShellBar.StyleId ??= "ShellBar";

		SubHead = new SubHeader();
		nameScope.RegisterName("SubHead", SubHead);
		SubHead.StyleId ??= "SubHead";

		ShellScroll = new ScrollView();
		nameScope.RegisterName("ShellScroll", ShellScroll);
		ShellScroll.StyleId ??= "ShellScroll";

		SubHost = new Grid();
		nameScope.RegisterName("SubHost", SubHost);
		SubHost.StyleId ??= "SubHost";

		// Page row styles
		var pageRowStyle = new Style(typeof(Grid));
		pageRowStyle.Setters.Add(new Setter { Property = Grid.ColumnDefinitionsProperty, Value = new ColumnDefinitionCollection(new ColumnDefinition(new GridLength(28)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(16))) });
		pageRowStyle.Setters.Add(new Setter { Property = Grid.ColumnSpacingProperty, Value = 10d });
		pageRowStyle.Setters.Add(new Setter { Property = Microsoft.Maui.Controls.Layout.PaddingProperty, Value = new Thickness(12, 10) });
		Resources.Add("PageRow", pageRowStyle);

		var pageRowTileStyle = new Style(typeof(Border));
		pageRowTileStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 28d });
		pageRowTileStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 28d });
		pageRowTileStyle.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = 8 } });
		pageRowTileStyle.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = FindStaticResource("OpHairlineBrush") });
		pageRowTileStyle.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
		pageRowTileStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindStaticResource("OpSurfaceAlt") });
		pageRowTileStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
		pageRowTileStyle.Setters.Add(new Setter { Property = VisualElement.InputTransparentProperty, Value = true });
		Resources.Add("PageRowTile", pageRowTileStyle);

		var pageRowGlyphStyle = new Style(typeof(Path)) { BasedOn = (Style)FindStaticResource("OpIconButtonGlyph") };
		pageRowGlyphStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 16d });
		pageRowGlyphStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 16d });
		pageRowGlyphStyle.Setters.Add(new Setter { Property = Shape.StrokeProperty, Value = FindStaticResource("OpMutedBrush") });
		Resources.Add("PageRowGlyph", pageRowGlyphStyle);

		var pageRowChevronStyle = new Style(typeof(Path)) { BasedOn = (Style)FindStaticResource("OpIconButtonGlyph") };
		pageRowChevronStyle.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 16d });
		pageRowChevronStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 16d });
		pageRowChevronStyle.Setters.Add(new Setter { Property = Shape.StrokeProperty, Value = FindStaticResource("OpMutedSoftBrush") });
		pageRowChevronStyle.Setters.Add(new Setter { Property = VisualElement.InputTransparentProperty, Value = true });
		Resources.Add("PageRowChevron", pageRowChevronStyle);

		BoxView CreateDivider(string? visibilityPath)
		{
			var divider = new BoxView { HeightRequest = 1 };
			divider.SetValue(BoxView.ColorProperty, FindStaticResource("OpHairlineSoft"));
			if (visibilityPath != null)
				divider.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);
			return divider;
		}

		Grid CreatePageRow(string visibilityPath, string iconKey, string title, string subtitle, EventHandler clicked, string description)
		{
			var row = new Grid { Style = (Style)Resources["PageRow"] };
			row.SetBinding(VisualElement.IsVisibleProperty, visibilityPath);

			var tile = new Border { Style = (Style)Resources["PageRowTile"] };
			var glyph = new Path();
			glyph.SetValue(Path.DataProperty, FindStaticResource(iconKey));
			glyph.Style = (Style)Resources["PageRowGlyph"];
			tile.Content = glyph;
			row.Children.Add(tile);

			var texts = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
			Grid.SetColumn(texts, 1);
			var titleLabel = new Label { Text = title };
			titleLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("OpSettingTitle"));
			texts.Children.Add(titleLabel);
			var subtitleLabel = new Label { Text = subtitle };
			subtitleLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("OpSettingSub"));
			texts.Children.Add(subtitleLabel);
			row.Children.Add(texts);

			var chevron = new Path();
			Grid.SetColumn(chevron, 2);
			chevron.SetValue(Path.DataProperty, FindStaticResource("IconChevronRight"));
			chevron.Style = (Style)Resources["PageRowChevron"];
			row.Children.Add(chevron);

			var overlay = new Button { Margin = new Thickness(-12, -10) };
			Grid.SetColumnSpan(overlay, 3);
			overlay.SetValue(VisualElement.StyleProperty, FindStaticResource("OpRowOverlayButton"));
			overlay.Clicked += clicked;
			SemanticProperties.SetDescription(overlay, description);
			row.Children.Add(overlay);

			return row;
		}

		// Root
		var rootGrid = new Grid
		{
			RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star)),
		};
		rootGrid.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("OpBg"));

		Grid.SetRow(ShellBar, 0);
		ShellBar.SetValue(ScreenBar.PlaceholderProperty, "Search settings");
		ShellBar.SetBinding(ScreenBar.SearchTextProperty, "SettingsSearch");
		rootGrid.Children.Add(ShellBar);

		Grid.SetRow(SubHead, 0);
		SubHead.IsVisible = false;
		SubHead.BackRequested += OnBackRequested;
		rootGrid.Children.Add(SubHead);

		Grid.SetRow(ShellScroll, 1);
		var rows = new VerticalStackLayout { Padding = new Thickness(12, 12, 12, 16), Spacing = 12 };

		// Connection card
		var connectionCard = new Border();
		connectionCard.SetValue(VisualElement.StyleProperty, FindStaticResource("OpCard"));
		connectionCard.Padding = new Thickness(0);
		var connectionStack = new VerticalStackLayout();

		var profileRow = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(new GridLength(40)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(30))),
			ColumnSpacing = 11,
			Padding = new Thickness(12),
		};

		var avatarSlot = new Grid { WidthRequest = 40, HeightRequest = 40 };
		Grid.SetColumn(avatarSlot, 0);

		var avatarRing = new Ellipse { WidthRequest = 40, HeightRequest = 40 };
		avatarRing.SetBinding(Shape.FillProperty, "ProfileAvatarColor");
		avatarRing.SetBinding(VisualElement.IsVisibleProperty, "HasProfile");
		avatarSlot.Children.Add(avatarRing);

		var avatarPlaceholder = new Ellipse { WidthRequest = 40, HeightRequest = 40 };
		avatarPlaceholder.SetValue(Shape.FillProperty, FindStaticResource("OpAccentSoftBrush"));
		avatarPlaceholder.SetBinding(VisualElement.IsVisibleProperty, "HasNoProfile");
		avatarSlot.Children.Add(avatarPlaceholder);

		var avatarInitials = new Label { FontFamily = "PoppinsSemiBold", FontSize = 13, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
		avatarInitials.SetBinding(Label.TextProperty, "ProfileInitials");
		avatarInitials.SetValue(Label.TextColorProperty, FindStaticResource("OpOnAccent"));
		avatarInitials.SetBinding(VisualElement.IsVisibleProperty, "HasProfile");
		avatarSlot.Children.Add(avatarInitials);

		var presence = new Ellipse { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.End };
		presence.SetValue(VisualElement.StyleProperty, FindStaticResource("StatusDot"));
		presence.SetBinding(Shape.FillProperty, "ProfilePresenceColor");
		avatarSlot.Children.Add(presence);
		profileRow.Children.Add(avatarSlot);

		var nameStack = new VerticalStackLayout { Spacing = 1, VerticalOptions = LayoutOptions.Center };
		Grid.SetColumn(nameStack, 1);
		var nameLabel = new Label { FontFamily = "PoppinsMedium", FontSize = 13.5, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1 };
		nameLabel.SetBinding(Label.TextProperty, "ProfileName");
		nameLabel.SetValue(Label.TextColorProperty, FindStaticResource("OpInk"));
		nameStack.Children.Add(nameLabel);
		var extensionLabel = new Label { FontFamily = "GeistMono", FontSize = 11 };
		extensionLabel.SetBinding(Label.TextProperty, "ProfileExtension");
		extensionLabel.SetValue(Label.TextColorProperty, FindStaticResource("OpMuted"));
		nameStack.Children.Add(extensionLabel);
		profileRow.Children.Add(nameStack);

		var pairCorner = new Grid { WidthRequest = 30, HeightRequest = 30, VerticalOptions = LayoutOptions.Center };
		Grid.SetColumn(pairCorner, 2);
		ToolTipProperties.SetText(pairCorner, "Pair a phone");
		var qrGlyph = new Path();
		qrGlyph.SetValue(Path.DataProperty, FindStaticResource("IconQr"));
		qrGlyph.SetValue(VisualElement.StyleProperty, FindStaticResource("OpIconButtonGlyph"));
		qrGlyph.SetValue(Shape.StrokeProperty, FindStaticResource("OpAccentInkBrush"));
		pairCorner.Children.Add(qrGlyph);
		var pairButton = new Button();
		pairButton.SetValue(VisualElement.StyleProperty, FindStaticResource("OpRowOverlayButton"));
		pairButton.CornerRadius = 7;
		pairButton.SetBinding(Button.CommandProperty, "PairPhoneCommand");
		SemanticProperties.SetDescription(pairButton, "Pair a phone");
		pairCorner.Children.Add(pairButton);
		profileRow.Children.Add(pairCorner);
		connectionStack.Children.Add(profileRow);

		connectionStack.Children.Add(CreateDivider(null));

		var connectionRow = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)),
			ColumnSpacing = 10,
			Padding = new Thickness(12, 10),
		};
		var connectionTexts = new VerticalStackLayout { Spacing = 1 };
		Grid.SetColumn(connectionTexts, 0);
		var connectionTitle = new Label { Text = "Connection" };
		connectionTitle.SetValue(VisualElement.StyleProperty, FindStaticResource("OpSettingTitle"));
		connectionTexts.Children.Add(connectionTitle);
		var connectionLine = new Label();
		connectionLine.SetBinding(Label.TextProperty, "ConnectionLine");
		connectionLine.SetValue(VisualElement.StyleProperty, FindStaticResource("OpSettingSub"));
		connectionLine.LineBreakMode = LineBreakMode.TailTruncation;
		connectionLine.MaxLines = 2;
		connectionTexts.Children.Add(connectionLine);
		var staleHint = new Label { Text = "Sign in again for live lists", FontFamily = "Poppins", FontSize = 11 };
		staleHint.SetBinding(VisualElement.IsVisibleProperty, "HasStaleConfig");
		staleHint.SetValue(Label.TextColorProperty, FindStaticResource("OpWarning"));
		connectionTexts.Children.Add(staleHint);
		connectionRow.Children.Add(connectionTexts);

		var connectionDot = new Ellipse { WidthRequest = 8, HeightRequest = 8, VerticalOptions = LayoutOptions.Center };
		Grid.SetColumn(connectionDot, 1);
		connectionDot.SetBinding(Shape.FillProperty, "ConnectionDotColor");
		connectionRow.Children.Add(connectionDot);
		connectionStack.Children.Add(connectionRow);

		connectionStack.Children.Add(CreateDivider(null));

		var connectionButtons = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 8,
			Padding = new Thickness(10),
		};
		var reconnectButton = new Button { Text = "Reconnect" };
		Grid.SetColumn(reconnectButton, 0);
		reconnectButton.SetValue(VisualElement.StyleProperty, FindStaticResource("OpButtonSecondary"));
		reconnectButton.SetValue(VisualElement.HeightRequestProperty, FindStaticResource("OpButtonHeightSm"));
		reconnectButton.FontSize = 12.5;
		reconnectButton.SetBinding(Button.CommandProperty, "ReconnectCommand");
		connectionButtons.Children.Add(reconnectButton);
		var signOutButton = new Button { Text = "Sign out" };
		Grid.SetColumn(signOutButton, 1);
		signOutButton.SetValue(VisualElement.StyleProperty, FindStaticResource("OpButtonDangerQuiet"));
		signOutButton.SetBinding(Button.CommandProperty, "SignOutCommand");
		connectionButtons.Children.Add(signOutButton);
		connectionStack.Children.Add(connectionButtons);

		connectionCard.Content = connectionStack;
		rows.Children.Add(connectionCard);

		// Pages card
		var pagesCard = new Border();
		pagesCard.SetValue(VisualElement.StyleProperty, FindStaticResource("OpCard"));
		pagesCard.Padding = new Thickness(0);
		pagesCard.SetBinding(VisualElement.IsVisibleProperty, "ShowPagesCard");
		var pagesStack = new VerticalStackLayout();

		pagesStack.Children.Add(CreatePageRow("ShowGeneralRow", "IconCog", "General", "Theme, language, BLF panel", OnOpenGeneral, "General settings"));
		pagesStack.Children.Add(CreateDivider("ShowAudioRow"));
		pagesStack.Children.Add(CreatePageRow("ShowAudioRow", "IconSpeaker", "Audio", "Ringer, speaker, microphone", OnOpenAudio, "Audio settings"));
		pagesStack.Children.Add(CreateDivider("ShowBehaviorRow"));
		pagesStack.Children.Add(CreatePageRow("ShowBehaviorRow", "IconSliders", "Behavior", "Startup, tray, incoming calls", OnOpenBehavior, "Behavior settings"));
		pagesStack.Children.Add(CreateDivider("ShowHotkeysRow"));
		pagesStack.Children.Add(CreatePageRow("ShowHotkeysRow", "IconKeyboard", "Hotkeys", "Global shortcuts", OnOpenHotkeys, "Hotkeys settings"));
		pagesStack.Children.Add(CreateDivider("ShowIntegrationRow"));
		pagesStack.Children.Add(CreatePageRow("ShowIntegrationRow", "IconPlug", "Integration", "CRM, TAPI", OnOpenIntegration, "Integration settings"));

		pagesCard.Content = pagesStack;
		rows.Children.Add(pagesCard);

		// About card
		var aboutCard = new Border();
		aboutCard.SetValue(VisualElement.StyleProperty, FindStaticResource("OpCard"));
		aboutCard.Padding = new Thickness(0);
		aboutCard.SetBinding(VisualElement.IsVisibleProperty, "ShowAboutRow");

		var aboutRow = new Grid
		{
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(new GridLength(16))),
			ColumnSpacing = 8,
			Padding = new Thickness(12, 10),
		};

		var aboutLabel = new Label { Text = "About Welranex Desktop" };
		Grid.SetColumn(aboutLabel, 0);
		aboutLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("OpSettingTitle"));
		aboutLabel.VerticalOptions = LayoutOptions.Center;
		aboutLabel.InputTransparent = true;
		aboutRow.Children.Add(aboutLabel);

		var aboutVersion = new Label { FontFamily = "GeistMono", FontSize = 11, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
		Grid.SetColumn(aboutVersion, 1);
		aboutVersion.SetBinding(Label.TextProperty, "AppShortVersion");
		aboutVersion.SetValue(Label.TextColorProperty, FindStaticResource("OpMuted"));
		aboutRow.Children.Add(aboutVersion);

		var aboutGlyph = new Path();
		Grid.SetColumn(aboutGlyph, 2);
		aboutGlyph.SetValue(Path.DataProperty, FindStaticResource("IconChevronRight"));
		aboutGlyph.SetValue(VisualElement.StyleProperty, FindStaticResource("OpIconButtonGlyph"));
		aboutGlyph.WidthRequest = 16;
		aboutGlyph.HeightRequest = 16;
		aboutGlyph.SetValue(Shape.StrokeProperty, FindStaticResource("OpMutedSoftBrush"));
		aboutGlyph.InputTransparent = true;
		aboutRow.Children.Add(aboutGlyph);

		var aboutButton = new Button { Margin = new Thickness(-12, -10) };
		Grid.SetColumnSpan(aboutButton, 3);
		aboutButton.SetValue(VisualElement.StyleProperty, FindStaticResource("OpRowOverlayButton"));
		aboutButton.Clicked += OnAboutClicked;
		SemanticProperties.SetDescription(aboutButton, "About Welranex Desktop");
		aboutRow.Children.Add(aboutButton);

		aboutCard.Content = aboutRow;
		rows.Children.Add(aboutCard);

		ShellScroll.Content = rows;
		rootGrid.Children.Add(ShellScroll);

		Grid.SetRow(SubHost, 1);
		SubHost.IsVisible = false;
		rootGrid.Children.Add(SubHost);

		Content = rootGrid;
	}
}
