/*
 * Builds the dialer in code: a bound number field, a suggestion list, and a keypad whose keys pass
 * their digit to AppendCommand.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using ShapePath = Microsoft.Maui.Controls.Shapes.Path;

namespace Welranex.Mobile.Pages {

    public partial class DialerDesktopView : ContentView {

        /// <summary>
        /// Res checks this view's resources, then the application's, and throws
        /// KeyNotFoundException when neither has the key.
        /// </summary>
        [MemberNotNull(nameof(FieldFocusRing))]
        private void InitializeComponent() {
            object Res(string key) {
                if (Resources.TryGetValue(key, out var value))
                    return value;
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                    return value;
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }

            var nameScope = Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this) ?? new Microsoft.Maui.Controls.Internals.NameScope();
            Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, nameScope);

            FieldFocusRing = new Border();
            nameScope.RegisterName("FieldFocusRing", FieldFocusRing);
            if (FieldFocusRing.StyleId == null)
                FieldFocusRing.StyleId = "FieldFocusRing";

            // Keypad styles
            var DeskKey = new Style(typeof(Border));
            DeskKey.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 50d });
            DeskKey.Setters.Add(new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = new CornerRadius(10) } });
            DeskKey.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Res("OpSurface") });
            DeskKey.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = Res("OpHairlineBrush") });
            DeskKey.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 1d });
            Resources.Add("DeskKey", DeskKey);

            var DeskKeyDigit = new Style(typeof(Label));
            DeskKeyDigit.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "Poppins" });
            DeskKeyDigit.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 20d });
            DeskKeyDigit.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Res("OpInk") });
            DeskKeyDigit.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            Resources.Add("DeskKeyDigit", DeskKeyDigit);

            var DeskKeyLetters = new Style(typeof(Label));
            DeskKeyLetters.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "GeistMono" });
            DeskKeyLetters.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 8d });
            DeskKeyLetters.Setters.Add(new Setter { Property = Label.CharacterSpacingProperty, Value = 0.6 });
            DeskKeyLetters.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Res("OpMutedSoft") });
            DeskKeyLetters.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            DeskKeyLetters.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, -3, 0, 0) });
            Resources.Add("DeskKeyLetters", DeskKeyLetters);

            // Root grid
            var DialAndButtons = new Grid();
            DialAndButtons.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto));
            DialAndButtons.SetValue(VisualElement.BackgroundColorProperty, Res("OpBg"));

            // Input panel
            var InputPanel = new Grid();
            Grid.SetRow(InputPanel, 0);
            InputPanel.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(1)));
            InputPanel.SetValue(VisualElement.BackgroundColorProperty, Res("OpSurface"));

            var InputStack = new VerticalStackLayout();
            Grid.SetRow(InputStack, 0);
            InputStack.Padding = new Thickness(12, 10);
            InputStack.Spacing = 8;

            var InputArea = new Grid();
            InputArea.HeightRequest = 38;
            FieldFocusRing.SetDynamicResource(VisualElement.StyleProperty, "OpFocusRing");
            InputArea.Children.Add(FieldFocusRing);

            var InputBorder = new Border();
            InputBorder.SetValue(VisualElement.BackgroundColorProperty, Res("OpSurfaceAlt"));
            InputBorder.SetValue(Border.StrokeProperty, Res("OpHairlineBrush"));
            InputBorder.StrokeThickness = 1;
            InputBorder.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(9) };
            InputBorder.Padding = new Thickness(12, 0, 5, 0);

            var InputRow = new Grid();
            InputRow.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto));
            InputRow.ColumnSpacing = 4;

            var NumberEntry = new Entry();
            Grid.SetColumn(NumberEntry, 0);
            NumberEntry.SetBinding(Entry.TextProperty, new Binding("Number"));
            NumberEntry.Placeholder = "Name or number";
            NumberEntry.FontFamily = "GeistMono";
            NumberEntry.FontSize = 16;
            NumberEntry.SetValue(Entry.TextColorProperty, Res("OpInk"));
            NumberEntry.SetValue(Entry.PlaceholderColorProperty, Res("OpMutedSoft"));
            NumberEntry.BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent;
            NumberEntry.VerticalOptions = LayoutOptions.Center;
            NumberEntry.Focused += OnFieldFocusChanged;
            NumberEntry.Unfocused += OnFieldFocusChanged;
            InputRow.Children.Add(NumberEntry);

            var InlineBackspaceButton = new Grid();
            Grid.SetColumn(InlineBackspaceButton, 1);
            InlineBackspaceButton.WidthRequest = 28;
            InlineBackspaceButton.HeightRequest = 28;
            InlineBackspaceButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasInput"));
            InlineBackspaceButton.VerticalOptions = LayoutOptions.Center;

            var BackspaceIcon = new ShapePath();
            BackspaceIcon.SetValue(ShapePath.DataProperty, Res("IconBackspace"));
            BackspaceIcon.SetValue(VisualElement.StyleProperty, Res("OpIconButtonGlyph"));
            InlineBackspaceButton.Children.Add(BackspaceIcon);

            var BackspaceButton = new Button();
            BackspaceButton.SetValue(VisualElement.StyleProperty, Res("OpRowOverlayButton"));
            BackspaceButton.CornerRadius = 7;
            BackspaceButton.SetBinding(Button.CommandProperty, new Binding("BackspaceCommand"));
            SemanticProperties.SetDescription(BackspaceButton, "Backspace");
            InlineBackspaceButton.Children.Add(BackspaceButton);

            InputRow.Children.Add(InlineBackspaceButton);
            InputBorder.Content = InputRow;
            InputArea.Children.Add(InputBorder);
            InputStack.Children.Add(InputArea);
            InputPanel.Children.Add(InputStack);

            var InputHairline = new BoxView();
            Grid.SetRow(InputHairline, 1);
            InputHairline.SetValue(BoxView.ColorProperty, Res("OpHairline"));
            InputPanel.Children.Add(InputHairline);
            DialAndButtons.Children.Add(InputPanel);

            // Suggestions area
            var SuggestionsGrid = new Grid();
            Grid.SetRow(SuggestionsGrid, 1);
            SuggestionsGrid.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star));

            var SuggestHeader = new Label();
            Grid.SetRow(SuggestHeader, 0);
            SuggestHeader.SetBinding(Label.TextProperty, new Binding("SuggestionHeader"));
            SuggestHeader.FontFamily = "PoppinsSemiBold";
            SuggestHeader.FontSize = 9.5;
            SuggestHeader.CharacterSpacing = 1;
            SuggestHeader.SetValue(Label.TextColorProperty, Res("OpMutedSoft"));
            SuggestHeader.Padding = new Thickness(12, 5, 12, 3);
            SuggestionsGrid.Children.Add(SuggestHeader);

            var SuggestScroll = new ScrollView();
            Grid.SetRow(SuggestScroll, 1);

            var SuggestionsList = new VerticalStackLayout();
            SuggestionsList.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Suggestions"));

            var SuggestionTemplate = new DataTemplate(() => {
                ShapePath CreateCallTypeIcon(string dataKey, string strokeKey, string visiblePath) {
                    var icon = new ShapePath();
                    icon.SetValue(ShapePath.DataProperty, Res(dataKey));
                    icon.SetValue(Shape.StrokeProperty, Res(strokeKey));
                    icon.StrokeThickness = 1.6;
                    icon.StrokeLineCap = PenLineCap.Round;
                    icon.StrokeLineJoin = PenLineJoin.Round;
                    icon.WidthRequest = 14;
                    icon.HeightRequest = 14;
                    icon.Aspect = Stretch.Uniform;
                    icon.HorizontalOptions = LayoutOptions.Center;
                    icon.VerticalOptions = LayoutOptions.Center;
                    icon.SetBinding(VisualElement.IsVisibleProperty, new Binding(visiblePath));
                    return icon;
                }

                var SuggestionItem = new Grid();

                var SuggestionRow = new Grid();
                SuggestionRow.ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(26)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto));
                SuggestionRow.ColumnSpacing = 9;
                SuggestionRow.Padding = new Thickness(12, 6);
                SuggestionRow.InputTransparent = true;
                SuggestionRow.CascadeInputTransparent = true;

                var AvatarCell = new Grid();
                Grid.SetColumn(AvatarCell, 0);
                AvatarCell.WidthRequest = 26;
                AvatarCell.HeightRequest = 26;

                AvatarCell.Children.Add(CreateCallTypeIcon("IconCallReceived", "OpAccentInkBrush", "IsInbound"));
                AvatarCell.Children.Add(CreateCallTypeIcon("IconCallMade", "OpMutedBrush", "IsOutbound"));
                AvatarCell.Children.Add(CreateCallTypeIcon("IconCallReceived", "OpErrorInkBrush", "IsMissed"));

                var Avatar = new Ellipse();
                Avatar.SetBinding(Shape.FillProperty, new Binding("AvatarColor"));
                Avatar.WidthRequest = 26;
                Avatar.HeightRequest = 26;
                Avatar.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsMatch"));
                AvatarCell.Children.Add(Avatar);

                var InitialsLabel = new Label();
                InitialsLabel.SetBinding(Label.TextProperty, new Binding("Initials"));
                InitialsLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsMatch"));
                InitialsLabel.FontFamily = "PoppinsSemiBold";
                InitialsLabel.FontSize = 9;
                InitialsLabel.SetValue(Label.TextColorProperty, Res("OpOnAccent"));
                InitialsLabel.HorizontalOptions = LayoutOptions.Center;
                InitialsLabel.VerticalOptions = LayoutOptions.Center;
                AvatarCell.Children.Add(InitialsLabel);

                var PresenceDot = new Ellipse();
                PresenceDot.SetValue(VisualElement.StyleProperty, Res("StatusDotSmall"));
                PresenceDot.SetBinding(Shape.FillProperty, new Binding("PresenceColor"));
                PresenceDot.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsMatch"));
                PresenceDot.HorizontalOptions = LayoutOptions.End;
                PresenceDot.VerticalOptions = LayoutOptions.End;
                AvatarCell.Children.Add(PresenceDot);

                SuggestionRow.Children.Add(AvatarCell);

                var NameLabel = new Label();
                Grid.SetColumn(NameLabel, 1);
                NameLabel.SetBinding(Label.TextProperty, new Binding("DisplayName"));
                NameLabel.FontFamily = "Poppins";
                NameLabel.FontSize = 12.5;
                NameLabel.SetValue(Label.TextColorProperty, Res("OpInk"));
                NameLabel.LineBreakMode = LineBreakMode.TailTruncation;
                NameLabel.VerticalOptions = LayoutOptions.Center;
                SuggestionRow.Children.Add(NameLabel);

                var NumberLabel = new Label();
                Grid.SetColumn(NumberLabel, 2);
                NumberLabel.SetBinding(Label.TextProperty, new Binding("NumberText"));
                NumberLabel.SetValue(VisualElement.StyleProperty, Res("OpRowMeta"));
                NumberLabel.VerticalOptions = LayoutOptions.Center;
                SuggestionRow.Children.Add(NumberLabel);

                SuggestionItem.Children.Add(SuggestionRow);

                var SuggestionButton = new Button();
                SuggestionButton.SetValue(VisualElement.StyleProperty, Res("OpRowOverlayButton"));
                SuggestionButton.Clicked += OnSuggestionClicked;
                SuggestionButton.SetBinding(SemanticProperties.DescriptionProperty, new Binding("DisplayName"));
                SuggestionItem.Children.Add(SuggestionButton);

                return SuggestionItem;
            });
            BindableLayout.SetItemTemplate(SuggestionsList, SuggestionTemplate);
            SuggestScroll.Content = SuggestionsList;
            SuggestionsGrid.Children.Add(SuggestScroll);

            var HintLabel = new Label();
            Grid.SetRow(HintLabel, 1);
            HintLabel.SetBinding(Label.TextProperty, new Binding("Hint"));
            HintLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasHint"));
            HintLabel.FontFamily = "Poppins";
            HintLabel.FontSize = 11;
            HintLabel.SetValue(Label.TextColorProperty, Res("OpMuted"));
            HintLabel.HorizontalOptions = LayoutOptions.Start;
            HintLabel.VerticalOptions = LayoutOptions.End;
            HintLabel.Margin = new Thickness(12, 0, 0, 30);
            SuggestionsGrid.Children.Add(HintLabel);

            var SipStatusLabel = new Label();
            Grid.SetRow(SipStatusLabel, 1);
            SipStatusLabel.SetBinding(Label.TextProperty, new Binding("SipStatusShort"));
            SipStatusLabel.FontFamily = "GeistMono";
            SipStatusLabel.FontSize = 9.5;
            SipStatusLabel.CharacterSpacing = 0.8;
            SipStatusLabel.SetValue(Label.TextColorProperty, Res("OpMutedSoft"));
            SipStatusLabel.HorizontalOptions = LayoutOptions.Start;
            SipStatusLabel.VerticalOptions = LayoutOptions.End;
            SipStatusLabel.Margin = new Thickness(12, 0, 0, 14);
            var SipReadyTrigger = new DataTrigger(typeof(Label));
            SipReadyTrigger.Binding = new Binding("IsSipReady");
            SipReadyTrigger.Value = "True";
            SipReadyTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Res("OpSuccessInk") });
            SipStatusLabel.Triggers.Add(SipReadyTrigger);
            SuggestionsGrid.Children.Add(SipStatusLabel);

            var CallerIdRow = new Grid();
            Grid.SetRow(CallerIdRow, 1);
            CallerIdRow.HorizontalOptions = LayoutOptions.End;
            CallerIdRow.VerticalOptions = LayoutOptions.End;
            CallerIdRow.Margin = new Thickness(0, 0, 10, 8);

            var MyNumberLabel = new Label();
            MyNumberLabel.SetBinding(Label.TextProperty, new Binding("MyNumberText"));
            MyNumberLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasMyNumberText"));
            MyNumberLabel.FontFamily = "GeistMono";
            MyNumberLabel.FontSize = 10.5;
            MyNumberLabel.SetValue(Label.TextColorProperty, Res("OpMutedSoft"));
            MyNumberLabel.VerticalOptions = LayoutOptions.Center;
            CallerIdRow.Children.Add(MyNumberLabel);

            var CallerIdPicker = new Picker();
            CallerIdPicker.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasCallerIdChoice"));
            CallerIdPicker.SetBinding(Picker.ItemsSourceProperty, new Binding("CallerIdChoices"));
            CallerIdPicker.SetBinding(Picker.SelectedIndexProperty, new Binding("CallerIdIndex"));
            CallerIdPicker.FontFamily = "GeistMono";
            CallerIdPicker.FontSize = 11;
            CallerIdPicker.SetValue(Picker.TextColorProperty, Res("OpInk"));
            CallerIdPicker.MinimumWidthRequest = 150;
            ToolTipProperties.SetText(CallerIdPicker, "Caller ID for this call");
            SemanticProperties.SetDescription(CallerIdPicker, "Caller ID for this call");
            CallerIdRow.Children.Add(CallerIdPicker);

            SuggestionsGrid.Children.Add(CallerIdRow);
            DialAndButtons.Children.Add(SuggestionsGrid);

            // Call panel
            var CallPanel = new Grid();
            Grid.SetRow(CallPanel, 2);
            CallPanel.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(new GridLength(1)),
                new RowDefinition(GridLength.Auto));

            var CallPanelHairline = new BoxView();
            Grid.SetRow(CallPanelHairline, 0);
            CallPanelHairline.SetValue(BoxView.ColorProperty, Res("OpHairline"));
            CallPanel.Children.Add(CallPanelHairline);

            var KeypadStack = new VerticalStackLayout();
            Grid.SetRow(KeypadStack, 1);
            KeypadStack.Padding = new Thickness(12, 10, 12, 14);
            KeypadStack.Spacing = 8;
            KeypadStack.SetValue(VisualElement.BackgroundColorProperty, Res("OpSurface"));

            var KeypadGrid = new Grid();
            KeypadGrid.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(new GridLength(50)),
                new RowDefinition(new GridLength(50)),
                new RowDefinition(new GridLength(50)),
                new RowDefinition(new GridLength(50)));
            KeypadGrid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star));
            KeypadGrid.RowSpacing = 7;
            KeypadGrid.ColumnSpacing = 7;

            void AddKey(int row, int column, string digit, string letters) {
                var key = new Border();
                Grid.SetRow(key, row);
                Grid.SetColumn(key, column);
                key.Style = (Style)Resources["DeskKey"];
                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("AppendCommand"));
                tap.CommandParameter = digit;
                key.GestureRecognizers.Add(tap);

                var keyStack = new VerticalStackLayout();
                keyStack.VerticalOptions = LayoutOptions.Center;
                var digitLabel = new Label();
                digitLabel.Text = digit;
                digitLabel.Style = (Style)Resources["DeskKeyDigit"];
                keyStack.Children.Add(digitLabel);
                var lettersLabel = new Label();
                lettersLabel.Text = letters;
                lettersLabel.Style = (Style)Resources["DeskKeyLetters"];
                keyStack.Children.Add(lettersLabel);

                key.Content = keyStack;
                KeypadGrid.Children.Add(key);
            }

            AddKey(0, 0, "1", " ");
            AddKey(0, 1, "2", "ABC");
            AddKey(0, 2, "3", "DEF");
            AddKey(1, 0, "4", "GHI");
            AddKey(1, 1, "5", "JKL");
            AddKey(1, 2, "6", "MNO");
            AddKey(2, 0, "7", "PQRS");
            AddKey(2, 1, "8", "TUV");
            AddKey(2, 2, "9", "WXYZ");
            AddKey(3, 0, "*", " ");
            AddKey(3, 1, "0", "+");
            AddKey(3, 2, "#", " ");

            KeypadStack.Children.Add(KeypadGrid);

            var CallButtonWrap = new Grid();
            CallButtonWrap.HeightRequest = 46;

            var CallButton = new Button();
            CallButton.SetValue(VisualElement.StyleProperty, Res("OpButtonSuccess"));
            CallButton.HeightRequest = 46;
            CallButton.SetBinding(Button.CommandProperty, new Binding("CallCommand"));
            SemanticProperties.SetDescription(CallButton, "Call");
            CallButtonWrap.Children.Add(CallButton);

            var CallLabelRow = new HorizontalStackLayout();
            CallLabelRow.Spacing = 7;
            CallLabelRow.HorizontalOptions = LayoutOptions.Center;
            CallLabelRow.VerticalOptions = LayoutOptions.Center;
            CallLabelRow.InputTransparent = true;
            CallLabelRow.CascadeInputTransparent = true;

            var CallIcon = new ShapePath();
            CallIcon.SetValue(ShapePath.DataProperty, Res("IconPhone"));
            CallIcon.SetValue(Shape.StrokeProperty, Res("OpOnAccentBrush"));
            CallIcon.StrokeThickness = 1.6;
            CallIcon.StrokeLineCap = PenLineCap.Round;
            CallIcon.StrokeLineJoin = PenLineJoin.Round;
            CallIcon.WidthRequest = 17;
            CallIcon.HeightRequest = 17;
            CallIcon.Aspect = Stretch.Uniform;
            CallIcon.VerticalOptions = LayoutOptions.Center;
            CallLabelRow.Children.Add(CallIcon);

            var CallLabel = new Label();
            CallLabel.Text = "Call";
            CallLabel.FontFamily = "PoppinsMedium";
            CallLabel.FontSize = 13.5;
            CallLabel.SetValue(Label.TextColorProperty, Res("OpOnAccent"));
            CallLabel.VerticalOptions = LayoutOptions.Center;
            CallLabelRow.Children.Add(CallLabel);

            CallButtonWrap.Children.Add(CallLabelRow);
            KeypadStack.Children.Add(CallButtonWrap);
            CallPanel.Children.Add(KeypadStack);
            DialAndButtons.Children.Add(CallPanel);

            Content = DialAndButtons;
        }
    }
}
